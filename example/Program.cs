// The start: does BepInEx's part and no more. It starts the stand-in game, points the plugin at the
// game's folder, loads it, lets the game run a few frames, and exits.
using System.Threading;
using BepInEx;
using GameStandIn;
using SiNiSistarDGLab;

Game.Start();
Paths.GameRootPath = Game.Root;
new Plugin().Load();
for (var frame = 0; frame < 5; frame++) { Game.Call(Game.Get(Game.Managers, "m_ObjectManager"), "Update"); Thread.Sleep(100); }
