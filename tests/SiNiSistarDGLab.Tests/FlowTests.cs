/*
 * Checks the flow, gallery and CG-playback parts of each latest.json sample, and the flow
 * callbacks in events.jsonl. Each test builds game objects with the Game helpers, then calls the
 * hooked game methods or sets the fields the sampler reads. It then takes a frame and reads the
 * newest sample or the event list.
 */
using System.Text.Json;
using GameStandIn;
using static GameStandIn.Game;

public class FlowTests
{
    [Fact]
    public void EventFlowLabelsAndDefeatAreReported()
    {
        using var session = new Session();
        session.Frame();
        nint manager = Session.Get("m_EventManager"), receiver = New("EventReceiver"), label = New("SiNiSistar2.EventLabel.LabelEvent");
        var player = Component("SiNiSistar2.Event.HierarchyEventPlayer", "Opening");
        var trigger = Component("SiNiSistar2.Event.EventTrigger", "Door", 0, ("<ParentGroup>k__BackingField", Component("SiNiSistar2.Event.EventGroup", "Hall")));
        // This label comes before any PlayEvent and must not appear; the first recorded label is
        // Intro.
        Call(receiver, "CallEvent", Runtime.String("Early"));
        Call(manager, "PlayEvent", trigger, player);
        // Intro is sent twice through the receiver but recorded once. The same label through
        // LabelEvent is recorded separately because its label_type differs.
        Call(receiver, "CallEvent", Runtime.String("Intro")); Call(receiver, "CallEvent", Runtime.String("Intro"));
        Call(label, "LabelEvent_Execution", Runtime.String("Intro"));
        // With 45 more labels there are 47 candidates, and the test expects events.jsonl to hold
        // only the first 40 of them.
        for (var i = 0; i < 45; i++) Call(receiver, "CallEvent", Runtime.String("Line" + i));
        session.Frame();
        var flow = session.Latest().GetProperty("flow");
        Assert.True(flow.GetProperty("valid").GetBoolean());
        // The key is a JSON array of run, group, name and type. The group Hall comes from the
        // trigger's ParentGroup, while the trigger's own name Door appears only in the request
        // event.
        Assert.Equal("[1,\"Hall\",\"Opening\",\"HierarchyEventPlayer\"]", flow.GetProperty("key").GetString());
        Assert.Equal(("Opening", "HierarchyEventPlayer", "Hall", 1), (flow.GetProperty("name").GetString(), flow.GetProperty("type").GetString(), flow.GetProperty("group").GetString(), flow.GetProperty("run").GetInt32()));
        Assert.False(flow.GetProperty("defeat_confirmed").GetBoolean());
        // Defeat is confirmed only after ShowGameOver, and it shows up in the next sample.
        Call(New("SiNiSistar2.UI.RedAlert"), "ShowGameOver", 0);
        session.Frame();
        Assert.True(session.Latest().GetProperty("flow").GetProperty("defeat_confirmed").GetBoolean());
        Call(manager, "StopEvent");

        var request = session.Events("flow_request_callback").Single();
        Assert.Equal(("Opening", "HierarchyEventPlayer", "Door"), (request.GetProperty("name").GetString(), request.GetProperty("type").GetString(), request.GetProperty("trigger").GetString()));
        var labels = session.Events("flow_label_callback");
        Assert.Equal(40, labels.Count);
        Assert.Equal(new[] { "Intro:EventReceiver", "Intro:LabelEvent", "Line0:EventReceiver" }, labels.Take(3).Select(e => $"{e.GetProperty("label")}:{e.GetProperty("label_type")}"));
        Assert.Equal("Opening", session.Events("flow_stop_callback").Single().GetProperty("name").GetString());
    }

    [Fact]
    public void GalleryReportsTheGuidesOrTheManagersTake()
    {
        using var session = new Session();
        nint gallery = Session.Get("m_Gallery"), guide = Session.Get("m_Gallery", "<GalleryUI>k__BackingField", "m_ButtonGuideUI"), enemy = Game.Get(guide, "<EnemyData>k__BackingField");
        nint guideTake = New("SiNiSistar2.Manager.Gallery.TakeData", ("m_TakeName", "Preview"), ("m_PlayType", 1)), managerTake = New("SiNiSistar2.Manager.Gallery.TakeData", ("m_TakeName", "Current"), ("m_PlayType", 1));
        Set(guide, "<TakePlayer>k__BackingField", Component("SiNiSistar2.Manager.Gallery.GaTakePlayer", "GuidePlayer", 0, ("<PlayingTakeData>k__BackingField", guideTake)));
        Set(gallery, "<CurrentTakePlayer>k__BackingField", Component("SiNiSistar2.Manager.Gallery.GaTakePlayer", "ScenePlayer", 0, ("<PlayingTakeData>k__BackingField", managerTake)));
        Set(guide, "<CurrentActiveIndex>k__BackingField", 1); Set(enemy, "m_LocalizeID_Name", 34); Set(enemy, "m_AnimationTakeArray", Runtime.Array(guideTake, managerTake));
        SetProperty(enemy, "get_GalleryEnemyID", 12); SetProperty(gallery, "get_IsActive", true); SetProperty(guide, "get_IsOpen", true);
        JsonElement Read() { session.Frame(); return session.Latest().GetProperty("gallery"); }
        var read = Read();
        // While the button guide is open its take player wins: take_source is button_guide, and
        // take_count 2 is the length of the enemy's m_AnimationTakeArray.
        Assert.Equal(("button_guide", "Preview", "GuidePlayer", true), (read.GetProperty("take_source").GetString(), read.GetProperty("take_name").GetString(), read.GetProperty("owner_path").GetString(), read.GetProperty("guide_open").GetBoolean()));
        Assert.Equal((12, 34, 2, 1), (read.GetProperty("enemy_id").GetInt32(), read.GetProperty("enemy_name_id").GetInt32(), read.GetProperty("take_count").GetInt32(), read.GetProperty("selected_index_raw").GetInt32()));
        // Closing the guide falls back to the gallery manager's CurrentTakePlayer.
        SetProperty(guide, "get_IsOpen", false);
        read = Read();
        Assert.Equal(("manager", "Current"), (read.GetProperty("take_source").GetString(), read.GetProperty("take_name").GetString()));
        SetProperty(gallery, "get_IsActive", false);
        read = Read();
        // An inactive gallery writes only these three fields, in this order, with active false.
        Assert.Equal(new[] { "available", "active", "source" }, read.EnumerateObject().Select(p => p.Name));
        Assert.False(read.GetProperty("active").GetBoolean());
    }

    [Fact]
    public void CgPlaybackFollowsTakesAndTheEventsAnimators()
    {
        using var session = new Session();
        nint TakeData(string name, nint animator) => New("SiNiSistar2.Manager.Gallery.TakeData", ("m_TakeName", name), ("m_PlayType", 0), ("m_Animator", animator),
            ("m_QueueArray", Runtime.Array(Runtime.String("Idle"), Runtime.String("Attack"), Runtime.String("Base Layer.Attack"))));
        var body = Animator("Body", 0, State("Attack"));
        var hidden = Animator("Hidden", 0, State("Idle"));
        SetProperty(hidden, "get_isActiveAndEnabled", false);
        // Body is enabled and in state Attack while Hidden is disabled. Both take players count as
        // catalog owners, but only Body's animator is listed.
        var take = TakePlayer("Take", TakeData("Strike", body));
        TakePlayer("Other", TakeData("Rest", hidden));
        session.Frame();
        var cg = session.Latest().GetProperty("cg_playback");
        Assert.Equal(2, cg.GetProperty("catalog_take_owners").GetInt32());
        var animator = cg.GetProperty("animators").EnumerateArray().Single();
        Assert.Equal(("Body", "Strike"), (animator.GetProperty("path").GetString(), animator.GetProperty("take_names")[0].GetString()));
        // Of the take's queue names, Idle is dropped, while both the bare and the layer-qualified
        // Attack match Body's current state.
        Assert.Equal(new[] { "Attack", "Base Layer.Attack" }, animator.GetProperty("matched_names").EnumerateArray().Select(n => n.GetString()));
        // Destroying the take player removes it on the next frame, leaving one catalog owner and
        // no matched animator.
        Destroy(take);
        session.Frame();
        cg = session.Latest().GetProperty("cg_playback");
        Assert.Equal(1, cg.GetProperty("catalog_take_owners").GetInt32());
        Assert.Empty(cg.GetProperty("animators").EnumerateArray());

        var actor = Animator("Actor", 0, State("Walk"), State("Wave", "Upper"));
        var player = Component("SiNiSistar2.Event.HierarchyEventPlayer", "Scene01");
        var label = Component("SiNiSistar2.EventLabel.AnimatorTriggerLabel", "Trigger", player, ("m_Parameters", Runtime.Array(
            New("SiNiSistar2.EventLabel.AnimatorTriggerParameter", ("m_Animator", actor), ("m_PlayName", "Wave"), ("m_LayerIndex", 1)))));
        // The receiver's label list holds a plain LabelEvent next to the trigger label; only the
        // trigger label yields a shared animator.
        Set(player, "m_Receiver", New("EventReceiver", ("<LabelEvents>k__BackingField", List(New("SiNiSistar2.EventLabel.LabelEvent"), label))));
        Call(Session.Get("m_EventManager"), "PlayEvent", Component("SiNiSistar2.Event.EventTrigger", "Door"), player);
        session.Frame();
        // The action label joins the event player's name and the label's name with a slash, and
        // the layer is the parameter's m_LayerIndex.
        var shared = session.Latest().GetProperty("cg_playback").GetProperty("shared_animators").EnumerateArray().Single();
        Assert.Equal(("Actor", 1, "Wave", "Scene01/Trigger"), (shared.GetProperty("path").GetString(), shared.GetProperty("layer").GetInt32(),
            shared.GetProperty("matched_names")[0].GetString(), shared.GetProperty("action_labels")[0].GetString()));
    }
}
