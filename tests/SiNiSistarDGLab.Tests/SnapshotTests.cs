/*
 * Checks the per-frame sample in latest.json. After game values are set and a frame is taken, the
 * written fields must match. Validity, the gacha threshold and the sampling interval follow fixed
 * rules. The static Session import lets Get read straight from the scene's managers.
 */
using GameStandIn;
using static Session;

public class SnapshotTests
{
    /// <summary>
    /// Prefixes the path with m_PlayerStatusManager so fields are read from the player's status
    /// manager.
    /// </summary>
    static nint Status(params string[] path) => Get(new[] { "m_PlayerStatusManager" }.Concat(path).ToArray());
    /// <summary>
    /// Follows the player's gacha bind down to its parameter, which holds the success values and
    /// the HardOverwrite flag.
    /// </summary>
    static nint Gacha() => Game.Get(Game.Player, "m_GachaBind", "<GachaSystem>k__BackingField", "m_Parameter");

    [Fact]
    public void AFrameWritesTheScenesValues()
    {
        using var session = new Session();
        Game.Set(Status("<HP>k__BackingField", "<CurrentProperty>k__BackingField"), "latestValue", 80);
        Game.Set(Status("<MP>k__BackingField", "<CurrentProperty>k__BackingField"), "latestValue", 30);
        Game.Set(Status("<Durability>k__BackingField", "<CurrentProperty>k__BackingField"), "latestValue", 60);
        Game.Set(Get("m_Sequence"), "<ActvieSceneID>k__BackingField", 7);
        Game.Set(Gacha(), "m_SuccessValue", 50f);
        // time_scale is read from the second entry of the time manager's TimeRateArray, so setting
        // its ScaleProp to 0.5 must show up as 0.5.
        Game.Set(Game.Get(Runtime.Items(Get("m_TimeManager", "<TimeRateArray>k__BackingField"))[1], "<ScaleProp>k__BackingField"), "latestValue", 0.5f);
        Game.Call(Status("<AbnormalList>k__BackingField"), "AddAbnormal", 3, 2, 0);
        Game.Call(Game.Get(Game.Player, "m_Bind"), "StartBind", Game.Enemy(10), 0, 1);
        session.Frame();
        var latest = session.Latest();
        Assert.True(latest.GetProperty("valid").GetBoolean());
        Assert.Equal((80, 100), (latest.GetProperty("hp").GetProperty("current").GetInt32(), latest.GetProperty("hp").GetProperty("max").GetInt32()));
        Assert.Equal(30, latest.GetProperty("mp").GetProperty("current").GetInt32());
        Assert.Equal(60, latest.GetProperty("durability").GetProperty("current").GetInt32());
        Assert.Equal(7, latest.GetProperty("scene_id").GetInt32());
        Assert.Equal((3, 2), (latest.GetProperty("abnormals")[0].GetProperty("type_raw").GetInt32(), latest.GetProperty("abnormals")[0].GetProperty("level").GetInt32()));
        Assert.Equal(50f, latest.GetProperty("gacha").GetProperty("threshold").GetSingle());
        Assert.Equal(0.5f, latest.GetProperty("time_scale").GetSingle());
        Assert.True(latest.GetProperty("bound").GetBoolean());
        Assert.Equal("EnemyObject", latest.GetProperty("binder").GetString());
    }

    [Fact]
    public void ValidityHardThresholdAndSamplingRules()
    {
        using var session = new Session();
        Game.Set(Gacha(), "m_SuccessValue", 50f); Game.Set(Gacha(), "m_SuccessValueHard", 80f);
        // Sets difficulty and the hard-overwrite flag, takes a frame and returns the sampled
        // threshold. The test expects 80 only for difficulty 2 with overwrite on, and 50
        // otherwise.
        float Threshold(int difficulty, bool overwrite)
        {
            Game.Set(Status("<GameDifficultyRP>k__BackingField"), "latestValue", difficulty); Game.Set(Gacha(), "m_HardOverwrite", overwrite);
            session.Frame(); return session.Latest().GetProperty("gacha").GetProperty("threshold").GetSingle();
        }
        Assert.Equal(80f, Threshold(2, true));
        Assert.Equal(50f, Threshold(2, false));
        Assert.Equal(50f, Threshold(1, true));

        var sample = session.Latest().GetProperty("sample_id").GetInt64();
        // The extra Update right after a frame falls inside the 0.1 s interval, so sample_id rises
        // by one, not two.
        session.Frame(); Game.Call(Get("m_ObjectManager"), "Update");
        Assert.Equal(sample + 1, session.Latest().GetProperty("sample_id").GetInt64());

        // An active scene change marks the sample as loading and invalid until it ends.
        Game.Set(Get("m_Sequence", "<ChangeSceneProc>k__BackingField"), "<IsActive>k__BackingField", true);
        session.Frame();
        Assert.True(session.Latest().GetProperty("loading").GetBoolean());
        Assert.False(session.Latest().GetProperty("valid").GetBoolean());
        Game.Set(Get("m_Sequence", "<ChangeSceneProc>k__BackingField"), "<IsActive>k__BackingField", false);
        session.Frame();
        Assert.True(session.Latest().GetProperty("valid").GetBoolean());
        // Replacing the player's HP object with a new parameter makes the next sample invalid.
        Game.Set(Game.Player, "<HP>k__BackingField", Game.Param(100));
        session.Frame();
        Assert.False(session.Latest().GetProperty("valid").GetBoolean());
    }
}
