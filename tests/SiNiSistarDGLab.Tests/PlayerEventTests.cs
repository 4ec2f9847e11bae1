/*
 * Checks the player-event callbacks: bind start and release, gacha release reasons, game over and
 * its label, and abnormal add, down and remove. Bind and abnormal calls on objects that are not
 * the player's write nothing. A release reason from another parameter object is still written, but
 * flagged as not the player's.
 */
using GameStandIn;

public class BindTests
{
    [Fact]
    public void ThePlayersBindAndReleaseReasonsAreReported()
    {
        using var session = new Session();
        session.Frame();
        var bind = Game.Get(Game.Player, "m_Bind");
        Game.Call(bind, "StartBind", Game.Enemy(10), 0, 1);
        Game.Call(bind, "ReleaseBind");
        // A Bind outside the player, holding false in m_IsBoundRP, must not add a second
        // bind_start_callback.
        Game.Call(Game.New("SiNiSistar2.Obj.Bind", ("m_IsBoundRP", Game.Holder(false))), "StartBind", Game.Enemy(10), 0, 0);
        var start = session.Events("bind_start_callback").Single();
        Assert.Equal(("EnemyObject", true), (start.GetProperty("binder").GetString(), start.GetProperty("swap").GetBoolean()));
        var release = session.Events("bind_release_callback").Single();
        // The release event carries the player's current HP, which the test leaves at 100.
        Assert.Equal(("EnemyObject", 100), (release.GetProperty("binder").GetString(), release.GetProperty("hp").GetProperty("current").GetInt32()));

        Game.Call(Game.Get(Game.Player, "m_GachaBind", "m_ReleaseResponseParameter"), "set_ReleaseReason", 2);
        // Reason 2 on the player's parameter maps to SuccessRelease. Reason 11 on an unrelated
        // parameter is reported as Unknown with is_player_response false.
        Game.Call(Game.New("SiNiSistar2.Obj.GachaBind/ReleaseResponseParameter"), "set_ReleaseReason", 11);
        var reasons = session.Events("release_reason_callback");
        Assert.Equal(new[] { ("SuccessRelease", true), ("Unknown", false) }, reasons.Select(e => (e.GetProperty("reason").GetString()!, e.GetProperty("is_player_response").GetBoolean())));
    }
}

public class GameOverTests
{
    [Fact]
    public void GameOverAndItsLabelAreReported()
    {
        using var session = new Session();
        Game.Call(Game.New("SiNiSistar2.UI.RedAlert"), "ShowGameOver", 1);
        Game.Call(Game.New("SiNiSistar2.EventLabel.GameOver.GameOverLabel"), "ExecutionOne", Game.New("SiNiSistar2.EventLabel.GameOver.GameOverArgument",
            ("m_GameOverDisplayType", 2), ("m_HpControlType", 1), ("m_HasRetryTime", true), ("m_RestartTime", 3.5f), ("m_Label", "retry")));
        Assert.True(session.Events("show_gameover_callback").Single().GetProperty("immediate").GetBoolean());
        var label = session.Events("gameover_label_callback").Single();
        Assert.Equal((2, 1, true, 3.5f, "retry"), (label.GetProperty("display_type").GetInt32(), label.GetProperty("hp_control_type").GetInt32(),
            label.GetProperty("has_retry_time").GetBoolean(), label.GetProperty("retry_time").GetSingle(), label.GetProperty("label").GetString()));
    }
}

public class AbnormalTests
{
    [Fact]
    public void ThePlayersAbnormalsAreReportedAndFollowed()
    {
        using var session = new Session();
        session.Frame();
        var list = Session.Get("m_PlayerStatusManager", "<AbnormalList>k__BackingField");
        // Takes a frame and joins each abnormal of the newest sample as type_raw:level, so the
        // empty string means no abnormal.
        string Levels() { session.Frame(); return string.Join(",", session.Latest().GetProperty("abnormals").EnumerateArray().Select(a => $"{a.GetProperty("type_raw")}:{a.GetProperty("level")}")); }
        Game.Call(list, "AddAbnormal", 4, 3, 0);
        Assert.Equal("4:3", Levels());
        // DownAbnormal lowers level 3 to 2 and RemoveAbnormal clears the entry, and each sample
        // follows both changes.
        Game.Call(list, "DownAbnormal", 4);
        Assert.Equal("4:2", Levels());
        Game.Call(list, "RemoveAbnormal", 4);
        Assert.Equal("", Levels());
        // An AbnormalList that does not belong to the player must add no abnormal_add_callback, so
        // only the type 4 event remains.
        Game.Call(Game.New("SiNiSistar2.Obj.AbnormalList", ("<AddedArray>k__BackingField", Runtime.Array())), "AddAbnormal", 5, 1, 0);
        var add = session.Events("abnormal_add_callback").Single();
        Assert.Equal((4, 3), (add.GetProperty("type_raw").GetInt32(), add.GetProperty("requested_level").GetInt32()));
        Assert.Equal(4, session.Events("abnormal_down_callback").Single().GetProperty("type_raw").GetInt32());
        Assert.Equal(4, session.Events("abnormal_remove_callback").Single().GetProperty("type_raw").GetInt32());
    }
}
