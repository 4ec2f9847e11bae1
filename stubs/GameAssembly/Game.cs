// Stand-in for the game: the classes, fields and methods that the plugin looks up, hooks or reads
// (../shared/standin.md 2.4), the bodies of 2.5, and the play scene a session starts in. Only what the
// plugin reads is declared; the game's own logic is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static GameStandIn.Runtime;

namespace GameStandIn;

public static class Game
{
    // One class a line: "Namespace.Name : Parent | fields (* static) | methods(parameter types)".
    static readonly string[] declarations =
    {
        "System.String", "System.Array", "System.Int32", "System.Boolean", "System.Double", "System.Exception",
        "System.Collections.Generic.List`1 | _items _size",
        "System.Threading.CancellationTokenSource | | get_IsCancellationRequested()",
        "ReactiveProperty | latestValue", "ValueHolder | value",
        "UnityEngine.Object | | get_name()",
        "UnityEngine.Component : UnityEngine.Object | | get_transform()",
        "UnityEngine.Transform : UnityEngine.Component | | get_parent()",
        "UnityEngine.Behaviour : UnityEngine.Component | | get_isActiveAndEnabled()",
        "UnityEngine.MonoBehaviour : UnityEngine.Behaviour",
        "UnityEngine.RuntimeAnimatorController : UnityEngine.Object",
        "UnityEngine.Animator : UnityEngine.Behaviour | | get_layerCount() get_runtimeAnimatorController() GetCurrentAnimatorStateInfo(System.Int32) StringToHash(System.String)",
        "UnityEngine.AnimatorStateInfo | m_Name m_FullPath m_Path m_NormalizedTime m_Length",
        "UnityEngine.Playables.PlayableDirector : UnityEngine.Behaviour | | get_time() get_duration()",
        "SiNiSistar2.Manager.ManagerList : UnityEngine.MonoBehaviour | *<Instance>k__BackingField m_PlayerStatusManager m_ObjectManager m_UIList m_Sequence m_EventManager m_TimeManager m_Gallery",
        "SiNiSistar2.Manager.PlayerStatusManager | <AbnormalList>k__BackingField <HP>k__BackingField <DressCondition>k__BackingField <MP>k__BackingField <Durability>k__BackingField <GameDifficultyRP>k__BackingField",
        "SiNiSistar2.Manager.UIList | <IsPauseProp>k__BackingField",
        "SiNiSistar2.Manager.Sequence | <ChangeSceneProc>k__BackingField <ActvieSceneID>k__BackingField",
        "SiNiSistar2.Manager.ChangeSceneProc | <IsActive>k__BackingField",
        "SiNiSistar2.Manager.TimeManager | <TimeRateArray>k__BackingField",
        "SiNiSistar2.Manager.TimeRate | <ScaleProp>k__BackingField",
        "SiNiSistar2.Manager.Gallery.GalleryManager : UnityEngine.MonoBehaviour | <GalleryUI>k__BackingField <CurrentTakePlayer>k__BackingField <IsChangingGalleryTake>k__BackingField <AcceptHP0>k__BackingField <TakeTokenSource>k__BackingField | get_IsActive()",
        "SiNiSistar2.Manager.Gallery.GalleryUI : UnityEngine.MonoBehaviour | m_ButtonGuideUI | get_IsOpen()",
        "SiNiSistar2.Manager.Gallery.ButtonGuideUI : UnityEngine.MonoBehaviour | <TakePlayer>k__BackingField <EnemyData>k__BackingField <IsLoadScene>k__BackingField <IsUnLoadScene>k__BackingField m_IsUIPauseProp m_IsUISlowProp m_IsDevelopModeProp m_IsUIOffProp <CurrentActiveIndex>k__BackingField <CurrentSceneID>k__BackingField | get_IsOpen()",
        "SiNiSistar2.Manager.Gallery.GalleryEnemyData | m_AnimationTakeArray m_LocalizeID_Name | get_GalleryEnemyID()",
        "SiNiSistar2.Manager.Gallery.GaTakePlayer : UnityEngine.MonoBehaviour | <PlayingTakeData>k__BackingField m_TakeDataArray | Awake() OnDestroy()",
        "SiNiSistar2.Manager.Gallery.TakeData | m_TakeName m_PlayType m_IsAnimatorLoop m_IsCombatEvent m_LikeGameSceneMode m_Animator m_QueueArray",
        "SiNiSistar2.Obj.ObjectManager : UnityEngine.MonoBehaviour | m_LeliaRp | Update()",
        "SiNiSistar2.Obj.Parameter | <CurrentProperty>k__BackingField <MaxProperty>k__BackingField",
        "SiNiSistar2.Obj.Lelia : UnityEngine.MonoBehaviour | <IsSetupEnd>k__BackingField <HP>k__BackingField m_Bind m_GachaBind <LeliaAnimation>k__BackingField | OnDamageHappen(SiNiSistar2.Damage.DamageResult)",
        "SiNiSistar2.Obj.LeliaAnimation | <CurrentAnimState>k__BackingField",
        "SiNiSistar2.Obj.DressCondition | <IsBrokenRp>k__BackingField",
        "SiNiSistar2.Obj.Bind | <Binder>k__BackingField <BinderEnemy>k__BackingField m_IsBoundRP | StartBind(SiNiSistar2.Obj.EnemyObject,SiNiSistar2.Obj.BindParameter,System.Boolean) ReleaseBind()",
        "SiNiSistar2.Obj.GachaBind | <GachaSystem>k__BackingField m_ReleaseResponseParameter",
        "ReleaseResponseParameter | | set_ReleaseReason(SiNiSistar2.Obj.ReleaseReason)",
        "SiNiSistar2.Obj.GachaSystem | m_Parameter m_IsActive <CurrentValue>k__BackingField",
        "SiNiSistar2.Obj.GachaParameter | m_HardOverwrite m_SuccessValueHard m_SuccessValue",
        "SiNiSistar2.Obj.AbnormalList | <AddedArray>k__BackingField | AddAbnormal(SiNiSistar2.Obj.AbnormalType,System.Int32,SiNiSistar2.Damage.DamageStack) DownAbnormal(SiNiSistar2.Obj.AbnormalType) RemoveAbnormal(SiNiSistar2.Obj.AbnormalType)",
        "SiNiSistar2.Obj.Abnormal | m_AbnormalType <LevelRp>k__BackingField <DeleteTimer>k__BackingField m_DeleteTime m_RemoveWhenChangeScene | get_AbnormalNameID() get_MaxLevel()",
        "SiNiSistar2.Obj.EnemyObject : UnityEngine.MonoBehaviour | <IsGalleryObject>k__BackingField <IsSetupEnd>k__BackingField <HP>k__BackingField m_EnemyDead",
        "SiNiSistar2.Obj.EnemyDead | <StateProp>k__BackingField <EnemyObject>k__BackingField <IsNotDefeat>k__BackingField | DiedButExists() DeathOfExistence(System.Boolean,System.Boolean) ResumeAlive()",
        "SiNiSistar2.Damage.DamageManager | | UpdateDamageOne(SiNiSistar2.Damage.DamageStack)",
        "SiNiSistar2.Damage.DamageStack | m_DamageTargetType m_Receiver m_Sender m_SenderCollider m_Damage",
        "SiNiSistar2.Damage.DamageCollider | <OwnerObject>k__BackingField",
        "SiNiSistar2.Damage.DamageResult | m_BeforeHp m_RemainHP m_SpendHp m_SpendMp m_RemainMP",
        "SiNiSistar2.UI.RedAlert : UnityEngine.MonoBehaviour | | ShowGameOver(System.Boolean)",
        "SiNiSistar2.Event.EventManager : UnityEngine.MonoBehaviour | <CurrentEventPlayer>k__BackingField <IsEventPlaying>k__BackingField <EventPause>k__BackingField <CurrentBootEventTrigger>k__BackingField m_EventPlayableDirector <IsPlayingPlayableDirector>k__BackingField <EventStringValue>k__BackingField <NextEventPlayer>k__BackingField <IsRestartConfirmed>k__BackingField <IsBossBattleProp>k__BackingField | PlayEvent(SiNiSistar2.Event.EventTrigger,SiNiSistar2.Event.EventPlayer) StopEvent()",
        "SiNiSistar2.Event.EventPlayer : UnityEngine.MonoBehaviour | <IsPlaying>k__BackingField",
        "SiNiSistar2.Event.HierarchyEventPlayer : SiNiSistar2.Event.EventPlayer | m_Receiver",
        "SiNiSistar2.Event.EventTrigger : UnityEngine.MonoBehaviour | <ParentGroup>k__BackingField",
        "SiNiSistar2.Event.EventGroup : UnityEngine.MonoBehaviour",
        "EventReceiver : UnityEngine.MonoBehaviour | <LabelEvents>k__BackingField | CallEvent(System.String)",
        "SiNiSistar2.EventLabel.LabelEvent : UnityEngine.MonoBehaviour | | LabelEvent_Execution(System.String)",
        "SiNiSistar2.EventLabel.AnimatorTriggerLabel : SiNiSistar2.EventLabel.LabelEvent | m_Parameters",
        "SiNiSistar2.EventLabel.AnimatorTriggerAsyncLabel : SiNiSistar2.EventLabel.LabelEvent | m_Parameters",
        "SiNiSistar2.EventLabel.AnimatorTriggerParameter | m_Animator m_PlayName m_LayerIndex",
        "SiNiSistar2.EventLabel.GameOver.GameOverLabel : SiNiSistar2.EventLabel.LabelEvent | | ExecutionOne(SiNiSistar2.EventLabel.GameOver.GameOverArgument)",
        "SiNiSistar2.EventLabel.GameOver.GameOverArgument | m_GameOverDisplayType m_HpControlType m_HasRetryTime m_RestartTime m_Label",
    };

    static readonly Dictionary<(nint, string), object?> properties = new();
    /// <summary>What the game's own methods do, as far as the plugin reads it back; other bodies are empty.</summary>
    static readonly Dictionary<string, Func<nint, nint[], nint>> bodies = new()
    {
        ["DamageManager.UpdateDamageOne"] = (_, a) =>
        {
            nint receiver = Get(a[0], "m_Receiver"), hp = Get(receiver, "<HP>k__BackingField", "<CurrentProperty>k__BackingField");
            int before = Int(hp, "latestValue"), after = Math.Max(0, before - Int(a[0], "m_Damage"));
            Set(hp, "latestValue", after);
            if (before > 0 && after == 0) Call(Get(receiver, "m_EnemyDead"), "DiedButExists");
            return 0;
        },
        ["EnemyDead.DiedButExists"] = (self, _) => { if (Int(self, "<StateProp>k__BackingField", "latestValue") == 0) Set(Get(self, "<StateProp>k__BackingField"), "latestValue", 1); return 0; },
        ["EnemyDead.DeathOfExistence"] = (self, _) => { Set(Get(self, "<StateProp>k__BackingField"), "latestValue", 2); return 0; },
        ["EnemyDead.ResumeAlive"] = (self, _) =>
        {
            var hp = Get(self, "<EnemyObject>k__BackingField", "<HP>k__BackingField");
            Set(Get(self, "<StateProp>k__BackingField"), "latestValue", 0);
            Set(Get(hp, "<CurrentProperty>k__BackingField"), "latestValue", Int(hp, "<MaxProperty>k__BackingField", "latestValue"));
            return 0;
        },
        ["Bind.StartBind"] = (self, a) => { Set(self, "<Binder>k__BackingField", a[0]); Set(self, "<BinderEnemy>k__BackingField", a[0]); Set(Get(self, "m_IsBoundRP"), "value", true); return 0; },
        ["Bind.ReleaseBind"] = (self, _) => { Set(self, "<Binder>k__BackingField", (nint)0); Set(self, "<BinderEnemy>k__BackingField", (nint)0); Set(Get(self, "m_IsBoundRP"), "value", false); return 0; },
        ["AbnormalList.AddAbnormal"] = (self, a) => Abnormal(self, (int)a[0], _ => (int)a[1]),
        ["AbnormalList.DownAbnormal"] = (self, a) => Abnormal(self, (int)a[0], level => level - 1),
        ["AbnormalList.RemoveAbnormal"] = (self, a) => Abnormal(self, (int)a[0], _ => 0),
        ["EventManager.PlayEvent"] = (self, a) =>
        {
            Set(self, "<CurrentBootEventTrigger>k__BackingField", a[0]); Set(self, "<CurrentEventPlayer>k__BackingField", a[1]);
            Set(self, "<IsEventPlaying>k__BackingField", true); Set(a[1], "<IsPlaying>k__BackingField", true);
            return 0;
        },
        ["EventManager.StopEvent"] = (self, _) =>
        {
            var player = Get(self, "<CurrentEventPlayer>k__BackingField");
            if (player != 0) Set(player, "<IsPlaying>k__BackingField", false);
            Set(self, "<IsEventPlaying>k__BackingField", false); Set(self, "<CurrentEventPlayer>k__BackingField", (nint)0);
            return 0;
        },
        ["Animator.GetCurrentAnimatorStateInfo"] = (self, a) => Boxed(properties.GetValueOrDefault((self, "GetCurrentAnimatorStateInfo:" + a[0]))),
        ["Animator.StringToHash"] = (_, a) => Boxed(Hash(Text(a[0]))),
    };

    /// <summary>The game's folder: GameAssembly.dll beside SiNiSistar2_Data, as the build lays them out.</summary>
    public static string Root => AppContext.BaseDirectory;
    /// <summary>The ManagerList instance of the play scene.</summary>
    public static nint Managers { get; private set; }
    public static nint Player { get; private set; }

    /// <summary>Loads the runtime once and starts a new play scene with its managers and a player.</summary>
    public static void Start()
    {
        if (Managers == 0)
        {
            Load();
            foreach (var line in declarations)
            {
                var parts = line.Split('|').Select(p => p.Trim()).Concat(new[] { "", "" }).ToArray();
                var name = parts[0].Split(':').Select(p => p.Trim()).ToArray();
                var k = Define(name[0], name.Length > 1 ? name[1] : null, Words(parts[1]), Words(parts[2]));
                // A getter with no entry in bodies returns what SetProperty stored for that
                // object, or 0 when nothing was stored. So an unset get_name or
                // get_isActiveAndEnabled gives null in this stub, unlike Unity, where those
                // getters always give a string or a bool.
                foreach (var m in k.Methods)
                    m.Body = bodies.GetValueOrDefault(k.Name + "." + m.Name) ?? (m.Name.StartsWith("get_") ? (self, _) => Boxed(properties.GetValueOrDefault((self, m.Name))) : m.Body);
            }
            Class("SiNiSistar2.Obj.GachaBind").Nested.Add(Class("ReleaseResponseParameter"));
        }
        var hp = Param(100);
        Player = New("SiNiSistar2.Obj.Lelia", ("<IsSetupEnd>k__BackingField", true), ("<HP>k__BackingField", hp),
            ("m_Bind", New("SiNiSistar2.Obj.Bind", ("m_IsBoundRP", Holder(false)))), ("<LeliaAnimation>k__BackingField", New("SiNiSistar2.Obj.LeliaAnimation")),
            ("m_GachaBind", New("SiNiSistar2.Obj.GachaBind", ("m_ReleaseResponseParameter", New("SiNiSistar2.Obj.GachaBind/ReleaseResponseParameter")),
                ("<GachaSystem>k__BackingField", New("SiNiSistar2.Obj.GachaSystem", ("m_IsActive", Holder(false)), ("m_Parameter", New("SiNiSistar2.Obj.GachaParameter")))))));
        var guide = New("SiNiSistar2.Manager.Gallery.ButtonGuideUI", ("m_IsUIPauseProp", Holder(false)), ("m_IsUISlowProp", Holder(false)), ("m_IsDevelopModeProp", Holder(false)),
            ("m_IsUIOffProp", Holder(false)), ("<EnemyData>k__BackingField", New("SiNiSistar2.Manager.Gallery.GalleryEnemyData")));
        Managers = New("SiNiSistar2.Manager.ManagerList",
            ("m_PlayerStatusManager", New("SiNiSistar2.Manager.PlayerStatusManager", ("<HP>k__BackingField", hp), ("<MP>k__BackingField", Param(100)), ("<Durability>k__BackingField", Param(100)),
                ("<AbnormalList>k__BackingField", New("SiNiSistar2.Obj.AbnormalList", ("<AddedArray>k__BackingField", Array()))),
                ("<DressCondition>k__BackingField", New("SiNiSistar2.Obj.DressCondition", ("<IsBrokenRp>k__BackingField", Reactive(false)))), ("<GameDifficultyRP>k__BackingField", Reactive(1)))),
            ("m_ObjectManager", New("SiNiSistar2.Obj.ObjectManager", ("m_LeliaRp", Holder(Player)))),
            ("m_UIList", New("SiNiSistar2.Manager.UIList", ("<IsPauseProp>k__BackingField", Reactive(false)))),
            ("m_Sequence", New("SiNiSistar2.Manager.Sequence", ("<ChangeSceneProc>k__BackingField", New("SiNiSistar2.Manager.ChangeSceneProc")), ("<ActvieSceneID>k__BackingField", 1))),
            ("m_EventManager", New("SiNiSistar2.Event.EventManager", ("<IsBossBattleProp>k__BackingField", Reactive(false)))),
            ("m_TimeManager", New("SiNiSistar2.Manager.TimeManager", ("<TimeRateArray>k__BackingField",
                Array(New("SiNiSistar2.Manager.TimeRate", ("<ScaleProp>k__BackingField", Reactive(1f))), New("SiNiSistar2.Manager.TimeRate", ("<ScaleProp>k__BackingField", Reactive(1f))))))),
            ("m_Gallery", New("SiNiSistar2.Manager.Gallery.GalleryManager", ("<GalleryUI>k__BackingField", New("SiNiSistar2.Manager.Gallery.GalleryUI", ("m_ButtonGuideUI", guide))))));
        SetStatic("SiNiSistar2.Manager.ManagerList", "<Instance>k__BackingField", Managers);
    }
    static string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A new object of the class, with the given field values.</summary>
    public static nint New(string type, params (string Field, object Value)[] values)
    {
        var obj = Runtime.New(Class(type));
        foreach (var (field, value) in values) Set(obj, field, value);
        return obj;
    }
    /// <summary>Writes a field's 8-byte slot: a pointer, an int, a bool, a float's bits, or a new string.</summary>
    public static void Set(nint obj, string field, object value) => Marshal.WriteInt64(obj, Field(obj, field).Offset, value switch
    {
        bool b => b ? 1L : 0L, int i => i, float f => (uint)BitConverter.SingleToInt32Bits(f), string s => Runtime.String(s), _ => (nint)value,
    });
    /// <summary>Follows a path of pointer fields.</summary>
    public static nint Get(nint obj, params string[] path) { foreach (var field in path) obj = Marshal.ReadIntPtr(obj, Field(obj, field).Offset); return obj; }
    public static int Int(nint obj, params string[] path) => (int)Get(obj, path);
    /// <summary>What a getter returns for this object (a value is boxed, as runtime_invoke gives it); null gives nothing.</summary>
    public static void SetProperty(nint obj, string getter, object? value) => properties[(obj, getter)] = value;
    /// <summary>Calls the object's method of that name and argument count through its code cell, as the game does.</summary>
    public static nint Call(nint self, string method, params nint[] args) => CallCell(Method(ClassOf(self), method, args.Length), self, args);
    public static nint Reactive(object value) => New("ReactiveProperty", ("latestValue", value));
    public static nint Holder(object value) => New("ValueHolder", ("value", value));
    public static nint Param(int max) => New("SiNiSistar2.Obj.Parameter", ("<CurrentProperty>k__BackingField", Reactive(max)), ("<MaxProperty>k__BackingField", Reactive(max)));
    /// <summary>An enemy, set up and alive, with its EnemyDead.</summary>
    public static nint Enemy(int hp)
    {
        var enemy = New("SiNiSistar2.Obj.EnemyObject", ("<IsSetupEnd>k__BackingField", true), ("<HP>k__BackingField", Param(hp)));
        Set(enemy, "m_EnemyDead", New("SiNiSistar2.Obj.EnemyDead", ("<StateProp>k__BackingField", Reactive(0)), ("<EnemyObject>k__BackingField", enemy)));
        return enemy;
    }
    /// <summary>A Unity component with a name, active, and its transform under the parent's.</summary>
    public static nint Component(string type, string name, nint parent = 0, params (string, object)[] values)
    {
        nint obj = New(type, values), transform = New("UnityEngine.Transform");
        SetProperty(obj, "get_name", name); SetProperty(transform, "get_name", name); SetProperty(obj, "get_isActiveAndEnabled", true);
        SetProperty(obj, "get_transform", transform); SetProperty(transform, "get_parent", properties.GetValueOrDefault((parent, "get_transform")));
        return obj;
    }
    /// <summary>An animator whose layers are in the given states.</summary>
    public static nint Animator(string name, nint parent, params nint[] states)
    {
        var animator = Component("UnityEngine.Animator", name, parent);
        var controller = New("UnityEngine.RuntimeAnimatorController");
        SetProperty(controller, "get_name", name + "Controller"); SetProperty(animator, "get_runtimeAnimatorController", controller);
        SetProperty(animator, "get_layerCount", states.Length);
        for (var layer = 0; layer < states.Length; layer++) SetProperty(animator, "GetCurrentAnimatorStateInfo:" + layer, states[layer]);
        return animator;
    }
    /// <summary>A boxed AnimatorStateInfo for the state of that name in the layer.</summary>
    public static nint State(string name, string layer = "Base Layer", float time = 0.5f, float length = 2f) => New("UnityEngine.AnimatorStateInfo",
        ("m_Name", Hash(name)), ("m_FullPath", Hash(layer + "." + name)), ("m_Path", Hash(layer)), ("m_NormalizedTime", time), ("m_Length", length));
    /// <summary>A take player as the game creates it: its Awake runs.</summary>
    public static nint TakePlayer(string name, params nint[] takeData)
    {
        var player = Component("SiNiSistar2.Manager.Gallery.GaTakePlayer", name, 0, ("m_TakeDataArray", Array(takeData)));
        Call(player, "Awake");
        return player;
    }
    /// <summary>Destroys a take player as the game does: its OnDestroy runs.</summary>
    public static void Destroy(nint obj) => Call(obj, "OnDestroy");
    public static nint List(params nint[] items) => New("System.Collections.Generic.List`1", ("_items", Array(items)), ("_size", items.Length));
    static nint Boxed(object? value) => value switch
    {
        null => 0, bool b => Box("System.Boolean", b ? 1 : 0), int i => Box("System.Int32", i),
        double d => Box("System.Double", BitConverter.DoubleToInt64Bits(d)), string s => Runtime.String(s), _ => (nint)value,
    };
    /// <summary>Animator.StringToHash: FNV-1a of the UTF-8 bytes, the same for the same name.</summary>
    public static int Hash(string name) { var h = 2166136261; foreach (var b in Encoding.UTF8.GetBytes(name)) h = (h ^ b) * 16777619u; return (int)h; }
    static nint Abnormal(nint list, int type, Func<int, int> level)
    {
        var items = Items(Get(list, "<AddedArray>k__BackingField")).ToList();
        var item = items.FirstOrDefault(i => Int(i, "m_AbnormalType") == type);
        var next = level(item == 0 ? 0 : Int(item, "<LevelRp>k__BackingField", "latestValue"));
        if (item == 0 && next > 0) items.Add(item = New("SiNiSistar2.Obj.Abnormal", ("m_AbnormalType", type), ("<LevelRp>k__BackingField", Reactive(0))));
        if (next > 0) Set(Get(item, "<LevelRp>k__BackingField"), "latestValue", next); else items.Remove(item);
        Set(list, "<AddedArray>k__BackingField", Array(items.ToArray()));
        return 0;
    }
}
