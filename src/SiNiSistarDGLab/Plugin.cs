/*
 * Installs native detours on game methods once the build check passes, and turns what they observe
 * into JSON records written to a local directory. A postfix on the object manager's update samples
 * player, flow, gallery and CG state at most every 0.1 s and publishes the finished dictionary
 * through the volatile latest field, while other hooks push one-off events into a bounded
 * concurrent queue. A background thread copies the newest sample to latest.json and appends queued
 * events to events.jsonl every 50 ms. Game objects are read by field name through cached IL2CPP
 * offsets, and objects kept across frames are pinned with api.Hold handles that are released when
 * replaced, removed or unloaded. Enemy damage and death are linked through a per-thread chain of
 * in-flight damage calls and per-enemy life records.
 */
using System;using System.Collections.Concurrent;using System.Collections.Generic;using System.Threading;
using System.Diagnostics;using System.Globalization;using System.IO;using System.Linq;
using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text.Json;
using BepInEx;using BepInEx.Unity.IL2CPP;using BepInEx.Unity.IL2CPP.Hook;
namespace SiNiSistarDGLab;[BepInPlugin("local.sinisistar.dglab.observer","SiNiSistar2 DG-LAB Observer","0.7.0")]
public sealed class Plugin : BasePlugin
{
 /// <summary>
 /// Default for gameFingerprint; Load replaces it with the value reported by the build validator,
 /// so the constant only survives when LoadVerified is entered directly.
 /// </summary>
 const string Fingerprint="b869493305bbe587598c8709e7fe271f00d79d37803c6a8241946d6a6297499d";
 /// <summary>
 /// Each delegate mirrors a native IL2CPP signature: the instance pointer first, the managed
 /// arguments next, and the trailing method-info pointer that IL2CPP passes to every method; bools
 /// are marshalled as one byte.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void AbnormalAdd(nint self,int type,int level,nint damage,nint method);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void BindStart(nint self,nint binder,nint parameter,[MarshalAs(UnmanagedType.I1)]bool swap,nint method);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void V0(nint self,nint method);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void V1(nint self,nint arg,nint method);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void V2(nint self,nint a,nint b,nint method);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VB(nint self,[MarshalAs(UnmanagedType.I1)]bool value,nint method);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VBB(nint self,[MarshalAs(UnmanagedType.I1)]bool a,[MarshalAs(UnmanagedType.I1)]bool b,nint method);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VI(nint self,int value,nint method);
 /// <summary>
 /// callbacks is only added to, which keeps every detour delegate reachable for as long as native
 /// code may call through it; installedHooks holds the names of successful installs and feeds the
 /// hook summaries.
 /// </summary>
 readonly List<INativeDetour> hooks=[]; readonly List<Delegate> callbacks=[]; readonly HashSet<string> installedHooks=[];
 /// <summary>
 /// events is filled from game threads and drained by the writer thread; Emit stops adding once it
 /// holds 10000 items.
 /// </summary>
 readonly ConcurrentQueue<Dictionary<string,object?>> events=new(); readonly string session=Guid.NewGuid().ToString("N");
 /// <summary>
 /// cgTakes is keyed by take-player address and capped at 64 entries by RegisterCgTake; cgPathScene
 /// remembers the scene whose cached CG paths are still valid.
 /// </summary>
 readonly Dictionary<long,CgTakeRef> cgTakes=[]; int cgPathScene=-1;
 /// <summary>
 /// serial numbers emitted events, sample numbers snapshots; the writer compares sample_id to
 /// decide whether latest.json needs rewriting.
 /// </summary>
 string directory="";Thread? writer;volatile bool stopping;Native api=null!;long serial,sample;
 readonly Dictionary<string,int> offsets=[];readonly JsonSerializerOptions json=new(){WriteIndented=false};
 /// <summary>
 /// playerHandle and abnormalHandle are the holds that keep player and playerAbnormal alive between
 /// samples.
 /// </summary>
 double lastSample,latestAt;nint managerClass,releaseClass,enemyClass,player,playerAbnormal;uint playerHandle,abnormalHandle;
 /// <summary>
 /// latest is replaced whole by Snapshot and read by the writer thread and CombatReady;
 /// readFailures is shared by Guard and the writer so that together they log at most five warnings.
 /// </summary>
 volatile Dictionary<string,object?>? latest;int readFailures,flowScene=-1;
 nint eventManager,flowPlayer,labelPlayer,defeatPlayer;int flowRun,labelScene=-1,labelBudget;
 string lastLabel="",lastLabelType="";bool flowWasPlaying;double flowElapsed,lastFlowSample;
 double flowStarted,lastLabelAt,lastDefeatAt,labelBudgetAt;
 /// <summary>
 /// One observed life of one enemy object; LifeOf issues a new Id when the scene or the HP object
 /// changes, so a reused object gets a fresh life.
 /// </summary>
 sealed class EnemyLife{internal long Id;internal long HpObject;internal int Scene;internal FatalHit? Fatal;}
 /// <summary>
 /// The most recent hit that brought a life's HP to zero, kept so a later death call can still be
 /// attributed to it.
 /// </summary>
 sealed class FatalHit{internal long DamageId;internal int BeforeHp;internal bool FromPlayer;internal string Sender="";internal double Time;}
 /// <summary>
 /// One in-flight UpdateDamageOne call; Parent links to the call it is nested in, and DeathHp is
 /// filled in if the enemy dies while this call is running.
 /// </summary>
 sealed class DamageObservation{internal DamageObservation? Parent;internal nint Enemy;internal uint Hold;internal EnemyLife Life=null!;
  internal long DamageId;internal int BeforeHp,BeforeState,Scene;internal bool FromPlayer;internal int? DeathHp;internal string Sender="";internal string EnemyName="";}
 readonly Dictionary<long,EnemyLife> enemyLives=[];long damageSerial,lifeSerial;
 /// <summary>
 /// Top of the per-thread chain of damage calls; being thread-static, nested calls on one thread
 /// see each other, and calls on other threads do not.
 /// </summary>
 [ThreadStatic] static DamageObservation? activeDamage;
 string gameFingerprint=Fingerprint;string buildProfile="";
 /// <summary>
 /// Picks the take player to inspect: the button guide's preview wins when the guide is open or the
 /// manager has no current take, otherwise the manager's current take is used; source reports which
 /// one, or "none" when both are zero.
 /// </summary>
 nint ResolveGalleryTake(nint manager,out string source){nint gallery=P(manager,"<GalleryUI>k__BackingField");
  nint guide=P(gallery,"m_ButtonGuideUI");nint preview=P(guide,"<TakePlayer>k__BackingField");
  nint current=P(manager,"<CurrentTakePlayer>k__BackingField");
  if(preview!=0 && (api.BoolProperty(guide,"get_IsOpen") is true || current==0)){source="button_guide";return preview;}
  source=current==0?"none":"manager";return current;}
 /// <summary>
 /// An animator and layer driven by the active event receiver's trigger labels, with the state
 /// names and label paths that target it.
 /// </summary>
 sealed class SharedCgActor{internal nint Animator;internal int Layer;internal readonly HashSet<string> States=[];internal readonly HashSet<string> Labels=[];}
 const int MaximumSharedCgActors=16;
 readonly List<SharedCgActor> sharedCgActors=[];
 (int,long,long,long,int) sharedCgKey;
 uint sharedCgReceiverHandle;
 double sharedCgReadAt;
 bool sharedCgTruncated;
 sealed class CgTakeRef{internal nint Object,Array;internal uint Hold;internal readonly List<CgAnimatorRef> Animators=[];}
 sealed class CgAnimatorRef{internal nint Animator;internal string Take="";internal string[] Queue=Array.Empty<string>();}
 /// <summary>
 /// Awake is a postfix so the take data exists when it is registered; OnDestroy is a prefix so the
 /// entry and its hold go away while the object can still be read.
 /// </summary>
 void InstallCgObservation()
 {
  Install("GaTakePlayer.Awake",()=>{V0 original=null!;V0 callback=(self,method)=>{original(self,method);Guard(()=>RegisterCgTake(self));};
   Attach(api.Method(api.Class("SiNiSistar2.Manager.Gallery","GaTakePlayer"),"Awake",0,null),callback,out original);});
  Install("GaTakePlayer.OnDestroy",()=>{V0 original=null!;V0 callback=(self,method)=>{Guard(()=>RemoveCgTake(self));original(self,method);};
   Attach(api.Method(api.Class("SiNiSistar2.Manager.Gallery","GaTakePlayer"),"OnDestroy",0,null),callback,out original);});
 }
 /// <summary>
 /// Walks a 64-bit IL2CPP array: the length sits at offset 24 and elements start at offset 32 with
 /// an 8-byte stride; a negative or over-maximum length yields nothing at all, and null elements
 /// are skipped.
 /// </summary>
 IEnumerable<nint> CgArray(nint array,int maximum=256)
 {
  if(array==0)yield break;
  long count=Marshal.ReadInt64(array,24);
  if(count<0 || count>maximum)yield break;
  for(int i=0;i<count;i++){nint item=Marshal.ReadIntPtr(array,32+i*8);if(item!=0)yield return item;}
 }
 /// <summary>
 /// Registers a take player on first sight with a hold, unless 64 are already stored, in which case
 /// new takes are ignored; the animator list is rebuilt only when m_TakeDataArray points somewhere
 /// new, so repeated calls on an unchanged take cost one field read.
 /// </summary>
 void RegisterCgTake(nint obj)
 {
  if(obj==0)return;if(!cgTakes.TryGetValue(obj.ToInt64(), out CgTakeRef? stored)){if(cgTakes.Count>=64)return;stored=new(){Object=obj,Hold=api.Hold(obj)};cgTakes[obj.ToInt64()]=stored;}
  nint current=P(obj,"m_TakeDataArray");if(current==stored.Array)return;stored.Array=current;
  stored.Animators.Clear();
  foreach(nint data in CgArray(current))
  {
   // Only entries with an animator and play type 0 are kept; any other play type is left out of
   // the list.
   nint animator=P(data,"m_Animator");if(animator==0||I(data,"m_PlayType")!=0)continue;
   stored.Animators.Add(new(){Animator=animator,Take=api.String(P(data,"m_TakeName")),
    Queue=CgArray(P(data,"m_QueueArray"),128).Select(api.String).Where(s=>s.Length>0).ToArray()});
  }
 }
 /// <summary>
 /// The native path cache is cleared on every removal, even for an address that was never
 /// registered.
 /// </summary>
 void RemoveCgTake(nint obj){if(cgTakes.Remove(obj.ToInt64(),out var stored))api.Release(stored.Hold);api.ClearCgPaths();}
 /// <summary>
 /// Releases every take hold and the shared receiver hold; used on unload.
 /// </summary>
 void ReleaseCgObservation(){foreach(var stored in cgTakes.Values)api.Release(stored.Hold);cgTakes.Clear();ReleaseSharedCgObservation();}
 /// <summary>
 /// Adds owner path, activity, token state and, for play type 0, an animator reading to g; each
 /// read has its own catch so one failure records an *_error key and leaves the others intact.
 /// </summary>
 void PopulateGalleryPlayback(Dictionary<string,object?> g,nint gallery,nint take,nint data)
 {
  if(take==0||data==0)return;
  try{g["owner_path"]=api.ComponentIdentity(take)["path"];}catch(Exception ex){g["owner_error"]=ex.Message;}
  try{g["take_object_active"]=api.BoolProperty(take,"get_isActiveAndEnabled");}
  catch(Exception ex){g["take_object_active"]=false;g["active_error"]=ex.Message;}
  nint tokenSource=P(gallery,"<TakeTokenSource>k__BackingField");
  try{
   // The token counts as active only if a source exists and reports no cancellation request; a
   // missing source gives false.
   g["take_token_active"]=tokenSource!=0
    && api.BoolProperty(tokenSource,"get_IsCancellationRequested") is false;
  }
  catch(Exception ex){g["take_token_active"]=false;g["token_error"]=ex.Message;}
  if(I(data,"m_PlayType")==0)
  {
   try{g["animator"]=api.ReadCgAnimator(P(data,"m_Animator"),
    CgArray(P(data,"m_QueueArray"),128).Select(api.String).ToArray());}
   catch(Exception ex){g["animator"]=new Dictionary<string,object?>{["available"]=false,["error"]=ex.Message};}
  }
 }
 /// <summary>
 /// Builds the cg_playback record from registered takes and the active event receiver; Snapshot
 /// passes the manager list as root and the event manager as manager.
 /// </summary>
 Dictionary<string,object?> ReadCgObservation(nint root,nint manager,int scene,Dictionary<string,object?> snapshot)
 {
  double started=Clock();
  // Cached CG paths belong to one scene, so entering a different scene drops them first.
  if(scene!=cgPathScene){cgPathScene=scene;api.ClearCgPaths();}
  Dictionary<string,object?> observation=new(){["schema"]=1,["available"]=true,
   ["source"]="declared CG references",["hp_used"]=false,["take_hook"]=installedHooks.Contains("GaTakePlayer.Awake"),
   ["catalog_take_owners"]=cgTakes.Count};
  nint current=P(manager,"<CurrentEventPlayer>k__BackingField");
  Dictionary<string,object?> currentIdentity;
  try
  {
   currentIdentity=api.ComponentIdentity(current);
   // An event counts as playing only when the event player's own flag and the manager's event flag
   // are both set.
   currentIdentity["playing"]=current!=0&&B(current,"<IsPlaying>k__BackingField")&&B(manager,"<IsEventPlaying>k__BackingField");
  }
  catch(Exception ex){currentIdentity=new Dictionary<string,object?>{["playing"]=false,["error"]=ex.Message};}
  observation["event"]=currentIdentity;
  try
  {
   observation["shared_animators"]=ReadSharedCgAnimators(current,scene,currentIdentity.TryGetValue("playing",out var playing)&&playing is true,observation);
  }
  catch(Exception ex)
  {
   // A failed shared read releases the cached actors and receiver hold, so the next sample
   // rebuilds from scratch.
   ReleaseSharedCgObservation();observation["shared_animators"]=Array.Empty<object?>();
   observation["shared_animation_error"]=ex.Message;
  }
  nint gallery=P(root,"m_Gallery");
  // The gallery's current take is registered here as well, so it is covered even without the Awake
  // hook.
  nint galleryTake=ResolveGalleryTake(gallery,out string galleryTakeSource);
  if(galleryTake!=0)
   try{RegisterCgTake(galleryTake);}
   catch(Exception ex){observation["take_registry_error"]=ex.Message;}
  var animatorSnapshots=new List<Dictionary<string,object?>>();
  var animatorErrors=new List<string>();int animatorScanned=0;
  var animators=new List<CgAnimatorRef>();
  // Each stored take is re-registered, so a take whose data array was swapped since the last
  // sample has its animator list rebuilt before being read.
  foreach(CgTakeRef stored in cgTakes.Values.ToArray())
  {
   try
   {
    RegisterCgTake(stored.Object);
    animators.AddRange(stored.Animators);
   }
   catch(Exception ex){if(animatorErrors.Count<4)animatorErrors.Add(ex.Message);}
  }
  // Grouping by animator reads an animator shared by several takes once, with the union of their
  // queues and take names; at most 128 groups are read.
  foreach(var group in animators.GroupBy(entry=>entry.Animator).Take(128))
  {
   animatorScanned++;nint animator=group.Key;
   try
   {
    // Inactive animators are skipped but still counted in animatorScanned.
    if(api.BoolProperty(animator,"get_isActiveAndEnabled") is not true)continue;
    var reading=api.ReadCgAnimator(animator,
     group.SelectMany(entry=>entry.Queue).Distinct().ToArray());
    reading["take_names"]=group.Select(entry=>entry.Take).Distinct().ToArray();
    animatorSnapshots.Add(reading);
   }
   catch(Exception ex){if(animatorErrors.Count<4)animatorErrors.Add(ex.Message);}
  }
  observation["animators"]=animatorSnapshots;
  observation["animator_errors"]=animatorErrors;
  // Truncation is judged on distinct animators, e.g. 130 distinct across all takes gives true
  // because only 128 were read.
  observation["truncated"]=animators.Select(entry=>entry.Animator).Distinct().Count()>128;
  observation["read_ms"]=Math.Round((Clock()-started)*1000,3);
  return observation;
 }
 /// <summary>
 /// Nothing is installed unless the game root passes the build check; on failure only an error is
 /// logged.
 /// </summary>
 public override void Load()
 {
  if(!SiNiSistarCompatibility.BuildCompatibility.Validate(Paths.GameRootPath,out gameFingerprint,out buildProfile))
  {Log.LogError("Unsupported game/metadata pair. No game hooks were installed.");return;}
  Log.LogInfo("Verified build profile: "+buildProfile);
  LoadVerified();
 }
 /// <summary>
 /// Everything Load does once the build is verified: tests start here, behind the check.
 /// </summary>
 internal void LoadVerified()
 {
  // Telemetry goes to a configurable directory, defaulting to a telemetry folder under this
  // plugin's folder.
  directory=Config.Bind("Bridge","Directory",Path.Combine(Paths.PluginPath,"SiNiSistarDGLab","telemetry"),"Local observer IPC directory. No device connection.").Value;
  Directory.CreateDirectory(directory);api=new Native();
  // Class pointers resolved once: managerClass supplies the static instance, enemyClass backs IsA
  // checks, and releaseClass is compared with an object's class word in the release hook.
  managerClass=api.Class("SiNiSistar2.Manager","ManagerList");enemyClass=api.Class("SiNiSistar2.Obj","EnemyObject");
  releaseClass=api.Nested(api.Class("SiNiSistar2.Obj","GachaBind"),"ReleaseResponseParameter");
  // Update postfix drives sampling; Snapshot throttles itself, so most frames return at once.
  Install("ObjectManager.Update",()=>{V0 original=null!;V0 h=(self,method)=>{original(self,method);Guard(Snapshot);};Attach(api.Method(api.Class("SiNiSistar2.Obj","ObjectManager"),"Update",0,null),h,out original);});
  // Prefix on the player's damage callback: the damage argument is read before the original method
  // runs, and only when self is the current player.
  Install("Lelia.OnDamageHappen",()=>{V1 original=null!;V1 h=(self,arg,method)=>{Guard(()=>{if(self==player)Emit("damage_callback",new(){["before_hp"]=I(arg,"m_BeforeHp"),["remain_hp"]=I(arg,"m_RemainHP"),["spend_hp"]=I(arg,"m_SpendHp"),["spend_mp"]=I(arg,"m_SpendMp"),["remain_mp"]=I(arg,"m_RemainMP"),["scene_id"]=Scene});});original(self,arg,method);};Attach(api.Method(api.Class("SiNiSistar2.Obj","Lelia"),"OnDamageHappen",1,null),h,out original);});
  // Begins an observation before the original, pushes it onto the thread's chain, and in finally
  // ends it, restores the parent and releases the enemy hold, so the chain and hold are unwound
  // even if the original throws; if Begin fails, seen stays null and the original still runs.
  Install("DamageManager.UpdateDamageOne",()=>{V1 original=null!;V1 h=(self,stack,method)=>{DamageObservation? seen=null;Guard(()=>seen=BeginEnemyDamage(stack));var parent=activeDamage;if(seen!=null){seen.Parent=parent;activeDamage=seen;}try{original(self,stack,method);}finally{if(seen!=null){Guard(()=>EndEnemyDamage(seen));activeDamage=parent;api.Release(seen.Hold);}}};
   Attach(api.Method(api.Class("SiNiSistar2.Damage","DamageManager"),"UpdateDamageOne",1,"DamageStack"),h,out original);});
  // The death state is captured before the original and compared after it, so AfterEnemyDeath can
  // tell whether this call caused the transition.
  Install("EnemyDead.DiedButExists",()=>{V0 original=null!;V0 h=(self,method)=>{Dictionary<string,object?>? before=null;Guard(()=>before=BeforeEnemyDeath(self));original(self,method);Guard(()=>AfterEnemyDeath(self,before,false));};
   Attach(api.Method(api.Class("SiNiSistar2.Obj","EnemyDead"),"DiedButExists",0,null),h,out original);});
  // Same before/after pattern, with the notDefeat argument passed on to the death event.
  Install("EnemyDead.DeathOfExistence",()=>{VBB original=null!;VBB h=(self,notDefeat,sustainActive,method)=>{Dictionary<string,object?>? before=null;Guard(()=>before=BeforeEnemyDeath(self));original(self,notDefeat,sustainActive,method);Guard(()=>AfterEnemyDeath(self,before,notDefeat));};
   Attach(api.Method(api.Class("SiNiSistar2.Obj","EnemyDead"),"DeathOfExistence",2,null),h,out original);});
  // A revived enemy loses its life record, so the next damage starts a new life id.
  Install("EnemyDead.ResumeAlive",()=>{V0 original=null!;V0 h=(self,method)=>{original(self,method);Guard(()=>{nint enemy=P(self,"<EnemyObject>k__BackingField");if(enemy!=0)enemyLives.Remove(enemy.ToInt64());});};
   Attach(api.Method(api.Class("SiNiSistar2.Obj","EnemyDead"),"ResumeAlive",0,null),h,out original);});
  Install("GachaBind.ReleaseResponseParameter.set_ReleaseReason",()=>{VI original=null!;VI h=(self,value,method)=>{original(self,value,method);
   // Only objects whose class word equals the nested response-parameter class are reported, and
   // is_player_response compares self with the player's own response parameter.
   Guard(()=>{if(self!=0&&Marshal.ReadIntPtr(self)==releaseClass)Emit("release_reason_callback",new(){["reason_raw"]=value,["reason"]=Reason(value),
    ["response_object"]=self.ToInt64().ToString("X"),["is_player_response"]=self==P(P(player,"m_GachaBind"),"m_ReleaseResponseParameter")});});};
   Attach(api.Method(releaseClass,"set_ReleaseReason",1,null),h,out original);});
  Install("Bind.StartBind",()=>{BindStart original=null!;BindStart h=(self,binder,param,swap,method)=>{original(self,binder,param,swap,method);
   // Only binds on the player's Bind component are reported, after the original has started the
   // bind.
   Guard(()=>{if(self==P(player,"m_Bind"))Emit("bind_start_callback",new(){["binder"]=api.ObjectName(binder),["swap"]=swap});});};
   Attach(api.Method(api.Class("SiNiSistar2.Obj","Bind"),"StartBind",3,null),h,out original);});
  // Reported before the original runs, so the binder and HP are read as they stand before release.
  Install("Bind.ReleaseBind",()=>{V0 original=null!;V0 h=(self,method)=>{Guard(()=>{if(self==P(player,"m_Bind"))Emit("bind_release_callback",new(){["binder"]=api.ObjectName(P(self,"<Binder>k__BackingField")),["hp"]=Parameter(P(player,"<HP>k__BackingField"))});});original(self,method);};
   Attach(api.Method(api.Class("SiNiSistar2.Obj","Bind"),"ReleaseBind",0,null),h,out original);});
  // MarkDefeat records the current event player, which ReadFlow later uses for defeat_confirmed.
  Install("RedAlert.ShowGameOver(bool)",()=>{VB original=null!;VB h=(self,value,method)=>{Guard(()=>{MarkDefeat();Emit("show_gameover_callback",new(){["immediate"]=value});});original(self,value,method);};
   Attach(api.Method(api.Class("SiNiSistar2.UI","RedAlert"),"ShowGameOver",1,null),h,out original);});
  Install("GameOverLabel.ExecutionOne",()=>{V1 original=null!;V1 h=(self,arg,method)=>{Guard(()=>{MarkDefeat();Emit("gameover_label_callback",new(){["display_type"]=I(arg,"m_GameOverDisplayType"),["hp_control_type"]=I(arg,"m_HpControlType"),["has_retry_time"]=B(arg,"m_HasRetryTime"),["retry_time"]=F(arg,"m_RestartTime"),["label"]=api.String(P(arg,"m_Label"))});});original(self,arg,method);};
   Attach(api.Method(api.Class("SiNiSistar2.EventLabel.GameOver","GameOverLabel"),"ExecutionOne",1,null),h,out original);});
  // The overload is chosen by parameter count and type name; only changes to the player's abnormal
  // list are emitted.
  Install("AbnormalList.AddAbnormal(enum)",()=>{AbnormalAdd original=null!;AbnormalAdd h=(self,type,level,damage,method)=>{original(self,type,level,damage,method);Guard(()=>{if(self==playerAbnormal)Emit("abnormal_add_callback",new(){["type_raw"]=type,["requested_level"]=level});});};Attach(api.Method(api.Class("SiNiSistar2.Obj","AbnormalList"),"AddAbnormal",3,"AbnormalType"),h,out original);});
  foreach(string name in new[]{"DownAbnormal","RemoveAbnormal"})
  {
   // Each pass installs its own hook; captured picks the event name for that hook.
   string captured=name;
   Install("AbnormalList."+name+"(enum)",()=>{VI original=null!;VI h=(self,type,method)=>{original(self,type,method);Guard(()=>{if(self==playerAbnormal)Emit(captured=="DownAbnormal"?"abnormal_down_callback":"abnormal_remove_callback",new(){["type_raw"]=type});});};
   Attach(api.Method(api.Class("SiNiSistar2.Obj","AbnormalList"),name,1,"AbnormalType"),h,out original);});
  }
  // Clearing the last label before the new event starts stops a label from the previous event
  // being reported against it.
  Install("EventManager.PlayEvent",()=>{V2 original=null!;V2 h=(self,trigger,eventPlayer,method)=>{Guard(()=>{lastLabel="";lastLabelType="";Emit("flow_request_callback",new(){["name"]=api.ObjectLabel(eventPlayer),["type"]=api.ObjectName(eventPlayer),["trigger"]=api.ObjectLabel(trigger),["scene_id"]=Scene});});original(self,trigger,eventPlayer,method);};Attach(api.Method(api.Class("SiNiSistar2.Event","EventManager"),"PlayEvent",2,null),h,out original);});
  Install("EventManager.StopEvent",()=>{V0 original=null!;V0 h=(self,method)=>{Guard(()=>{Emit("flow_stop_callback",new(){["name"]=api.ObjectLabel(P(self,"<CurrentEventPlayer>k__BackingField")),["scene_id"]=Scene});});original(self,method);};Attach(api.Method(api.Class("SiNiSistar2.Event","EventManager"),"StopEvent",0,null),h,out original);});
  // Both label paths feed ObserveLabel before the original, which deduplicates and rate-limits
  // them.
  Install("EventReceiver.CallEvent",()=>{V1 original=null!;V1 h=(self,label,method)=>{Guard(()=>ObserveLabel(self,label));original(self,label,method);};Attach(api.Method(api.Class("","EventReceiver"),"CallEvent",1,"String"),h,out original);});
  Install("LabelEvent.LabelEvent_Execution",()=>{V1 original=null!;V1 h=(self,label,method)=>{Guard(()=>ObserveLabel(self,label));original(self,label,method);};Attach(api.Method(api.Class("SiNiSistar2.EventLabel","LabelEvent"),"LabelEvent_Execution",1,"String"),h,out original);});
  InstallCgObservation();
  // The writer is a background thread, so it does not keep the process alive; Unload stops it
  // through the stopping flag.
  writer=new(WriteLoop){IsBackground=true,Name="SiNiSistarDGLab IPC"};writer.Start();
  // Events emitted during installation are already queued, so the writer publishes them ahead of
  // this one.
  Emit("observer_loaded",new(){["hook_count"]=hooks.Count,["version"]="0.7.0",["combat_hooks"]=CombatHooks(),["flow_hooks"]=FlowHooks(),["game_build"]="1.3.1"});Log.LogInfo($"Observer loaded: {hooks.Count} hooks. Local IPC: {directory}. No DG-LAB output.");
 }
 /// <summary>
 /// The first word of an IL2CPP method-info block is the native code pointer, which is what gets
 /// detoured; a zero method throws, and Install turns that into a hook_failed event.
 /// </summary>
 void Attach<T>(nint method,T callback,out T original)where T:Delegate{if(method==0)throw new InvalidOperationException("Native method not found");
  hooks.Add(INativeDetour.CreateAndApply(Marshal.ReadIntPtr(method),callback,out original));callbacks.Add(callback);}
 /// <summary>
 /// A failing install is logged and emitted but does not stop later installs; only successes enter
 /// installedHooks.
 /// </summary>
 void Install(string name,Action action){try{action();installedHooks.Add(name);Emit("hook_installed",new(){["hook"]=name});}catch(Exception ex){Log.LogWarning($"{name}: {ex.Message}");Emit("hook_failed",new(){["hook"]=name,["error"]=ex.Message});}}
 /// <summary>
 /// Swallows exceptions from reads inside hooks so the game call continues; only the first five
 /// failures are logged.
 /// </summary>
 void Guard(Action action){try{action();}catch(Exception ex){if(++readFailures<=5)Log.LogWarning("Observer read: "+ex.Message);}}
 /// <summary>
 /// Maps the release-reason enum to names; values outside 0 to 10 give "Unknown".
 /// </summary>
 static string Reason(int x)=>x switch{0=>"BeforeRelease",1=>"IsDead",2=>"SuccessRelease",3=>"CancelToken",4=>"BeforeBind",5=>"OtherRelease",6=>"ForceRelease",7=>"FromBind",8=>"ReplaceBind",9=>"SimpleRelease",10=>"CommonDeadRelease",_=>"Unknown"};
 /// <summary>
 /// Adds the envelope fields to every event and overwrites any same-named keys in data; sequence
 /// comes from Interlocked so events from different threads get distinct numbers.
 /// </summary>
 void Emit(string kind,Dictionary<string,object?> data){if(events.Count>=10000)return;data["event_type"]=kind;data["sequence"]=Interlocked.Increment(ref serial);data["session"]=session;data["utc"]=DateTimeOffset.UtcNow.ToString("O");data["pid"]=Environment.ProcessId;data["player"]=player.ToInt64();events.Enqueue(data);}
 nint Field(nint obj,string name)=>obj==0?0:api.Field(Marshal.ReadIntPtr(obj),name);
 /// <summary>
 /// Offsets are cached per class address and field name, e.g. "140712345:m_Bind"; a field the class
 /// does not have throws MissingFieldException, and obj must be non-zero because its class word is
 /// read.
 /// </summary>
 int Offset(nint obj,string name){nint type=Marshal.ReadIntPtr(obj);string key=$"{type.ToInt64()}:{name}";if(!offsets.TryGetValue(key,out int value)){nint field=api.Field(type,name);if(field==0)throw new MissingFieldException(api.ClassName(type),name);value=api.FieldOffset(field);offsets[key]=value;}return value;}
 /// <summary>
 /// These readers return 0 or false for a zero object, which lets chains like P(P(a,"x"),"y") fall
 /// through without checks.
 /// </summary>
 nint P(nint obj,string name)=>obj==0?0:Marshal.ReadIntPtr(obj,Offset(obj,name));
 int I(nint obj,string name)=>obj==0?0:Marshal.ReadInt32(obj,Offset(obj,name));
 bool B(nint obj,string name)=>obj!=0&&Marshal.ReadByte(obj,Offset(obj,name))!=0;
 /// <summary>
 /// The field's raw 32 bits are reinterpreted as a float rather than converted.
 /// </summary>
 float F(nint obj,string name)=>obj==0?0:BitConverter.Int32BitsToSingle(Marshal.ReadInt32(obj,Offset(obj,name)));
 /// <summary>
 /// RP and RB read the latestValue field of a property holder.
 /// </summary>
 int RP(nint obj)=>obj==0?0:Marshal.ReadInt32(obj,Offset(obj,"latestValue"));bool RB(nint obj)=>obj!=0&&Marshal.ReadByte(obj,Offset(obj,"latestValue"))!=0;
 /// <summary>
 /// Returns current and max from a holder's two properties, or null for a zero object.
 /// </summary>
 Dictionary<string,object?>? Parameter(nint obj)=>obj==0?null:new(){["current"]=RP(P(obj,"<CurrentProperty>k__BackingField")),["max"]=RP(P(obj,"<MaxProperty>k__BackingField"))};
 static double Clock()=>(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;
 /// <summary>
 /// The scene of the last published snapshot, or -1 before the first one.
 /// </summary>
 int Scene=>latest is not null && latest.TryGetValue("scene_id",out object? s)?Convert.ToInt32(s):-1;
 /// <summary>
 /// True only when a player is set and the last snapshot was valid and under 0.6 s old; with 0.1 s
 /// sampling, about five missed samples make combat hooks stand down.
 /// </summary>
 bool CombatReady=>player!=0&&latest is not null&&latest.TryGetValue("valid",out var v)&&v is true&&Clock()-latestAt<.6;
 Dictionary<string,object?> CombatHooks()=>new(){["damage"]=installedHooks.Contains("DamageManager.UpdateDamageOne"),["death_exists"]=installedHooks.Contains("EnemyDead.DiedButExists"),
  ["death_remove"]=installedHooks.Contains("EnemyDead.DeathOfExistence"),["resume"]=installedHooks.Contains("EnemyDead.ResumeAlive")};
 Dictionary<string,object?> FlowHooks()=>new(){["request"]=installedHooks.Contains("EventManager.PlayEvent"),["stop"]=installedHooks.Contains("EventManager.StopEvent"),
  ["receiver_label"]=installedHooks.Contains("EventReceiver.CallEvent"),["execution_label"]=installedHooks.Contains("LabelEvent.LabelEvent_Execution")};
 void MarkDefeat(){defeatPlayer=P(eventManager,"<CurrentEventPlayer>k__BackingField");lastDefeatAt=Clock();}
 /// <summary>
 /// Emits a label only while an event is playing; a repeat of the same text from the same receiver
 /// type within 50 ms is dropped, and at most 40 labels pass in each one-second window.
 /// </summary>
 void ObserveLabel(nint receiver,nint text)
 {
  if(eventManager==0||!B(eventManager,"<IsEventPlaying>k__BackingField"))return;
  string value=api.String(text);if(value.Length==0)return;double now=Clock();
  string receiverType=api.ObjectName(receiver);
  if(value==lastLabel&&receiverType==lastLabelType&&now-lastLabelAt<.05)return;
  // The window restarts once a second has passed since it began; the 41st label inside a window is
  // dropped.
  if(now-labelBudgetAt>=1){labelBudgetAt=now;labelBudget=0;}if(++labelBudget>40)return;
  lastLabel=value;lastLabelType=receiverType;lastLabelAt=now;labelScene=Scene;
  labelPlayer=P(eventManager,"<CurrentEventPlayer>k__BackingField");
  Emit("flow_label_callback",new(){["label"]=value,["label_type"]=receiverType,["scene_id"]=Scene});
 }
 /// <summary>
 /// Tracks the playing event and returns the flow record; it reads and updates the run state, so it
 /// expects one call per sample.
 /// </summary>
 Dictionary<string,object?> ReadFlow(nint ev,nint ui,int scene,bool loading)
 {
  double now=Clock();nint player=P(ev,"<CurrentEventPlayer>k__BackingField");
  bool playing=B(ev,"<IsEventPlaying>k__BackingField"),paused=B(ev,"<EventPause>k__BackingField")||RB(P(ui,"<IsPauseProp>k__BackingField"));
  // A new run starts when playback begins or the event player or scene changes; the last label is
  // kept only if it was seen in this scene for this player within 0.25 s, i.e. just before the run
  // was detected.
  if(playing&&(!flowWasPlaying||flowPlayer!=player||flowScene!=scene)){flowRun++;flowElapsed=0;flowStarted=now;
   if(!(labelScene==scene&&labelPlayer==player&&now-lastLabelAt<=.25)){lastLabel="";lastLabelType="";}}
  else if(playing&&!paused&&flowWasPlaying)flowElapsed+=Math.Clamp(now-lastFlowSample,0,1);
  flowPlayer=player;flowScene=scene;flowWasPlaying=playing;lastFlowSample=now;
  string name=playing?api.ObjectLabel(player):"",type=api.ObjectName(player);nint boot=P(ev,"<CurrentBootEventTrigger>k__BackingField");
  string group=api.ObjectLabel(P(boot,"<ParentGroup>k__BackingField"));
  // The key is a JSON array of scene, group, name and type, and is empty when no event name is
  // available.
  string key=name.Length==0?"":JsonSerializer.Serialize(new object[]{scene,group,name,type});
  double? timeline=null;double? duration=null;nint director=P(ev,"m_EventPlayableDirector");
  // Timeline time and duration are read only while the director is playing; a failed read leaves
  // that value null.
  if(director!=0&&B(ev,"<IsPlayingPlayableDirector>k__BackingField"))
  {try{timeline=api.DoubleProperty(director,"get_time");}catch{}try{duration=api.DoubleProperty(director,"get_duration");}catch{}}
  // defeat_confirmed needs a defeat marked for this same event player no earlier than 0.25 s
  // before the run started.
  return new(){["valid"]=!loading&&playing&&player!=0&&name.Length>0,["key"]=key,["name"]=name,["type"]=type,["group"]=group,
   ["playing"]=playing,["paused"]=paused,["run"]=flowRun,["elapsed"]=flowElapsed,["timeline_time"]=timeline,
   ["timeline_duration"]=duration,["label"]=playing?lastLabel:"",
   ["label_type"]=playing?lastLabelType:"",
   ["event_value"]=api.String(P(ev,"<EventStringValue>k__BackingField")),
   ["next_name"]=api.ObjectLabel(P(ev,"<NextEventPlayer>k__BackingField")),
   ["restart_confirmed"]=B(ev,"<IsRestartConfirmed>k__BackingField"),["boss_battle"]=RB(P(ev,"<IsBossBattleProp>k__BackingField")),
   ["defeat_confirmed"]=playing&&defeatPlayer==player&&lastDefeatAt>=flowStarted-.25};
 }
 /// <summary>
 /// Reads the enemy's current HP, giving 0 when any link in the chain is missing.
 /// </summary>
 int EnemyHp(nint enemy)=>RP(P(P(enemy,"<HP>k__BackingField"),"<CurrentProperty>k__BackingField"));
 /// <summary>
 /// -1 means there is no dead component; the hooks treat 0 as alive and 1 or 2 as the states
 /// reached by death.
 /// </summary>
 int DeadState(nint dead)=>dead==0?-1:RP(P(dead,"<StateProp>k__BackingField"));
 /// <summary>
 /// Reuses the stored life only when both scene and HP object still match; when more than 4096
 /// enemies are tracked the whole table is cleared.
 /// </summary>
 EnemyLife LifeOf(nint enemy)
 {
  long key=enemy.ToInt64(),hp=P(enemy,"<HP>k__BackingField").ToInt64();int scene=Scene;
  if(!enemyLives.TryGetValue(key,out EnemyLife? life)||life.Scene!=scene||life.HpObject!=hp)
  {if(enemyLives.Count>4096)enemyLives.Clear();life=new(){Id=++lifeSerial,HpObject=hp,Scene=scene};enemyLives[key]=life;}
  return life;
 }
 /// <summary>
 /// Starts an observation only for a ready combat sample, target type 1, a set-up non-gallery enemy
 /// with HP above zero and dead state 0; any earlier fatal hit on this life is forgotten because a
 /// new hit is starting.
 /// </summary>
 DamageObservation? BeginEnemyDamage(nint stack)
 {
  if(!CombatReady||stack==0||I(stack,"m_DamageTargetType")!=1)return null;
  nint enemy=P(stack,"m_Receiver");if(!api.IsA(enemy,enemyClass)||B(enemy,"<IsGalleryObject>k__BackingField")||!B(enemy,"<IsSetupEnd>k__BackingField"))return null;
  int before=EnemyHp(enemy),state=DeadState(P(enemy,"m_EnemyDead"));
  if(before<=0||state!=0)return null;nint sender=P(stack,"m_Sender");nint collider=P(stack,"m_SenderCollider");
  nint owner=P(collider,"<OwnerObject>k__BackingField");EnemyLife life=LifeOf(enemy);life.Fatal=null;
  return new(){Enemy=enemy,Life=life,DamageId=++damageSerial,BeforeHp=before,BeforeState=state,Scene=Scene,
   FromPlayer=sender==player||owner==player,Sender=api.ObjectName(sender),EnemyName=api.ObjectName(enemy),Hold=api.Hold(enemy)};
 }
 /// <summary>
 /// Skips if the scene changed mid-call; when the HP object is gone, the HP seen by a death hook is
 /// used, else BeforeHp, which reports nothing.
 /// </summary>
 void EndEnemyDamage(DamageObservation seen)
 {
  if(seen.Scene!=Scene)return;int after=P(seen.Enemy,"<HP>k__BackingField")==0?seen.DeathHp??seen.BeforeHp:EnemyHp(seen.Enemy);
  // Only real decreases are reported: before 120, after 85 emits actual_damage 35, while unchanged
  // or raised HP emits nothing.
  if(after<0||after>=seen.BeforeHp)return;int state=DeadState(P(seen.Enemy,"m_EnemyDead"));
  Emit("enemy_damage_callback",new(){["damage_id"]=seen.DamageId,["enemy_object"]=seen.Enemy.ToInt64(),["enemy_life"]=seen.Life.Id,
   ["enemy_class"]=seen.EnemyName,["scene_id"]=seen.Scene,["sender_class"]=seen.Sender,["source_is_player"]=seen.FromPlayer,
   ["before_hp"]=seen.BeforeHp,["remain_hp"]=after,["actual_damage"]=seen.BeforeHp-after,["dead_state_before"]=seen.BeforeState,
   ["dead_state_after"]=state});
  // A hit that leaves HP at zero is kept as the life's fatal hit for later death attribution.
  if(after==0)seen.Life.Fatal=new(){DamageId=seen.DamageId,BeforeHp=seen.BeforeHp,FromPlayer=seen.FromPlayer,Sender=seen.Sender,Time=Clock()};
 }
 /// <summary>
 /// Captures the pre-death state and attributes the death, first to the innermost in-flight damage
 /// call on this thread for the same enemy and scene, then to a fatal hit on this life no older
 /// than 5 s while HP is still 0, else marks it unconfirmed.
 /// </summary>
 Dictionary<string,object?>? BeforeEnemyDeath(nint dead)
 {
  if(!CombatReady)return null;nint enemy=P(dead,"<EnemyObject>k__BackingField");if(!api.IsA(enemy,enemyClass)||B(enemy,"<IsGalleryObject>k__BackingField"))return null;
  EnemyLife life=LifeOf(enemy);
  var data=new Dictionary<string,object?>{["enemy_object"]=enemy.ToInt64(),["enemy_life"]=life.Id,["enemy_class"]=api.ObjectName(enemy),
   ["scene_id"]=Scene,["dead_state_before"]=DeadState(dead),["hp_current"]=EnemyHp(enemy),
   ["source_is_player"]=false};
  DamageObservation? active=activeDamage;while(active!=null&&(active.Enemy!=enemy||active.Scene!=Scene))active=active.Parent;
  if(active!=null)
  {active.DeathHp=EnemyHp(enemy);data["damage_id"]=active.DamageId;data["source_is_player"]=active.FromPlayer;
   data["sender_class"]=active.Sender;data["fatal_before_hp"]=active.BeforeHp;data["fatal_after_hp"]=active.DeathHp;
   data["attribution"]="active_damage";}
  else if(life.Fatal is {} fatal&&Clock()-fatal.Time<=5&&EnemyHp(enemy)==0)
  {data["damage_id"]=fatal.DamageId;data["source_is_player"]=fatal.FromPlayer;data["sender_class"]=fatal.Sender;
   data["fatal_before_hp"]=fatal.BeforeHp;data["fatal_after_hp"]=0;data["attribution"]="same_life_fatal_damage";}
  else data["attribution"]="unconfirmed";
  return data;
 }
 /// <summary>
 /// Emits a death only for a transition from state 0 to 1 or 2, so repeat calls on an already dead
 /// enemy are ignored.
 /// </summary>
 void AfterEnemyDeath(nint dead,Dictionary<string,object?>? data,bool notDefeat)
 {
  if(data==null)return;int before=Convert.ToInt32(data["dead_state_before"]),after=DeadState(dead);
  if(before!=0 || after is not (1 or 2))return;
  data["dead_state_after"]=after;data["not_defeat"]=notDefeat||B(dead,"<IsNotDefeat>k__BackingField");
  Emit("enemy_death_callback",data);
 }
 /// <summary>
 /// When the gallery is inactive only availability and the inactive flag are returned; otherwise
 /// guide, take and enemy details follow.
 /// </summary>
 Dictionary<string,object?> ReadGallery(nint root)
 {
  nint g=P(root,"m_Gallery");bool active=api.BoolProperty(g,"get_IsActive")==true;
  var data=new Dictionary<string,object?>{["available"]=g!=0,["active"]=active,["source"]="GalleryManager/ButtonGuideUI"};
  if(!active)return data;
  nint ga=P(g,"<GalleryUI>k__BackingField"),bg=P(ga,"m_ButtonGuideUI");
  nint tp=ResolveGalleryTake(g,out string takeSource);nint take=P(tp,"<PlayingTakeData>k__BackingField");
  nint ed=P(bg,"<EnemyData>k__BackingField"),takeArray=P(ed,"m_AnimationTakeArray");
  // The take count comes from the array header and is clamped to 0..256.
  long takeCount=takeArray==0?0:Math.Clamp(Marshal.ReadInt64(takeArray,24),0,256);
  data["guide_available"]=bg!=0;data["guide_open"]=api.BoolProperty(bg,"get_IsOpen");
  data["ui_open"]=api.BoolProperty(ga,"get_IsOpen");
  data["changing"]=B(g,"<IsChangingGalleryTake>k__BackingField")||B(bg,"<IsLoadScene>k__BackingField")||B(bg,"<IsUnLoadScene>k__BackingField");
  data["ui_paused"]=B(P(bg,"m_IsUIPauseProp"),"value");data["slow"]=B(P(bg,"m_IsUISlowProp"),"value");
  data["dev_mode"]=B(P(bg,"m_IsDevelopModeProp"),"value");data["ui_hidden"]=B(P(bg,"m_IsUIOffProp"),"value");
  data["selected_index_raw"]=I(bg,"<CurrentActiveIndex>k__BackingField");data["take_count"]=takeCount;
  data["enemy_id"]=api.IntProperty(ed,"get_GalleryEnemyID");data["enemy_name_id"]=I(ed,"m_LocalizeID_Name");
  data["target_scene_id"]=I(bg,"<CurrentSceneID>k__BackingField");
  data["take_selected"]=tp!=0&&take!=0;data["take_player"]=tp.ToInt64();data["take_data"]=take.ToInt64();
  data["take_player_type"]=api.ObjectName(tp);data["take_source"]=takeSource;
  data["take_name"]=api.String(P(take,"m_TakeName"));data["play_type_raw"]=I(take,"m_PlayType");
  data["animator_loop"]=B(take,"m_IsAnimatorLoop");data["combat_event"]=B(take,"m_IsCombatEvent");
  data["like_game_scene"]=B(take,"m_LikeGameSceneMode");data["accept_hp0"]=B(g,"<AcceptHP0>k__BackingField");
  PopulateGalleryPlayback(data,g,tp,take);
  return data;
 }
 /// <summary>
 /// Sampling is throttled to one pass per 0.1 s; the new dictionary is assigned to latest only when
 /// fully built, so readers never see it half filled.
 /// </summary>
 void Snapshot()
 {
  double wall=(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;if(wall-lastSample<.1)return;lastSample=wall;
  // The manager list is fetched from its static instance field; no instance means no sample.
  nint cls=api.Field(managerClass,"<Instance>k__BackingField");api.StaticGet!(cls,out nint manager);if(manager==0)return;
  nint status=P(manager,"m_PlayerStatusManager"),objs=P(manager,"m_ObjectManager"),ui=P(manager,"m_UIList"),seq=P(manager,"m_Sequence"),ev=P(manager,"m_EventManager");
  eventManager=ev;
  nint rp=P(objs,"m_LeliaRp"),candidate=P(rp,"value"),abnormal=P(status,"<AbnormalList>k__BackingField");
  // The new object is held before the old handle is released, so there is no gap without a hold.
  if(candidate!=player){uint h=api.Hold(candidate);api.Release(playerHandle);playerHandle=h;player=candidate;}
  if(abnormal!=playerAbnormal){uint h=api.Hold(abnormal);api.Release(abnormalHandle);abnormalHandle=h;playerAbnormal=abnormal;}
  nint hp=P(status,"<HP>k__BackingField"),dress=P(status,"<DressCondition>k__BackingField"),ch=P(seq,"<ChangeSceneProc>k__BackingField");
  nint bind=P(player,"m_Bind"),gacha=P(player,"m_GachaBind"),system=P(gacha,"<GachaSystem>k__BackingField"),prm=P(system,"m_Parameter");
  int scene=I(seq,"<ActvieSceneID>k__BackingField");bool loading=B(ch,"<IsActive>k__BackingField");
  // A sample is valid only when the player is set up, no scene change is running, and the player's
  // HP object is the same one the status manager holds.
  bool valid=player!=0&&!loading&&B(player,"<IsSetupEnd>k__BackingField")&&P(player,"<HP>k__BackingField")==hp;
  var abnormals=new List<Dictionary<string,object?>>();nint added=P(playerAbnormal,"<AddedArray>k__BackingField");
  // At most 64 added abnormals are read; per-row extras sit in their own Guard so a failure keeps
  // the base row.
  if(added!=0)for(int n=Math.Min(64,(int)Marshal.ReadInt64(added,24)),i=0;i<n;i++)
  {nint item=Marshal.ReadIntPtr(added,32+i*8);if(item==0)continue;
   var row=new Dictionary<string,object?>{["type_raw"]=I(item,"m_AbnormalType"),["level"]=RP(P(item,"<LevelRp>k__BackingField"))};
   Guard(()=>{row["name_id"]=api.IntProperty(item,"get_AbnormalNameID");row["max_level"]=api.IntProperty(item,"get_MaxLevel");
    // Non-finite timers are written as null, since JSON has no representation for them.
    float timer=F(item,"<DeleteTimer>k__BackingField"),length=F(item,"m_DeleteTime");row["delete_timer"]=float.IsFinite(timer)?timer:null;row["delete_time"]=float.IsFinite(length)?length:null;row["remove_on_scene_change"]=B(item,"m_RemoveWhenChangeScene");});
   abnormals.Add(row);}
  var data=new Dictionary<string,object?>{["schema"]=1,["source"]="bepinex",["fingerprint"]=gameFingerprint,["build_profile"]=buildProfile,["session"]=session,["pid"]=Environment.ProcessId,
   ["sample_id"]=++sample,["utc"]=DateTimeOffset.UtcNow.ToString("O"),["valid"]=valid,["player"]=player.ToInt64(),["scene_id"]=scene,["loading"]=loading,
   ["observer_version"]="0.7.0",["combat_hooks"]=CombatHooks(),["flow_hooks"]=FlowHooks(),["hp"]=Parameter(hp),
   ["mp"]=Parameter(P(status,"<MP>k__BackingField")),["durability"]=Parameter(P(status,"<Durability>k__BackingField")),
   ["paused"]=RB(P(ui,"<IsPauseProp>k__BackingField")),["event_playing"]=B(ev,"<IsEventPlaying>k__BackingField"),
   ["event_paused"]=B(ev,"<EventPause>k__BackingField"),
   ["broken"]=RB(P(dress,"<IsBrokenRp>k__BackingField")),
   ["bound"]=false,
   ["binder"]=api.ObjectName(P(bind,"<BinderEnemy>k__BackingField")),["abnormals"]=abnormals,["hook_count"]=hooks.Count};
  nint endBind=P(bind,"m_IsBoundRP");data["bound"]=endBind!=0&&B(endBind,"value");
  nint anim=P(player,"<LeliaAnimation>k__BackingField");
  data["anim_raw"]=I(anim,"<CurrentAnimState>k__BackingField");
  nint active=P(system,"m_IsActive");
  // Difficulty value 2 with the hard overwrite flag uses the hard success value, any other case
  // the normal one.
  float threshold=RP(P(status,"<GameDifficultyRP>k__BackingField"))==2&&B(prm,"m_HardOverwrite")?F(prm,"m_SuccessValueHard"):F(prm,"m_SuccessValue");
  data["gacha"]=system==0?null:new Dictionary<string,object?>{["active"]=active!=0&&B(active,"value"),["value"]=F(system,"<CurrentValue>k__BackingField"),["threshold"]=threshold};
  nint tm=P(manager,"m_TimeManager"),rates=P(tm,"<TimeRateArray>k__BackingField");
  // Offset 40 is element 1 of the rate array (32 + 1×8), so the scale is read only when the array
  // holds more than one entry.
  if(rates!=0&&Marshal.ReadInt64(rates,24)>1){nint rate=Marshal.ReadIntPtr(rates,40),scale=P(rate,"<ScaleProp>k__BackingField");data["time_scale"]=F(scale,"latestValue");}
  Guard(()=>data["flow"]=ReadFlow(ev,ui,scene,loading));
  try{data["gallery"]=ReadGallery(manager);}catch(Exception ex){data["gallery"]=new Dictionary<string,object?>{["available"]=false,["error"]=ex.Message};}
  try{data["cg_playback"]=ReadCgObservation(manager,ev,scene,data);}
  catch(Exception ex){data["cg_playback"]=new Dictionary<string,object?>{["available"]=false,["error"]=ex.Message};}
  latestAt=wall;latest=data;
 }
 /// <summary>
 /// Rewrites latest.json only when a new sample id appears, through a temp file moved over the
 /// target so it is replaced whole, then appends every queued event as one JSON line to
 /// events.jsonl.
 /// </summary>
 void WriteLoop()
 {
  string latestPath=Path.Combine(directory,"latest.json");string eventsPath=Path.Combine(directory,"events.jsonl");long writtenSample=0;
  while(!stopping)
  {
   try
   {
    var data=latest;if(data!=null&&Convert.ToInt64(data["sample_id"])!=writtenSample)
    {string temp=latestPath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(data,json));File.Move(temp,latestPath,true);writtenSample=Convert.ToInt64(data["sample_id"]);}
    using var writer=new StreamWriter(eventsPath,true);
    while(events.TryDequeue(out var item))writer.WriteLine(JsonSerializer.Serialize(item,json));
   }
   catch(Exception ex){if(++readFailures<=5)Log.LogWarning("IPC: "+ex.Message);}
   // Pauses 50 ms between passes; errors are logged at most five times together with Guard's.
   Thread.Sleep(50);
  }
 }
 /// <summary>
 /// Stops the writer, waiting up to one second, removes detours in reverse order of installation,
 /// then releases all holds.
 /// </summary>
 public override bool Unload(){stopping=true;writer?.Join(1000);for(int i=hooks.Count-1;i>=0;i--)hooks[i].Dispose();ReleaseCgObservation();api.Release(playerHandle);api.Release(abnormalHandle);return true;}
 /// <summary>
 /// Reads a managed List through its _size and _items fields; sizes outside 0..4096, or a capacity
 /// below the size or above 16384, yield nothing, and at most maximum items are returned.
 /// </summary>
 IEnumerable<nint> CgList(nint list,int maximum=256)
 {
  if(list==0)yield break;int size=I(list,"_size");nint array=P(list,"_items");
  if(size<0||size>4096||array==0)yield break;long capacity=Marshal.ReadInt64(array,24);
  if(capacity<size||capacity>16384)yield break;for(int i=0;i<Math.Min(size,maximum);i++)
  {nint item=Marshal.ReadIntPtr(array,32+i*8);if(item!=0)yield return item;}
 }
 /// <summary>
 /// Clears the actor cache and releases the receiver hold; a zeroed key and read time force the
 /// next read to rebuild.
 /// </summary>
 void ReleaseSharedCgObservation()
 {sharedCgActors.Clear();api.Release(sharedCgReceiverHandle);sharedCgReceiverHandle=0;sharedCgKey=default;sharedCgReadAt=0;sharedCgTruncated=false;}
 /// <summary>
 /// Reads animators targeted by the active event receiver's trigger labels, only for a playing
 /// HierarchyEventPlayer; the actor list is rebuilt when the key changes or after 2 s, and read on
 /// every call.
 /// </summary>
 List<Dictionary<string,object?>> ReadSharedCgAnimators(nint current,int scene,bool playing,Dictionary<string,object?> observation)
 {
  var animators=new List<Dictionary<string,object?>>();observation["shared_animation_schema"]=1;
  if(!playing||current==0||api.ObjectName(current)!="HierarchyEventPlayer")
  {ReleaseSharedCgObservation();return animators;}
  nint receiver=P(current,"m_Receiver");if(receiver==0){ReleaseSharedCgObservation();observation["shared_animation_status"]="awaiting-event-receiver";return animators;}
  nint labels=P(receiver,"<LabelEvents>k__BackingField");if(labels==0){ReleaseSharedCgObservation();observation["shared_animation_status"]="awaiting-receiver-labels";return animators;}
  var key=(scene,current.ToInt64(),receiver.ToInt64(),P(labels,"_items").ToInt64(),I(labels,"_size"));
  if(key!=sharedCgKey||Clock()-sharedCgReadAt>2)
  {
   // More than 256 labels marks the result truncated because CgList returns at most 256 of them.
   ReleaseSharedCgObservation();sharedCgKey=key;sharedCgReceiverHandle=api.Hold(receiver);sharedCgReadAt=Clock();sharedCgTruncated=key.Item5>256;
   var byAnimator=new Dictionary<(long Animator,int Layer),SharedCgActor>();
   foreach(nint label in CgList(labels))
   {
    if(api.ObjectName(label) is not ("AnimatorTriggerLabel" or "AnimatorTriggerAsyncLabel"))continue;
    foreach(nint activation in CgArray(P(label,"m_Parameters"),128))
    {
     nint animator=P(activation,"m_Animator");string state=api.String(P(activation,"m_PlayName"));
     if(animator==0 || state.Length==0)continue;int layer=I(activation,"m_LayerIndex");
     // Only layers -1 to 3 are kept; -1 is later passed as a null layer.
     if(layer<-1 || layer>3)continue;var hostKey=(animator.ToInt64(),layer);
     if(!byAnimator.TryGetValue(hostKey,out SharedCgActor? actor))
     {
      // Past 16 distinct animator-layer pairs, further pairs are dropped and the result is flagged
      // as truncated.
      if(byAnimator.Count>=MaximumSharedCgActors){sharedCgTruncated=true;continue;}
      actor=new(){Animator=animator,Layer=layer};byAnimator.Add(hostKey,actor);
     }
     actor.States.Add(state);
     // Up to 16 label paths are kept per actor, while every state name is kept.
     if(actor.Labels.Count<16)actor.Labels.Add(Convert.ToString(api.ComponentIdentity(label)["path"])??"");
    }
   }
   sharedCgActors.AddRange(byAnimator.Values);
  }
  var errors=new List<string>();
  foreach(var actor in sharedCgActors)
  {
   try
   {
    var reading=api.ReadCgAnimator(actor.Animator,actor.States.ToArray(),
     actor.Layer>=0?actor.Layer:null);
    reading["source"]="active_event_receiver";reading["owner_event_object"]=current.ToInt64();
    reading["receiver_object"]=receiver.ToInt64();reading["action_labels"]=actor.Labels.ToArray();
    animators.Add(reading);
   }
   catch(Exception ex){if(errors.Count<4)errors.Add(ex.Message);}
  }
  observation["shared_animation_status"]="read-active-event-receiver";
  observation["shared_animation_errors"]=errors;observation["shared_animation_truncated"]=sharedCgTruncated;
  return animators;
 }
}
