using System.Text.Json;
using BepInEx;
using GameStandIn;
using SiNiSistarDGLab;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A new play scene and a plugin started behind the build check, writing under its own game root.</summary>
sealed class Session : IDisposable
{
    internal readonly Plugin Plugin = new();
    internal readonly string Telemetry;
    internal Session(Action? before = null)
    {
        Game.Start(); before?.Invoke();
        Paths.GameRootPath = Directory.CreateTempSubdirectory().FullName;
        Telemetry = Path.Combine(Paths.PluginPath, "SiNiSistarDGLab", "telemetry");
        Plugin.LoadVerified();
    }
    internal static nint Get(params string[] path) => Game.Get(Game.Managers, path);
    /// <summary>One game frame, past the plugin's 0.1 s sampling interval.</summary>
    internal void Frame() { Thread.Sleep(110); Game.Call(Get("m_ObjectManager"), "Update"); }
    internal JsonElement Latest() { Thread.Sleep(150); return JsonDocument.Parse(File.ReadAllText(Path.Combine(Telemetry, "latest.json"))).RootElement; }
    internal List<JsonElement> Events(string? type = null)
    {
        Thread.Sleep(150);
        return File.ReadAllLines(Path.Combine(Telemetry, "events.jsonl")).Select(l => JsonDocument.Parse(l).RootElement)
            .Where(e => type == null || e.GetProperty("event_type").GetString() == type).ToList();
    }
    public void Dispose() => Plugin.Unload();
}
