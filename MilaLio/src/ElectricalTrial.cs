/*
 * Runs an electrical charge status for each player in a Photon multiplayer session, loaded as a
 * BepInEx plugin. Each frame Update advertises a hash of the settings as a player property, checks
 * that every active player shares it, ticks the local ElectricalModel (decay, stiffness lock,
 * jolt) and publishes charge, view and stiffness state that other clients read through CanReceive
 * and ChargeFor. A cloned stamina-bar entry shows the charge. Shared-world messages bring area
 * charge doses and static-burst events. The authority client keeps a room-property ledger that
 * pairs touching charged players, waits for both owners' consumption receipts, commits, then
 * broadcasts the launch. An exception in Awake, Update or EnsureBar removes the hooks and marks
 * the plugin failed.
 */
using System;using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using MilaLioSolo;
namespace MilaLio{
/// <summary>
/// Requires the plugin with that id at version 0.5.0 or later. The execution order of -10000 makes
/// this component's Update and LateUpdate run ahead of default-order scripts in each frame.
/// </summary>
[BepInDependency("local.peak.milalio.solo","0.5.0")][DefaultExecutionOrder(-10000)][BepInPlugin(Id,"Mivanix Electrical Status",Version)]
public sealed class ElectricalTrial:BaseUnityPlugin{
    /// <summary>
    /// Instance is set in Awake and cleared in OnDestroy only if it still points here. Every static
    /// helper below reads state through it and returns a neutral value when it is missing.
    /// </summary>
    public const string Id="local.peak.milalio.electrical",Version="1.0.0";static string Folder;public static ElectricalTrial Instance;
    /// <summary>
    /// Loaded from MilaLioElectrical.settings.json beside the plugin. Awake rejects any value
    /// outside its range: decay 0 to 1, cap 0.01 to 1, interval multiplier and duration 0.1 to 10,
    /// horizontal jolt 0 to 3, upward jolt 0 to 10. The serialized settings are also hashed into
    /// the protocol string, so clients with different values never count as compatible.
    /// </summary>
    [Serializable]public sealed class Settings{
        public float decayPerSecond=.001f;
        public float chargeCap=1f,stiffnessIntervalMultiplier=2f,stiffnessDuration=1f;
        public float joltVelocityChange=2.5f,joltUpwardVelocityChange=5f;
    }
    public readonly ElectricalModel Model=new ElectricalModel();
    /// <summary>
    /// Cast into STATUSTYPE to tag the cloned bar entry. OnDestroy uses the same value to find and
    /// destroy those clones.
    /// </summary>
    public const int BarStatusId=62001;
    /// <summary>
    /// The ledger key is a room property written only by the authority. The owner key and the three
    /// PF_ keys are player properties: protocol, charge and the view id whose charge is advertised.
    /// </summary>
    const string BurstLedgerKey="TF_StaticBursts2",BurstOwnerKey="TF_StaticOwner3",
        PropertyProtocol="PF_ETrial",PropertyCharge="PF_ECharge",PropertyView="PF_EView";
    /// <summary>
    /// Bars that already carry a cloned entry, so the once-a-second EnsureBars pass does not clone
    /// twice.
    /// </summary>
    readonly HashSet<StaminaBar> bars=new HashSet<StaminaBar>();
    Settings settings;Harmony harmony;
    Sprite immunityShield,bolt;
    string protocol,message="Initializing",lastFailure;
    /// <summary>
    /// active is the local character the model belongs to; a different local character resets
    /// everything. nextBarRefresh is static because RefreshBar is static and is called from static
    /// entry points.
    /// </summary>
    Character active;float nextInit,nextPublish,nextReport;static float nextBarRefresh;
    /// <summary>
    /// sparkSerial is bumped on each new lock and sparkUntil is the Photon time the lock should
    /// still look active. Both travel in the TF_EStiff property for remote visuals.
    /// </summary>
    bool ready,failed,compatible;int sourceArrayCount;int sparkSerial;double sparkUntil;
    /// <summary>
    /// observingLock is true from a lock's start until FinishLock. The start times allow the
    /// elapsed lock length to be measured in both game and real time.
    /// </summary>
    bool observingLock;float lockStartedGame,lockStartedWall,lastLockGameSeconds,lastLockWallSeconds;
    int lockGateCount,lockInputCount;
    /// <summary>
    /// Photon event code that carries owner acknowledgements to the master client.
    /// </summary>
    const byte BurstAckEvent=181;
    int ackSent,ackReceived,ackRejected,ackPropertyReads;string lastAckRejection;
    /// <summary>
    /// burstLedger is authoritative only while this client is the authority. wasBurstMaster detects
    /// the frame it becomes authority, burstGrace delays ledger changes after that, and nextBurst
    /// throttles the burst pass.
    /// </summary>
    StaticBurstLedger burstLedger;bool wasBurstMaster;double burstGrace;float nextBurst;
    int burstContacts,burstCommits,burstClaims,burstLaunches,burstCancellations,burstPreviews;
    float lastBurstConsumed,lastBurstInjury,lastBurstForce;string lastBurstToken;
    /// <summary>
    /// Diagnostic snapshot that Report serializes to trial-state.json; it has no effect on game
    /// state.
    /// </summary>
    [Serializable]sealed class State{
        public string utc,version,message,error;
        public bool ready,failed,roomCompatible,inRun,stiff;public float charge,lockRemaining,configuredLockSeconds,configuredDecayPerSecond,configuredIntervalMultiplier;public float joltVelocityChange,joltUpwardVelocityChange;public float lastLockGameSeconds,lastLockWallSeconds;public int events,nativeStatusCount,movementGateCalls,maskedMoveSamples,diagnosticBarFilters;
        public int areaDosesReceived,areaDosesApplied,areaDoseDuplicates,areaDosesPending;
        public int stiffSparkEffects,stiffSparkStarts;
        public int staticAckSent,staticAckReceived,staticAckRejected,staticAckPropertyReads;
        public string lastAckRejection;public bool charged;
        public int chargedAuras,staticBurstVisuals,staticBurstVisualStarts;
        public int staticBurstContacts,staticBurstCommits,staticBurstPending,staticBurstClaims,staticBurstLaunches,staticBurstCancellations,staticBurstPreviews;
        public float lastBurstConsumed,lastBurstInjury,lastBurstForce;public string lastBurstToken;
    }
    readonly StiffnessVisuals stiffnessVisuals=new StiffnessVisuals();
    readonly StaticElectricVisuals staticVisuals=new StaticElectricVisuals();
    // Owner-local ACK retries and authority receipts.
    readonly Dictionary<string,double> nextAck=new Dictionary<string,double>();
    /// <summary>
    /// Acknowledgements the authority accepted in ReceiveAck and later looks up in ReceiptFor.
    /// </summary>
    readonly StaticBurstAcknowledgements burstAcks=new StaticBurstAcknowledgements();
    readonly AreaChargeQueue areaDoses=new AreaChargeQueue();
    /// <summary>
    /// This client's own consumption and launch receipts, published through OwnerBurstState.
    /// </summary>
    readonly StaticBurstReceipts staticReceipts=new StaticBurstReceipts();
    /// <summary>
    /// Remembers up to 256 tokens so each committed burst plays its visual only once per client,
    /// even though it arrives both by event and from the room ledger.
    /// </summary>
    readonly MilaLioSolo.ReceiptWindow burstVisualReceipts=new MilaLioSolo.ReceiptWindow(256);
    readonly StaticBodyContacts bodyContacts=new StaticBodyContacts();

    /// <summary>
    /// Runs after every Update so visuals reflect this frame's model and properties. Characters
    /// that fail CanReceive are shown with zero charge.
    /// </summary>
    void LateUpdate(){
        if(ready&&!failed){
            stiffnessVisuals.Tick(StiffVisible);
            staticVisuals.Tick(c=>CanReceive(c)?ChargeFor(c):0,InRun()&&compatible);
        }
    }
    /// <summary>
    /// Stiffness is shown only for live, active-owner characters while in a compatible run. The
    /// local character reads Model.Locked directly; a remote one needs a matching protocol and a
    /// TF_EStiff value that StiffnessSignal judges active for its view at the current Photon time.
    /// </summary>
    bool StiffVisible(Character c){
        if(!(InRun()&&compatible&&c&&c.data&&!c.data.dead&&c.refs!=null&&c.refs.ragdoll&&c.photonView&&c.photonView.Owner!=null)||c.photonView.Owner.IsInactive)return false;
        if(c==active)return Model.Locked;var p=c.photonView.Owner;
        return p.CustomProperties[PropertyProtocol] as string==protocol
            &&StiffnessSignal.Active(p.CustomProperties["TF_EStiff"],protocol,c.photonView.ViewID,PhotonNetwork.Time);
    }
    /// <summary>
    /// The order of steps matters: settings are validated before the protocol hash is built, and
    /// ready is set only after every check, the patches and both event hooks succeed. Any exception
    /// undoes the hooks and marks the plugin failed.
    /// </summary>
    void Awake(){Instance=this;Folder=Path.Combine(Application.persistentDataPath,"MilaLioElectricalTrial");Directory.CreateDirectory(Folder);
        try{
            settings=JsonUtility.FromJson<Settings>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Info.Location),"MilaLioElectrical.settings.json")));
            MilaLioSolo.NativeCompatibility.CheckPatches(typeof(ElectricalTrial).Assembly);
            if(settings==null||!Finite(settings.decayPerSecond,0,1)||!Finite(settings.chargeCap,.01f,1)||!Finite(settings.stiffnessIntervalMultiplier,.1f,10)
                ||!Finite(settings.stiffnessDuration,.1f,10)||!Finite(settings.joltVelocityChange,0,3)||!Finite(settings.joltUpwardVelocityChange,0,10))throw new InvalidOperationException("Invalid electrical trial rates/cap.");
            // Requires the native status enum to have exactly 15 names, otherwise startup stops.
            sourceArrayCount=Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length;
            if(sourceArrayCount!=15)throw new InvalidOperationException("Native status enum changed; re-audit before using this build.");
            // The protocol is "0.4.2:" followed by the first 12 hex characters of the SHA-256 of
            // the settings JSON. Changing any one setting changes the protocol, so RoomCompatible
            // turns false until every player uses the same settings.
            protocol="0.4.2:"+Sha(Encoding.UTF8.GetBytes(JsonUtility.ToJson(settings))).Substring(0,12);
            // Checks at startup that the parameterless void method exists, because CancelActions
            // calls it through reflection during every lock.
            MilaLioSolo.NativeCompatibility.Require(typeof(CharacterItems),"CancelClimbingSpike",typeof(void),System.Array.Empty<Type>());
            NativeStaticBurst.Check();
            bolt=CreateBolt();
            harmony=new Harmony(Id);harmony.PatchAll(typeof(ElectricalTrial).Assembly);
            MilaLioSolo.SharedWorld.Message+=ReceiveShared;
            PhotonNetwork.NetworkingClient.EventReceived+=ReceiveBurstAck;
            ready=true;Log("started",string.Concat("version=1.0.0 decay=",settings.decayPerSecond.ToString("F4",CultureInfo.InvariantCulture)," intervalMultiplier=",settings.stiffnessIntervalMultiplier.ToString()," lockSeconds=",settings.stiffnessDuration.ToString()," joltHorizontalDeltaV=",settings.joltVelocityChange.ToString()," joltUpwardDeltaV=",settings.joltUpwardVelocityChange.ToString()," protocol=",protocol,"; native status arrays unchanged."));
        }catch(Exception error){RemoveHooks();MilaLioSolo.SharedWorld.MarkStartupFailure("Mivanix electrical effects");Fail(error);}}
    /// <summary>
    /// Both bounds are inclusive, and NaN or infinity fails. For example, Finite(1, 0, 1) is true
    /// and Finite(1.2f, 0, 1) is false.
    /// </summary>
    static bool Finite(float n,float min,float max){return !float.IsNaN(n)&&!float.IsInfinity(n)&&n>=min&&n<=max;}
    /// <summary>
    /// Returns 64 uppercase hex characters, since the hyphens BitConverter puts between bytes are
    /// removed.
    /// </summary>
    static string Sha(byte[] data){using(var h=SHA256.Create()){return BitConverter.ToString(h.ComputeHash(data)).Replace("-","");}}
    /// <summary>
    /// Searches the component and its parents for a Character. A null or destroyed component gives
    /// null.
    /// </summary>
    public static Character Owner(Component value){return value?value.GetComponentInParent<Character>():null;}
    /// <summary>
    /// True only for the local character, while the plugin is running and the model is locked.
    /// </summary>
    public static bool IsLocked(Character c){return Instance&&Instance.ready&&!Instance.failed&&c&&c==Character.localCharacter&&Instance.Model.Locked;}
    static bool InRun()=>SceneManager.GetSceneByName("WilIsland").isLoaded;
    /// <summary>
    /// The local character must be the one Update bound as active. A remote player must advertise
    /// the same protocol and a view id equal to the character's own, so a player still advertising
    /// the default view 0 is never receivable.
    /// </summary>
    public static bool CanReceive(Character c){var instance=Instance;if(!(instance&&instance.ready&&!instance.failed&&instance.compatible&&c
        &&c.photonView&&c.photonView.Owner!=null&&!c.photonView.Owner.IsInactive&&c.data!=null)||c.data.dead)return false;
        if(c==Character.localCharacter)return c==instance.active;var p=c.photonView.Owner;
        return p.CustomProperties[PropertyProtocol] as string==instance.protocol
            &&p.CustomProperties[PropertyView] is int view&&view==c.photonView.ViewID;}
    /// <summary>
    /// Returns 0 outside a run or when the plugin is not running. The local value needs room
    /// compatibility and the bound character. A remote value comes from the player's charge
    /// property and must be a float in 0 to 1, or it reads as 0.
    /// </summary>
    public static float ChargeFor(Character c){var instance=Instance;if(!(instance&&instance.ready&&!instance.failed&&c&&InRun()))return 0;
        if(c==Character.localCharacter)return instance.compatible&&c==instance.active?instance.Model.Charge:0;
        var view=c.photonView;var p=view?view.Owner:null;
        if(p==null||p.CustomProperties[PropertyProtocol] as string!=instance.protocol
            ||!(p.CustomProperties[PropertyView] is int viewId)||viewId!=view.ViewID)return 0;
        return p.CustomProperties[PropertyCharge] is float charge&&Finite(charge,0,1)?charge:0;}
    void Update(){
        if(!ready||failed)return;
        try{
            // Advertise runs before the compatibility check so this client's own protocol property
            // is in place for it.
            Advertise();compatible=RoomCompatible();
            // Bars are looked for at most once per second of unscaled time.
            if(Time.unscaledTime>=nextInit){nextInit=Time.unscaledTime+1;EnsureBars();}
            var current=Character.localCharacter;
            // A new or missing local character ends any lock, drops immunity, resets the model and
            // sets nextPublish to 0, so the next Publish is not throttled.
            if(current!=active){stiffnessImmuneUntil=0;FinishLock("character-changed");active=current;Model.Reset();nextPublish=0;}
            // Outside a run, without a character, or in an incompatible room, the model is reset
            // and published only when there is charge or a lock to clear, so idle frames do not
            // send properties.
            if(!current||!InRun()||!compatible){if(!InRun())stiffnessImmuneUntil=0;if(Model.Charge>0||Model.Locked){FinishLock(!InRun()?"run-ended":"room-incompatible");Model.Reset();Publish(true);RefreshBar();}
                message=!InRun()?"Ready for a new solo run":!compatible?"Waiting for matching trial on every player":"Waiting for character";Report();return;}
            if(current.data==null||current.refs==null)return;
            // Doses and bursts are handled before the death check, but TickShared passes the dead
            // flag on so no dose is applied to a dead character.
            TickShared(current);
            if(current.data.dead){stiffnessImmuneUntil=0;FinishLock("death");Model.Reset();Publish(false);RefreshBar();Report();return;}
            float before=Model.Charge;
            // The lock may only trigger while the character is fully conscious and the Photon time
            // is past any immunity. The return value is treated as the start of a new lock.
            bool transitioned=Model.Tick(Time.deltaTime,false,0,settings.decayPerSecond,settings.chargeCap,current.data.fullyConscious&&PhotonNetwork.Time>=stiffnessImmuneUntil,settings.stiffnessIntervalMultiplier,settings.stiffnessDuration);
            // Ends the previous observation when a new lock starts or when the lock has ended,
            // recording whether it timed out or consciousness was lost.
            if(observingLock&&(transitioned||!Model.Locked))FinishLock(current.data.fullyConscious?"timer":"not-conscious");
            // The jolt direction is taken before CancelActions stops climbing, because the
            // direction depends on the climbing state and the wall normal.
            if(transitioned){sparkSerial++;Vector3 joltDirection=JoltDirection(current);CancelActions(current);
                observingLock=true;lockStartedGame=Time.time;lockStartedWall=Time.realtimeSinceStartup;lockGateCount=0;lockInputCount=0;Publish(true);
                if(settings.joltVelocityChange>0||settings.joltUpwardVelocityChange>0)ApplyJolt(current,joltDirection);
                Log("stiffness","version=1.0.0 charge="+Model.Charge.ToString("F4",CultureInfo.InvariantCulture)+" duration="+settings.stiffnessDuration.ToString("F2",CultureInfo.InvariantCulture)+" joltHorizontalDeltaV="+settings.joltVelocityChange.ToString("F2",CultureInfo.InvariantCulture)+" joltUpwardDeltaV="+settings.joltUpwardVelocityChange.ToString("F2",CultureInfo.InvariantCulture));}
            // Input is masked again every frame while locked, because the game refills
            // CharacterInput each frame.
            if(Model.Locked){Mask(current.input);current.data.isSprinting=false;}
            // Stamina is clamped only when the charge moved by more than 0.000001, which avoids
            // extra bar work on idle frames.
            if(Mathf.Abs(Model.Charge-before)>.000001f)current.ClampStamina();
            RefreshBar();Publish(false);message=Model.Locked?"STIFF - "+Model.LockRemaining.ToString("F2")+"s remaining":"Electrical charge decays normally";Report();
        }catch(Exception e){RemoveHooks();MilaLioSolo.SharedWorld.MarkStartupFailure("Mivanix electrical effects");Fail(e);}}
    /// <summary>
    /// Writes the protocol only when it is missing or different. That write also resets the
    /// advertised charge and view to 0 until the next Publish.
    /// </summary>
    void Advertise(){
        if(PhotonNetwork.LocalPlayer==null)return;
        var old=PhotonNetwork.LocalPlayer.CustomProperties[PropertyProtocol] as string;
        if(old==null||old!=protocol)PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{
            {PropertyProtocol,protocol},{PropertyCharge,0f},{PropertyView,0}});
    }
    /// <summary>
    /// Inactive players are ignored. Every remaining player, this one included, must advertise
    /// exactly this protocol. Outside a room the result is false.
    /// </summary>
    bool RoomCompatible(){return PhotonNetwork.InRoom&&PhotonNetwork.PlayerList.Where(p=>!p.IsInactive).All(p=>{var value=p.CustomProperties[PropertyProtocol] as string;return value!=null&&value==protocol;});}
    /// <summary>
    /// Without force, properties are sent at most every 0.25 s of unscaled time. Lock starts and
    /// ends, claims and launches force a send.
    /// </summary>
    void Publish(bool force){if(PhotonNetwork.LocalPlayer==null||!PhotonNetwork.InRoom||!force&&Time.unscaledTime<nextPublish)return;nextPublish=Time.unscaledTime+.25f;
        // Converts the remaining lock from game seconds to real seconds, using a time scale of at
        // least 0.1, and caps the result at 10. For example, 1 s left at time scale 0.5 gives 2 s;
        // at time scale 0 the division by 0.1 gives 10 s.
        sparkUntil=observingLock&&Model.Locked?PhotonNetwork.Time+System.Math.Min(10,Model.LockRemaining/System.Math.Max(.1f,Time.timeScale)):0;
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{{PropertyCharge,Model.Charge},{PropertyView,(active&&active.photonView)?active.photonView.ViewID:0},{BurstOwnerKey,OwnerBurstState()},{"TF_EStiff",new object[]{protocol,(active&&active.photonView)?active.photonView.ViewID:0,sparkSerial,sparkUntil}}});}
    public static void Mask(CharacterInput input){if(input==null)return;
        // Clears every public bool field except the three named ones, so pausing, push-to-talk and
        // item-switch blocking keep working while the rest of the input is suppressed.
        foreach(var f in typeof(CharacterInput).GetFields(BindingFlags.Public|BindingFlags.Instance))if(f.FieldType==typeof(bool)&&f.Name!="pauseWasPressed"&&f.Name!="pushToTalkPressed"&&f.Name!="itemSwitchBlocked")f.SetValue(input,false);
        input.movementInput=Vector2.zero;input.scrollInput=0;}
    /// <summary>
    /// Adds the same velocity change to every non-kinematic body, whatever its mass. For example, a
    /// horizontal 2.5, an upward 5 and a direction of (0,0,-1) give (0,5,-2.5) on each part.
    /// </summary>
    void ApplyJolt(Character c,Vector3 direction){var impulse=direction*settings.joltVelocityChange+Vector3.up*settings.joltUpwardVelocityChange;foreach(var part in c.refs.ragdoll.partList){if(!part)continue;var body=part.Rig;if(body&&!body.isKinematic)body.AddForce(impulse,ForceMode.VelocityChange);}}
    static Vector3 JoltDirection(Character c){
        // While climbing, the push goes away from the wall along the horizontal part of the climb
        // normal. Otherwise it goes straight back from the facing direction, with Vector3.back
        // when facing nearly straight up or down.
        if(c.data.isClimbing){var wall=Vector3.ProjectOnPlane(c.data.climbNormal,Vector3.up);if(wall.sqrMagnitude>.001f)return wall.normalized;}
        var backward=Vector3.ProjectOnPlane(-c.transform.forward,Vector3.up);return backward.sqrMagnitude>.001f?backward.normalized:Vector3.back;
    }
    /// <summary>
    /// Does nothing unless a lock is being observed. It clears sparkUntil and forces a publish so
    /// remote sparks stop at once, then logs the elapsed game time, real time and counters.
    /// </summary>
    void FinishLock(string reason){if(!observingLock)return;observingLock=false;sparkUntil=0;Publish(true);lastLockGameSeconds=Time.time-lockStartedGame;lastLockWallSeconds=Time.realtimeSinceStartup-lockStartedWall;
        Log("lock-ended","version=1.0.0 reason="+reason+" elapsedGame="+lastLockGameSeconds.ToString("F3",CultureInfo.InvariantCulture)+" elapsedReal="+lastLockWallSeconds.ToString("F3",CultureInfo.InvariantCulture)+" movementGates="+lockGateCount.ToString()+" maskedMoveSamples="+lockInputCount.ToString());
    }
    public static void NoteMovementGate(){if(Instance&&Instance.observingLock)Instance.lockGateCount++;}
    /// <summary>
    /// Counts only samples whose movement is larger than 0.01 in magnitude (a squared magnitude of
    /// 0.0001), and only during an observed lock.
    /// </summary>
    public static void NoteInputSample(CharacterInput input){if(Instance&&Instance.observingLock&&input!=null&&input.movementInput.sqrMagnitude>.0001f)Instance.lockInputCount++;}
    /// <summary>
    /// Stops climbing, any primary or secondary item use and the climbing spike, then clears sprint
    /// and masks input, so a lock or launch starts with no action running.
    /// </summary>
    void CancelActions(Character c){
        c.refs.climbing.StopAnyClimbing();var item=c.data.currentItem;
        if(item){if(item.isUsingPrimary)item.CancelUsePrimary();if(item.isUsingSecondary)item.CancelUseSecondary();}
        if(c.refs.items)AccessTools.Method(typeof(CharacterItems),"CancelClimbingSpike").Invoke(c.refs.items,null);
        c.data.isSprinting=false;Mask(c.input);
    }
    /// <summary>
    /// A bar already in the set is skipped. An exception while cloning removes the hooks and stops
    /// the plugin.
    /// </summary>
    public void EnsureBar(StaminaBar bar){if(!ready||failed||!bar||bars.Contains(bar))return;try{EnsureBarCore(bar);}catch(Exception e){RemoveHooks();Fail(e);}}
    void EnsureBarCore(StaminaBar bar){
        var all=bar.transform.parent.GetComponentsInChildren<BarAffliction>(true);
        // Prefers a non-petrify Poison entry as the clone template, else any non-petrify entry.
        // With none present it returns without recording the bar, so the next pass tries again.
        var template=all.FirstOrDefault(a=>!a.isPetrify&&a.afflictionType==CharacterAfflictions.STATUSTYPE.Poison)??all.FirstOrDefault(a=>!a.isPetrify);
        if(!template)return;
        var clone=UnityEngine.Object.Instantiate(template.gameObject,template.transform.parent);clone.name="PF_ElectricalStatus";
        // The clone takes the marker status id and starts with zero size and width, so it takes no
        // space until the bar updates it from the charge.
        var entry=clone.GetComponent<BarAffliction>();entry.rtf=clone.GetComponent<RectTransform>();entry.isPetrify=false;entry.afflictionType=(CharacterAfflictions.STATUSTYPE)BarStatusId;entry.size=0;entry.width=0;
        if(!entry.icon)throw new InvalidOperationException("Cloned native status bar has no icon reference.");
        entry.icon.sprite=bolt;
        // Only the Fill and Outline images and the icon are recolored by the badge.
        var accents=clone.GetComponentsInChildren<UnityEngine.UI.Image>(true).Where(img=>img.name=="Fill"||img.name=="Outline"||img==entry.icon).ToArray();
        if(!immunityShield)immunityShield=StiffnessBadge.CreateSprite();
        var badge=clone.AddComponent<StiffnessBadge>();badge.icon=entry.icon;badge.accents=accents;badge.normalIcon=bolt;badge.shieldedIcon=immunityShield;
        badge.charge=()=>ChargeFor(Character.localCharacter);
        // The check on this keeps the callback from using a destroyed plugin. The shield shows
        // only while the local owned character is receivable and immunity time remains.
        badge.immune=()=>{var current=Character.localCharacter;return this&&CanReceive(current)&&current.photonView.IsMine&&StiffnessImmunityRemaining>0;};
        // The clone starts inactive; the native bar code is left to show it.
        badge.Refresh();clone.SetActive(false);
        // Rebuilds the afflictions list as the existing non-null entries plus the new one. The bar
        // is recorded only after this succeeds.
        var list=(bar.afflictions??all).Where(a=>a&&a!=entry).ToList();list.Add(entry);bar.afflictions=list.ToArray();bars.Add(bar);Log("bar-created","Electrical segment added to native stamina bar.");
    }
    /// <summary>
    /// FindObjectsOfTypeAll also returns assets and inactive objects; the valid-scene check keeps
    /// only bars placed in a scene.
    /// </summary>
    void EnsureBars(){foreach(var bar in Resources.FindObjectsOfTypeAll<StaminaBar>())if(bar&&bar.gameObject.scene.IsValid())EnsureBar(bar);}
    /// <summary>
    /// Pixels default to transparent. Rows 3 to 28 are filled white wherever one of two slanted
    /// bands covers them. For example, row 20 lies only in the upper band, from x 13.25 to 23.75,
    /// so x 14 to 23 are white.
    /// </summary>
    static Sprite CreateBolt(){var t=new Texture2D(32,32,TextureFormat.RGBA32,false);t.name="PF_ElectricBolt";t.filterMode=FilterMode.Point;var pixels=new Color[1024];
        for(int y=3;y<29;y++)for(int x=0;x<32;x++){bool upper=y>=15&&x>=12+(y-15)*.25f&&x<=23+(y-15)*.15f;bool lower=y<=17&&x>=7+(y-3)*.35f&&x<=10+(y-3)*.8f;if(upper||lower)pixels[y*32+x]=Color.white;}
        t.SetPixels(pixels);t.Apply();return Sprite.Create(t,new Rect(0,0,32,32),new Vector2(.5f,.5f));}
    /// <summary>
    /// Rebuilds the native bar at most every 0.1 s of unscaled time, shared by all callers.
    /// </summary>
    public static void RefreshBar(){if(Time.unscaledTime<nextBarRefresh)return;nextBarRefresh=Time.unscaledTime+.1f;if(GUIManager.instance&&GUIManager.instance.bar)GUIManager.instance.bar.ChangeBar();}
    /// <summary>
    /// Snapshots are written only when periodic diagnostics are on: every 0.1 s while locked,
    /// otherwise every 2 s.
    /// </summary>
    void Report(){if(!MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots)return;if(Time.unscaledTime<nextReport)return;nextReport=Time.unscaledTime+(Model.Locked?.1f:2);
        var s=new State{utc=DateTime.UtcNow.ToString("O"),version=Version,ready=ready,failed=failed,roomCompatible=compatible,inRun=InRun(),charge=Model.Charge,stiff=Model.Locked,events=Model.EventCount,nativeStatusCount=sourceArrayCount,
            lockRemaining=(float)Model.LockRemaining,configuredLockSeconds=settings==null?0:settings.stiffnessDuration,configuredDecayPerSecond=settings==null?0:settings.decayPerSecond,configuredIntervalMultiplier=settings==null?0:settings.stiffnessIntervalMultiplier,joltVelocityChange=settings==null?0:settings.joltVelocityChange,joltUpwardVelocityChange=settings==null?0:settings.joltUpwardVelocityChange,lastLockGameSeconds=lastLockGameSeconds,lastLockWallSeconds=lastLockWallSeconds,
            movementGateCalls=lockGateCount,maskedMoveSamples=lockInputCount,diagnosticBarFilters=ElectricalBarCompatibility.FilteredReads,
            areaDosesReceived=areaDoses.Accepted,areaDosesApplied=areaDoses.Applied,areaDoseDuplicates=areaDoses.Duplicates,areaDosesPending=areaDoses.Pending,
            stiffSparkEffects=stiffnessVisuals.Active,stiffSparkStarts=stiffnessVisuals.Started,
            charged=StaticBurstRules.Charged(Model.Charge),chargedAuras=staticVisuals.Auras,
            staticBurstVisuals=staticVisuals.Bursts,staticBurstVisualStarts=staticVisuals.Started,
            staticAckSent=ackSent,staticAckReceived=ackReceived,staticAckRejected=ackRejected,staticAckPropertyReads=ackPropertyReads,
            lastAckRejection=lastAckRejection,
            staticBurstContacts=burstContacts,staticBurstCommits=burstCommits,staticBurstPending=burstLedger==null?0:burstLedger.records.Length,
            staticBurstClaims=burstClaims,staticBurstLaunches=burstLaunches,staticBurstCancellations=burstCancellations,staticBurstPreviews=burstPreviews,
            lastBurstToken=lastBurstToken,
            lastBurstConsumed=lastBurstConsumed,lastBurstInjury=lastBurstInjury,lastBurstForce=lastBurstForce,
            message=message,error=lastFailure};
        string json=JsonUtility.ToJson(s,true);File.WriteAllText(Path.Combine(Folder,"trial-state.json"),json);
        // The second copy keeps the last snapshot taken with a bound character in a run.
        if(InRun()&&active)File.WriteAllText(Path.Combine(Folder,"electrical-last-active.json"),json);}
    /// <summary>
    /// Tabs and newlines in the detail are replaced so each event stays one line with three
    /// tab-separated columns.
    /// </summary>
    void Log(string kind,string detail){Logger.LogInfo(kind+": "+detail);if(MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots)File.AppendAllText(Path.Combine(Folder,"events.tsv"),DateTime.UtcNow.ToString("O")+"\t"+kind+"\t"+detail.Replace('\t',' ').Replace('\n',' ')+"\n");}
    /// <summary>
    /// The model is reset and failed is set before publishing, so other clients receive the reset
    /// state. The final publish, report and refresh are wrapped so Fail cannot throw again from
    /// inside a catch.
    /// </summary>
    void Fail(Exception error){FinishLock("trial-error");stiffnessVisuals.Dispose();staticVisuals.Dispose();bodyContacts.Clear();failed=true;ready=false;Model.Reset();lastFailure=error.ToString();message="Electrical trial stopped; see trial-state.json";Logger.LogError(lastFailure);nextReport=0;try{Publish(true);Report();RefreshBar();}catch{}}
    void RemoveHooks(){MilaLioSolo.SharedWorld.Message-=ReceiveShared;if(PhotonNetwork.NetworkingClient!=null)PhotonNetwork.NetworkingClient.EventReceived-=ReceiveBurstAck;harmony?.UnpatchSelf();harmony=null;}
    /// <summary>
    /// Along with unhooking and releasing the visuals, removes and destroys every cloned marker
    /// entry from the bars it was added to.
    /// </summary>
    void OnDestroy(){RemoveHooks();if(immunityShield){UnityEngine.Object.Destroy(immunityShield.texture);UnityEngine.Object.Destroy(immunityShield);}stiffnessVisuals.Dispose();staticVisuals.Dispose();bodyContacts.Clear();FinishLock("plugin-unloaded");ready=false;Model.Reset();try{Publish(true);}catch{}foreach(var bar in bars)if(bar){var old=bar.afflictions??new BarAffliction[0];bar.afflictions=old.Where(a=>a&&(int)a.afflictionType!=BarStatusId).ToArray();foreach(var a in old)if(a&&(int)a.afflictionType==BarStatusId)UnityEngine.Object.Destroy(a.gameObject);}if(Instance==this)Instance=null;}

    /// <summary>
    /// The shared-world epoch and local view id that all dose and burst state belongs to.
    /// </summary>
    string electricalEpoch;int electricalView;
    /// <summary>
    /// When either the epoch or the view changes, every dose, receipt, acknowledgement, visual
    /// token and contact is cleared and the ledger is dropped. State from an earlier world or
    /// character then cannot settle a new burst.
    /// </summary>
    void ScopeShared(Character c){var epoch=MilaLioSolo.SharedWorld.Epoch;var view=c&&c.photonView?c.photonView.ViewID:0;
        if(electricalEpoch==epoch&&electricalView==view)return;
        electricalEpoch=epoch;electricalView=view;areaDoses.Scope(epoch);staticReceipts.Clear();burstAcks.Clear();nextAck.Clear();burstVisualReceipts.Clear();bodyContacts.Clear();
        burstLedger=null;wasBurstMaster=false;nextBurst=0;
    }
    void ReceiveShared(string kind,string id,object[] data){
        // Charge doses are queued whenever online, even outside a run, and are applied later by
        // TickShared. Burst messages must hold one string under 2048 characters.
        if(!MilaLioSolo.SharedWorld.Online)return;
        if(kind=="charge")areaDoses.Receive(MilaLioSolo.SharedWorld.Epoch,data,PhotonNetwork.Time);
        if((kind=="static-claim"||kind=="static-burst")&&data!=null&&data.Length==1&&data[0] is string p&&p.Length<2048){
            var c=Character.localCharacter;
            if(!(c&&InRun()&&compatible&&MilaLioSolo.SharedWorld.Ready))return;
            // Scopes first so an event from a new epoch clears the old state before it is handled.
            ScopeShared(c);HandleBurst(JsonUtility.FromJson<StaticBurstEvent>(p),c);
        }
    }
    /// <summary>
    /// True only for the live, owned local character bound as active, with affliction and ragdoll
    /// references, because these are what consuming and launching use.
    /// </summary>
    bool LocalBurstOwner(Character c)=>c&&c==Character.localCharacter&&c==active&&c.photonView&&c.photonView.IsMine&&c.data&&!c.data.dead&&c.refs!=null
        &&c.refs.afflictions&&c.refs.ragdoll;
    /// <summary>
    /// Events must be valid for this protocol and epoch and pass Fresh with a 13-second window. Any
    /// client plays the visual once per token for a fresh committed burst; only the owner of side a
    /// or b goes on to consume or launch.
    /// </summary>
    void HandleBurst(StaticBurstEvent b,Character c){
        if(b==null||!b.Valid(protocol,MilaLioSolo.SharedWorld.Epoch))return;
        double now=PhotonNetwork.Time;if(!StaticBurstRules.Fresh(b.createdAt,now,13))return;
        if(b.phase==1&&StaticBurstRules.Fresh(b.committedAt,now,StaticBurstRules.LaunchLifetime)&&burstVisualReceipts.Take(b.token))
            staticVisuals.Burst(new Vector3(b.x,b.y,b.z),new Vector3(b.dx,b.dy,b.dz),System.Math.Max(b.qa,b.qb),b.token.GetHashCode());
        if(!LocalBurstOwner(c))return;
        int v=c.photonView.ViewID;int n=PhotonNetwork.LocalPlayer.ActorNumber;
        // Both the view id and the actor number must match the same side, so another player's
        // message cannot make this client act.
        if(!(v==b.a&&n==b.actorA||v==b.b&&n==b.actorB))return;
        if(b.phase==0){
            if(!StaticBurstRules.Fresh(b.createdAt,now,StaticBurstRules.OfferLifetime))return;
            // Consume lets each token take the charge only once. A repeated claim gives back the
            // stored receipt without taking charge again, and that receipt is still acknowledged.
            if(staticReceipts.Consume(b.token,Model.Charge,out var claimed)){ConsumeStaticCharge(c,claimed.consumed,b.token);burstClaims++;Publish(true);}
            if(claimed!=null)SendBurstAck(claimed);
        }else{
            // A repeat launch is refused; if the stored receipt was already launched, it is
            // acknowledged again so the authority can close the pair.
            if(!staticReceipts.Launch(b.token,out var launch)){if(launch!=null&&launch.launched)SendBurstAck(launch);return;}
            if(StaticBurstRules.Fresh(b.committedAt,now,StaticBurstRules.LaunchLifetime)){
                // The stored direction points from a toward b's opposite side, computed as a's
                // center minus b's, so side b negates it to be pushed the other way. Both sides
                // use the larger of the two consumed charges.
                Vector3 away=new Vector3(b.dx,b.dy,b.dz)*(v==b.a?1:-1);LaunchStatic(c,away,System.Math.Max(b.qa,b.qb));burstLaunches++;
                Log("static-burst-launch","token="+b.token+" consumed="+launch.consumed+" H="+System.Math.Max(b.qa,b.qb)+" force="+lastBurstForce);
            }
            // The receipt is published and acknowledged even when the launch window has passed, so
            // the authority can remove the pair.
            Publish(true);SendBurstAck(launch);
        }
    }
    /// <summary>
    /// All stored charge is given up: the model is reset, any lock ends and Injury is added at the
    /// amount StaticBurstRules derives from the consumed charge.
    /// </summary>
    void ConsumeStaticCharge(Character c,float own,string token){
        lastBurstToken=token;
        lastBurstConsumed=own;lastBurstInjury=StaticBurstRules.Injury(own);
        FinishLock("static-burst");Model.Reset();
        c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury,lastBurstInjury);c.ClampStamina();RefreshBar();
        Log("static-burst-consume","token="+token+" own="+own+" injury="+lastBurstInjury);
    }
    void LaunchStatic(Character c,Vector3 away,float highest){
        if(!LocalBurstOwner(c))return;CancelActions(c);
        // The push is kept horizontal, using Vector3.right when it is too short, then tilted
        // upward by adding 0.45 up before normalizing, about 24 degrees above horizontal.
        away=Vector3.ProjectOnPlane(away,Vector3.up);if(away.sqrMagnitude<.0001f)away=Vector3.right;
        Vector3 direction=(away.normalized+Vector3.up*.45f).normalized;
        lastBurstForce=StaticBurstRules.Force(highest);
        NativeStaticBurst.Apply(c,direction*lastBurstForce);
    }
    /// <summary>
    /// Snapshot of this client's receipts for the current protocol, epoch, view and actor,
    /// published as the owner property.
    /// </summary>
    object[] OwnerBurstState(){var c=Character.localCharacter;return StaticBurstWire.Owner(staticReceipts.Snapshot(protocol,electricalEpoch,
        c&&c.photonView?c.photonView.ViewID:0,PhotonNetwork.LocalPlayer?.ActorNumber??0));}
    void SendBurstAck(StaticBurstReceipt receipt){
        var c=Character.localCharacter;
        if(!MilaLioSolo.SharedWorld.Online||!c||!c.photonView||!c.photonView.IsMine||PhotonNetwork.LocalPlayer==null)return;
        // Each token and launched state is sent at most once every 0.5 s of Photon time. The map
        // keeps at most 128 keys, dropping the first one enumerated when full.
        string key=receipt.token+":"+receipt.launched.ToString();double now=PhotonNetwork.Time;
        if(nextAck.TryGetValue(key,out var next)&&now<next)return;
        if(nextAck.Count>=128)nextAck.Remove(nextAck.Keys.First());nextAck[key]=now+.5;
        object[] payload=StaticBurstWire.Ack(protocol,electricalEpoch,c.photonView.ViewID,PhotonNetwork.LocalPlayer.ActorNumber,receipt);
        ackSent++;Log("static-burst-ack-send","token="+receipt.token+" view="+c.photonView.ViewID+" actor="+PhotonNetwork.LocalPlayer.ActorNumber
            +" consumed="+receipt.consumed+" launched="+receipt.launched);
        // The authority hands its own acknowledgement straight to ReceiveAck; other clients send a
        // reliable event to the master client only.
        if(MilaLioSolo.SharedWorld.Authority)ReceiveAck(payload,PhotonNetwork.LocalPlayer.ActorNumber);
        else PhotonNetwork.RaiseEvent(BurstAckEvent,payload,new RaiseEventOptions{Receivers=ReceiverGroup.MasterClient},SendOptions.SendReliable);
    }
    void ReceiveBurstAck(EventData ev){if(ev.Code==BurstAckEvent)ReceiveAck(ev.CustomData,ev.Sender);}
    /// <summary>
    /// Only the authority accepts acknowledgements. The receipt must belong to a ledger pair of
    /// this sender's view and actor, the actor must still own that view, the pair must be at most
    /// 13 s old, and burstAcks must accept it.
    /// </summary>
    void ReceiveAck(object payload,int sender){
        if(!(ready&&!failed&&compatible&&MilaLioSolo.SharedWorld.Ready&&MilaLioSolo.SharedWorld.Online)
            ||!MilaLioSolo.SharedWorld.Authority)return;
        if(!StaticBurstWire.ReadAck(payload,protocol,electricalEpoch,sender,out var view,out var actor,out var receipt)){
            ackRejected++;lastAckRejection="wire/epoch/protocol/sender";return;
        }
        var pair=burstLedger?.records.FirstOrDefault(r=>r.token==receipt.token&&(r.a==view&&r.actorA==actor||r.b==view&&r.actorB==actor));
        var ch=MilaLioSolo.SharedWorld.CharacterFor(view);
        if(pair==null||!ch||ch.photonView.Owner==null||ch.photonView.Owner.ActorNumber!=actor
            ||!StaticBurstRules.Fresh(pair.createdAt,PhotonNetwork.Time,13)||!burstAcks.Add(view,actor,receipt)){
            ackRejected++;lastAckRejection="no pending participant/owner/amount";
        }else{ackReceived++;lastAckRejection="";Log("static-burst-receipt","token="+receipt.token+" actor="+actor+" view="+view+" consumed="+receipt.consumed+" launched="+receipt.launched);}
    }
    /// <summary>
    /// Looks in three places in turn: an accepted acknowledgement, this client's own receipts when
    /// it owns the view, then the owner's published property. The last source counts as a property
    /// read.
    /// </summary>
    StaticBurstReceipt ReceiptFor(int view,int actor,string token){
        var presented=burstAcks.Find(view,actor,token);if(presented!=null)return presented;
        var ch=MilaLioSolo.SharedWorld.CharacterFor(view);
        if(!ch||ch.photonView.Owner==null||ch.photonView.Owner.ActorNumber!=actor)return null;
        if(LocalBurstOwner(ch))return StaticBurstReceipts.Find(staticReceipts.Snapshot(protocol,electricalEpoch,view,actor),protocol,electricalEpoch,view,actor,token);
        var owner=StaticBurstWire.ReadOwner(ch.photonView.Owner.CustomProperties[BurstOwnerKey],protocol,electricalEpoch,view,actor);
        if(owner==null)return null;
        var receipt=StaticBurstReceipts.Find(owner,protocol,electricalEpoch,view,actor,token);if(receipt!=null)ackPropertyReads++;return receipt;
    }
    /// <summary>
    /// A side stays valid only while its character is receivable and still owned by the same actor.
    /// </summary>
    bool BurstParticipant(int view,int actor){var ch=MilaLioSolo.SharedWorld.CharacterFor(view);
        return ch&&CanReceive(ch)&&ch.photonView.Owner!=null&&ch.photonView.Owner.ActorNumber==actor;}
    /// <summary>
    /// Rejects a ledger over 32768 characters, with more than 32 records, with any invalid record,
    /// or from another protocol or epoch.
    /// </summary>
    StaticBurstLedger ReadBurstLedger(){
        string value=PhotonNetwork.CurrentRoom.CustomProperties[BurstLedgerKey] as string;
        if(string.IsNullOrEmpty(value)||value.Length>32768)return null;
        var ledger=JsonUtility.FromJson<StaticBurstLedger>(value);
        if(ledger==null||ledger.protocol!=protocol||ledger.epoch!=electricalEpoch||ledger.records==null||ledger.records.Length>32
            ||ledger.records.Any(b=>b==null||!b.Valid(protocol,electricalEpoch)))return null;
        return ledger;
    }
    /// <summary>
    /// Online only. It applies queued doses, then at most every 0.05 s runs the burst pass: every
    /// client handles ledger records, and the authority advances, expires and creates pairs.
    /// </summary>
    void TickShared(Character c){
        if(!MilaLioSolo.SharedWorld.Online)return;ScopeShared(c);
        var applied=areaDoses.Drain(MilaLioSolo.SharedWorld.Epoch,c.photonView.ViewID,PhotonNetwork.Time,
            MilaLioSolo.SharedWorld.Ready,!c.data.dead,Model);
        foreach(var dose in applied)Log("area-dose","epoch="+MilaLioSolo.SharedWorld.Epoch+" source="+dose.source+" cycle="+dose.cycle.ToString()
            +" view="+dose.view.ToString()+" offered="+dose.offered.ToString("F4")+" used="+dose.used.ToString("F4")+" after="+dose.after.ToString("F4"));
        // Stamina, the bar and the properties are refreshed only when a dose actually added
        // charge.
        if(applied.Any(d=>d.used>0)){c.ClampStamina();RefreshBar();Publish(true);}
        if(!(MilaLioSolo.SharedWorld.Ready&&InRun())||Time.unscaledTime<nextBurst)return;nextBurst=Time.unscaledTime+.05f;
        bool master=MilaLioSolo.SharedWorld.Authority;
        if(master&&!wasBurstMaster){
            // On becoming authority, it takes over the room's ledger or starts an empty one.
            burstLedger=ReadBurstLedger()??new StaticBurstLedger{protocol=protocol,epoch=electricalEpoch};
            // Do not reconstruct and consume an old transition right after an authority election.
            burstGrace=PhotonNetwork.Time+1;
        }
        wasBurstMaster=master;
        // Non-authority clients read the room ledger each pass, so an owner still receives claims
        // and launches if an event was lost.
        var retained=master?burstLedger:ReadBurstLedger();
        if(retained!=null)foreach(var b in retained.records)HandleBurst(b,c);
        if(!master||PhotonNetwork.Time<burstGrace)return;
        bool changed=false;double now=PhotonNetwork.Time;var ledger=burstLedger.records.ToList();var send=new List<StaticBurstEvent>();
        foreach(var b in ledger.ToArray()){
            // Do not silently keep a transition that can no longer make progress.
            if(!BurstParticipant(b.a,b.actorA)||!BurstParticipant(b.b,b.actorB)){ledger.Remove(b);burstCancellations++;changed=true;continue;}
            // Both sides must have given a receipt before the pair commits with the consumed
            // amounts.
            var ra=ReceiptFor(b.a,b.actorA,b.token);var rb=ReceiptFor(b.b,b.actorB,b.token);
            if(b.phase==0&&ra!=null&&rb!=null){b.qa=ra.consumed;b.qb=rb.consumed;b.phase=1;b.committedAt=now;b.lastSent=0;burstCommits++;changed=true;
                Log("static-burst-commit","token="+b.token+" consumedA="+b.qa+" consumedB="+b.qb+" force="+StaticBurstRules.Force(System.Math.Max(b.qa,b.qb)));}
            // A pair is removed when a pending offer goes stale, or when a committed pair is
            // launched on both sides or its launch window has passed. Pairs that stay are
            // re-emitted every 0.75 s.
            if(b.phase==0&&!StaticBurstRules.Fresh(b.createdAt,now,StaticBurstRules.OfferLifetime)||b.phase==1&&(ra!=null&&ra.launched&&rb!=null&&rb.launched||!StaticBurstRules.Fresh(b.committedAt,now,StaticBurstRules.LaunchLifetime))){
                if(b.phase==0){burstCancellations++;
                    Log("static-burst-expired","token="+b.token+" missing owner consumption receipt; a="+b.actorA+":"+b.a+" received="+(ra!=null)+" b="+b.actorB+":"+b.b+" received="+(rb!=null));}
                ledger.Remove(b);changed=true;
            }else if(now-b.lastSent>=.75){b.lastSent=now;send.Add(b);changed=true;}
        }
        // Sorting by view id makes a the lower id in every new pair.
        var charged=Character.AllCharacters.Where(p=>p&&CanReceive(p)&&p.photonView&&p.photonView.Owner!=null).OrderBy(p=>p.photonView.ViewID).ToArray();
        var paired=new HashSet<int>(ledger.SelectMany(b=>new[]{b.a,b.b}));
        for(int i=0;i<charged.Length;i++)for(int j=i+1;j<charged.Length;j++){
            var x=charged[i];var y=charged[j];int a=x.photonView.ViewID,b=y.photonView.ViewID;
            float qa=ChargeFor(x),qb=ChargeFor(y);
            // Each view joins at most one pair, including pairs already in the ledger. Two
            // characters of the same actor never pair, and StaticBurstRules must accept both
            // charges.
            if(paired.Contains(a)||paired.Contains(b)||x.photonView.Owner.ActorNumber==y.photonView.Owner.ActorNumber||!StaticBurstRules.Eligible(qa,qb))continue;
            if(!bodyContacts.Touching(x,y,out var point))continue;
            // The stored direction is horizontal from y toward x, that is from b toward a, falling
            // back to Vector3.right when the centers nearly coincide.
            Vector3 away=Vector3.ProjectOnPlane(x.Center-y.Center,Vector3.up);if(away.sqrMagnitude<.001f)away=Vector3.right;away.Normalize();
            var pair=new StaticBurstEvent{token=Guid.NewGuid().ToString("N"),protocol=protocol,epoch=electricalEpoch,a=a,b=b,actorA=x.photonView.Owner.ActorNumber,
                actorB=y.photonView.Owner.ActorNumber,qa=qa,qb=qb,createdAt=now,lastSent=now,x=point.x,y=point.y,z=point.z,dx=away.x,dy=away.y,dz=away.z};
            ledger.Add(pair);paired.Add(a);paired.Add(b);send.Add(pair);burstContacts++;changed=true;
            Log("static-burst-contact","token="+pair.token+" a="+a+" b="+b+" advertisedA="+qa+" advertisedB="+qb+" point="+point);
        }
        // The room property is written only when a pair was added, changed or removed.
        if(changed){burstLedger.records=ledger.ToArray();
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{BurstLedgerKey,JsonUtility.ToJson(burstLedger)}});}
        // Pending pairs go out as claims and committed pairs as bursts.
        foreach(var pair in send)MilaLioSolo.SharedWorld.Emit(pair.phase==0?"static-claim":"static-burst",new object[]{JsonUtility.ToJson(pair)},true);
    }
    public static float NaturalDecayRate{get=>Instance&&Instance.settings!=null?Instance.settings.decayPerSecond:0;}
    /// <summary>
    /// Whole seconds of Photon time left, never negative, and 0 without an instance.
    /// </summary>
    public static double StiffnessImmunityRemaining{get=>Instance?System.Math.Max(0,Instance.stiffnessImmuneUntil-PhotonNetwork.Time):0;}
    double stiffnessImmuneUntil;
    /// <summary>
    /// Removes up to maximum from the local owner's charge and returns the amount removed. For
    /// example, a charge of 0.3 and a maximum of 0.5 return 0.3 and leave 0. The publish here is
    /// throttled.
    /// </summary>
    public static float TakeCharge(Character c,float maximum){var instance=Instance;if(!(instance&&c&&c==Character.localCharacter&&c.photonView
        &&c.photonView.IsMine&&CanReceive(c))||!Finite(maximum,0,1))return 0;
        float taken=System.Math.Min(maximum,instance.Model.Charge);instance.Model.Set(instance.Model.Charge-taken);
        c.ClampStamina();RefreshBar();instance.Publish(false);return taken;}
    /// <summary>
    /// Adds charge up to the cap and returns the amount actually added. For example, with a cap of
    /// 1 and a charge of 0.9, adding 0.3 gives 1 and returns about 0.1.
    /// </summary>
    public static float AddCharge(Character c,float amount){var instance=Instance;if(!(instance&&c&&c==Character.localCharacter&&c.photonView
        &&c.photonView.IsMine&&CanReceive(c))||!Finite(amount,0,1))return 0;
        float old=instance.Model.Charge;instance.Model.Set(System.Math.Min(instance.settings.chargeCap,old+amount));
        c.ClampStamina();RefreshBar();instance.Publish(true);return instance.Model.Charge-old;}
    /// <summary>
    /// Accepts 0 to 180 seconds. It ends any current lock at once and blocks new locks until the
    /// Photon time passes the stored end.
    /// </summary>
    public static void GrantStiffnessImmunity(Character c,float seconds){var instance=Instance;if(!(instance&&c&&c==Character.localCharacter
        &&c.photonView&&c.photonView.IsMine&&CanReceive(c))||!Finite(seconds,0,180))return;
        instance.stiffnessImmuneUntil=PhotonNetwork.Time+seconds;instance.FinishLock("stiffness-immunity");
        instance.Model.ClearStiffness();instance.Publish(true);
        instance.Log("stiffness-immunity","until="+instance.stiffnessImmuneUntil.ToString()+" duration="+seconds.ToString());}
}}
