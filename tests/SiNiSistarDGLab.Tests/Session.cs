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
    int frames;
    /// <summary>One game frame, past the plugin's 0.1 s sampling interval, so it takes a new sample.</summary>
    internal void Frame() { Thread.Sleep(110); Game.Call(Get("m_ObjectManager"), "Update"); frames++; }
    /// <summary>latest.json once the writer has written the last frame's sample.</summary>
    internal JsonElement Latest()
    {
        for (var (path, wait) = (Path.Combine(Telemetry, "latest.json"), 0); wait < 100; wait++, Thread.Sleep(50))
            if (File.Exists(path) && JsonDocument.Parse(File.ReadAllText(path)).RootElement is var latest && latest.GetProperty("sample_id").GetInt64() >= frames) return latest;
        throw new TimeoutException("latest.json");
    }
    /// <summary>events.jsonl once the writer has drained the queue: whole lines, the same for 100 ms.</summary>
    internal List<JsonElement> Events(string? type = null)
    {
        string? last = null, text;
        for (var (path, wait) = (Path.Combine(Telemetry, "events.jsonl"), 0); (text = File.Exists(path) ? File.ReadAllText(path) : null) is null || text != last || !text.EndsWith('\n'); last = text, Thread.Sleep(100))
            if (++wait > 50) throw new TimeoutException("events.jsonl");
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement)
            .Where(e => type == null || e.GetProperty("event_type").GetString() == type).ToList();
    }
    public void Dispose() => Plugin.Unload();
}
