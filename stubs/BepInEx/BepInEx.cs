// Stand-in for BepInEx 6 (IL2CPP), the host that loads the plugin: only the members Plugin.cs calls.
// No registry serves BepInEx, so this is own code written from the plugin's calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    /// <summary>Folders of the game install; the host sets the root.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = "";
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    public sealed class ManualLogSource(string source)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }

    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; } = value;
    }

    /// <summary>Reads <c>BepInEx/config/&lt;GUID&gt;.cfg</c> under the game root: <c>[section]</c>, then <c>key = value</c>.</summary>
    public sealed class ConfigFile(string guid)
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var path = Path.Combine(Paths.GameRootPath, "BepInEx", "config", guid + ".cfg");
            var current = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : [])
            {
                if (line.StartsWith('[') && line.EndsWith(']')) current = line[1..^1].Trim();
                else if (current == section && line.Split('=', 2) is [var k, var v] && k.Trim() == key)
                    return new((T)Convert.ChangeType(v.Trim(), typeof(T)));
            }
            return new(defaultValue);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(info.GUID);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    /// <summary>
    /// Detours a code cell: a pointer-sized slot holding the native function that runs for a method.
    /// The cell is pointed at <c>to</c>; <c>original</c> calls what it held; Dispose puts that back.
    /// </summary>
    public interface INativeDetour : IDisposable
    {
        static INativeDetour CreateAndApply<T>(nint from, T to, out T original) where T : Delegate
        {
            var old = Marshal.ReadIntPtr(from);
            original = Marshal.GetDelegateForFunctionPointer<T>(old);
            Marshal.WriteIntPtr(from, Marshal.GetFunctionPointerForDelegate(to));
            return new CellDetour(from, old);
        }
    }

    internal sealed class CellDetour(nint cell, nint old) : INativeDetour
    {
        public void Dispose() => Marshal.WriteIntPtr(cell, old);
    }
}
