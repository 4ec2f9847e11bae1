/*
 * Checks hook installation. A normal load installs twenty distinct hooks and removes them on
 * unload. A game method that cannot be found fails only its own hook while the rest still load.
 */
using System.Runtime.InteropServices;
using GameStandIn;

public class HookTests
{
    static readonly string[] combat = { "damage", "death_exists", "death_remove", "resume" }, flow = { "request", "stop", "receiver_label", "execution_label" };

    [Fact]
    public void AllTwentyHooksInstallAndUnloadRemovesThem()
    {
        Game.Start();
        var update = Runtime.Method(Runtime.Class("SiNiSistar2.Obj.ObjectManager"), "Update", 0);
        // Reads the code pointer in ObjectManager.Update's method cell, which loading must change
        // and unloading must put back.
        var gameCode = Marshal.ReadIntPtr(update.Cell);
        var session = new Session();
        Assert.Equal(20, session.Events("hook_installed").Select(e => e.GetProperty("hook").GetString()).Distinct().Count());
        var loaded = session.Events("observer_loaded").Single();
        Assert.Equal(20, loaded.GetProperty("hook_count").GetInt32());
        Assert.All(combat, k => Assert.True(loaded.GetProperty("combat_hooks").GetProperty(k).GetBoolean()));
        Assert.All(flow, k => Assert.True(loaded.GetProperty("flow_hooks").GetProperty(k).GetBoolean()));
        Assert.NotEqual(gameCode, Marshal.ReadIntPtr(update.Cell));
        session.Dispose();
        Assert.Equal(gameCode, Marshal.ReadIntPtr(update.Cell));
        // Deleting events.jsonl after unload and waiting shows that no writer recreates it.
        File.Delete(Path.Combine(session.Telemetry, "events.jsonl"));
        Thread.Sleep(200);
        Assert.False(File.Exists(Path.Combine(session.Telemetry, "events.jsonl")));
    }

    [Fact]
    public void AMissingGameMethodFailsOnlyItsHook()
    {
        Game.Start();
        var resume = Runtime.Method(Runtime.Class("SiNiSistar2.Obj.EnemyDead"), "ResumeAlive", 0);
        // The before action runs after Game.Start and before the plugin loads, so ResumeAlive
        // cannot be found during hooking. Its name is restored right after.
        using var session = new Session(() => resume.Name = "Removed");
        resume.Name = "ResumeAlive";
        Assert.Equal("EnemyDead.ResumeAlive", session.Events("hook_failed").Single().GetProperty("hook").GetString());
        // Nineteen hooks still install.
        Assert.Equal(19, session.Events("hook_installed").Count);
        var loaded = session.Events("observer_loaded").Single();
        Assert.Equal(19, loaded.GetProperty("hook_count").GetInt32());
        Assert.False(loaded.GetProperty("combat_hooks").GetProperty("resume").GetBoolean());
        Assert.True(loaded.GetProperty("combat_hooks").GetProperty("damage").GetBoolean());
    }
}
