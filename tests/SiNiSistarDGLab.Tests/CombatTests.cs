/*
 * Drives the game's damage and death calls and reads the callbacks the plugin writes to
 * events.jsonl. Player damage is reported only from the player's own OnDamageHappen. Enemy hits go
 * through DamageManager.UpdateDamageOne with the player as sender. Each test takes a frame first
 * so a fresh snapshot exists. The gallery test shows that gallery enemies, a stale snapshot or
 * failing reads give no enemy event.
 */
using System.Text.Json;
using GameStandIn;

public class PlayerDamageTests
{
    [Fact]
    public void OnlyThePlayersDamageIsReported()
    {
        using var session = new Session();
        session.Frame();
        var argument = Game.New("SiNiSistar2.Damage.DamageResult", ("m_BeforeHp", 100), ("m_RemainHP", 75), ("m_SpendHp", 25), ("m_SpendMp", 5), ("m_RemainMP", 45));
        Game.Call(Game.Player, "OnDamageHappen", argument);
        // The same argument on a non-player object must add nothing, so exactly one
        // damage_callback is expected.
        Game.Call(Game.New("SiNiSistar2.Obj.Lelia"), "OnDamageHappen", argument);
        var damage = session.Events("damage_callback").Single();
        Assert.Equal(new[] { 100, 75, 25, 5, 45, 1 }, new[] { "before_hp", "remain_hp", "spend_hp", "spend_mp", "remain_mp", "scene_id" }.Select(k => damage.GetProperty(k).GetInt32()));
    }
}

public class EnemyCombatTests
{
    static void Hit(nint enemy, int damage) => Game.Call(Game.New("SiNiSistar2.Damage.DamageManager"), "UpdateDamageOne",
        Game.New("SiNiSistar2.Damage.DamageStack", ("m_DamageTargetType", 1), ("m_Receiver", enemy), ("m_Sender", Game.Player), ("m_Damage", damage)));
    static nint Dead(nint enemy) => Game.Get(enemy, "m_EnemyDead");
    static List<JsonElement> Of(List<JsonElement> events, nint enemy) => events.Where(e => e.GetProperty("enemy_object").GetInt64() == enemy).ToList();

    [Fact]
    public void HitsAndDeathsAreAttributed()
    {
        using var session = new Session();
        session.Frame();
        nint enemy = Game.Enemy(50), untouched = Game.Enemy(50);
        Hit(enemy, 20); Hit(enemy, 40);
        // The game marks the death again later, outside any damage call.
        Game.Set(Game.Get(Dead(enemy), "<StateProp>k__BackingField"), "latestValue", 0);
        // The enemy's second death comes after its fatal hit without a revive. The test expects it
        // attributed as same_life_fatal_damage and carrying that hit's damage_id.
        Game.Call(Dead(enemy), "DeathOfExistence", 0, 0);
        Game.Call(Dead(untouched), "DiedButExists");
        // ResumeAlive plus a frame starts a new life: the next hit starts again from 50 HP and
        // carries a different enemy_life.
        Game.Call(Dead(enemy), "ResumeAlive");
        session.Frame();
        Hit(enemy, 5);

        var hits = Of(session.Events("enemy_damage_callback"), enemy);
        // Actual damage is capped at the HP left: the 40 hit on 30 HP gives remain_hp 0 and
        // actual_damage 30, not 40.
        Assert.Equal(new[] { (50, 30, 20), (30, 0, 30), (50, 45, 5) }, hits.Select(e => (e.GetProperty("before_hp").GetInt32(), e.GetProperty("remain_hp").GetInt32(), e.GetProperty("actual_damage").GetInt32())));
        Assert.All(hits, e => Assert.True(e.GetProperty("source_is_player").GetBoolean()));
        var deaths = Of(session.Events("enemy_death_callback"), enemy);
        Assert.Equal(new[] { "active_damage", "same_life_fatal_damage" }, deaths.Select(e => e.GetProperty("attribution").GetString()));
        Assert.All(deaths, e => Assert.Equal(hits[1].GetProperty("damage_id").GetInt64(), e.GetProperty("damage_id").GetInt64()));
        // The untouched enemy died without any reported hit, so its single death is unconfirmed.
        Assert.Equal("unconfirmed", Of(session.Events("enemy_death_callback"), untouched).Single().GetProperty("attribution").GetString());
        Assert.Equal(hits[0].GetProperty("enemy_life").GetInt64(), hits[1].GetProperty("enemy_life").GetInt64());
        Assert.NotEqual(hits[0].GetProperty("enemy_life").GetInt64(), hits[2].GetProperty("enemy_life").GetInt64());
    }

    [Fact]
    public void GalleryEnemiesAndStaleSnapshotsGiveNothing()
    {
        using var session = new Session();
        session.Frame();
        var gallery = Game.Enemy(50);
        Game.Set(gallery, "<IsGalleryObject>k__BackingField", true);
        Hit(gallery, 50);
        // Sleeping 700 ms after the only frame leaves that sample stale, so the hit on the newly
        // made enemy must also be ignored.
        Thread.Sleep(700);
        var late = Game.Enemy(50);
        Hit(late, 50);
        // Samples keep coming, but each read fails before a new snapshot is published.
        session.Frame();
        // Pointing the status manager at an empty holder makes each later sample read fail, so no
        // new snapshot replaces the old one.
        Game.Set(Game.Managers, "m_PlayerStatusManager", Game.Holder(0));
        for (int i = 0; i < 6; i++) session.Frame();
        Hit(Game.Enemy(50), 50);
        Assert.DoesNotContain(session.Events(), e => e.GetProperty("event_type").GetString()!.StartsWith("enemy_"));
    }
}
