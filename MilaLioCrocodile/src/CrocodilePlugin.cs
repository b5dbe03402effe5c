/*
 * Runs crocodile creatures on a custom wetland terrain, shared across a Photon room. Awake and
 * each data revision load a navigation grid and creature model from generated binaries. A protocol
 * string hashes those bytes and the settings, and crocodiles run only while every active player
 * advertises the same one. The master client spawns a flock at shuffled nests, steps it in
 * HostTick and publishes snapshots by SharedWorld event and room property; other clients validate
 * and adopt them. Each client then draws the agents, tethers its own player's feet while a Drag
 * agent holds it, and applies the knockdown when that agent releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using MilaLioGeneration;
using MilaLioSolo;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MilaLioCrocodile
{
    [BepInPlugin(Id, "Mivanix Crocodiles", Version)]
    [BepInDependency("local.peak.milalio.solo", "0.6.0")]
    [BepInDependency("local.peak.milalio.pools", "0.2.0")]
    public sealed class CrocodilePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Key is the room property holding the latest snapshot. Proto is the per-player property
        /// advertising the protocol string. Ack is the per-player property a held player sets to
        /// "epoch:agentId:serial" (for example "e1:3:7"); the host compares against that exact
        /// string in Attached.
        /// </summary>
        public const string Version = "1.0.0", Id = "local.peak.milalio.crocodile"; const string Key = "PF_CState", Proto = "PF_CProtocol", Ack = "PF_CGrab";
        /// <summary>
        /// Counters and last-* strings exist only for the diagnostics report. wasMaster tracks
        /// whether this client was host on the previous ready frame, so a host handover can be
        /// detected.
        /// </summary>
        int receivedSnapshots,acceptedSnapshots,rejectedSnapshots,publishedSnapshots,collisionBlocks; string snapshotSource,lastSnapshotRejection,streamedRaw,lastTransition,lastObstacle,protocol,error,lastRaw,folder; float nextRecovery; ObstacleMemory obstacles; NavGrid nav; CreatureModel model; Rules rules; Transform terrain; Flock flock; CrocVisual[] visuals; LegHold hold; bool ready,compatible,wasMaster;
        /// <summary>
        /// Reads an embedded resource named with the "MilaLioCrocodile." prefix into a byte array,
        /// throwing when the stream is absent.
        /// </summary>
        static byte[] Resource(string name) { using (var s = typeof(CrocodilePlugin).Assembly.GetManifestResourceStream("MilaLioCrocodile." + name)) { if (s == null) throw new Exception("Missing resource " + name); using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } } }
        /// <summary>
        /// Returns the SHA-256 digest as 64 uppercase hex characters, with BitConverter's dashes
        /// removed.
        /// </summary>
        static string Sha(byte[] b) { using (var a = SHA256.Create()) return BitConverter.ToString(a.ComputeHash(b)).Replace("-", ""); }
        void Awake()
        {
            folder = Path.Combine(Application.persistentDataPath, "MilaLioCrocodile"); Directory.CreateDirectory(folder);
            // Settings repair comes before validation. A nestCount below 5 is raised to 5, a zero
            // knockdown becomes 5 seconds, and a zero lunge distance fills in all four lunge
            // values. For example, nestCount 3 becomes 5, while nestCount 13 throws. The protocol
            // is "0.4.4:" plus the first 12 hex characters of each hash. Any difference in grid,
            // model or serialized rules therefore makes clients incompatible.
            try { byte[] navigationBytes = GeneratedData.Read("crocodile-navigation.bin"), modelBytes = GeneratedData.Read("crocodile-model.bin"); nav = NavGrid.Read(navigationBytes); obstacles = new ObstacleMemory(nav); model = CreatureModel.FromBinary(modelBytes); Logger.LogInfo("Crocodile binary model decoded: " + model.parts.Length + " parts / " + model.parts.Sum(p => p.vertices.Length) + " vertices"); string settingsFile = Path.Combine(Path.GetDirectoryName(Info.Location), "MilaLioCrocodile.settings.json"); rules = File.Exists(settingsFile) ? JsonUtility.FromJson<Rules>(File.ReadAllText(settingsFile)) : new Rules(); if (rules != null && rules.nestCount < 5) rules.nestCount = 5; if (rules != null && rules.releaseKnockdownSeconds == 0f) rules.releaseKnockdownSeconds = 5f; if (rules != null && rules.biteLungeDistance == 0f) { rules.biteLungeDistance = 2.8f; rules.biteLungeSeconds = .34f; rules.biteHopHeight = .6f; rules.biteRecovery = .6f; } if (rules == null || rules.nestCount < 4 || rules.nestCount > 12 || rules.wanderRadius < 3 || rules.detectRadius < 2 || rules.chaseRadius < rules.wanderRadius || rules.chaseRadius > 70 || rules.biteDistance < 1 || rules.biteDistance > 3 || rules.biteWindup < .05 || rules.cooldown < 1 || rules.maxDragSeconds < 10 || float.IsNaN(rules.releaseKnockdownSeconds) || rules.releaseKnockdownSeconds < 1 || rules.releaseKnockdownSeconds > 15 || !FiniteRange(rules.biteLungeDistance,.5f,5) || !FiniteRange(rules.biteLungeSeconds,.15f,1) || !FiniteRange(rules.biteHopHeight,.1f,1.5f) || !FiniteRange(rules.biteRecovery,.1f,3)) throw new Exception("Invalid crocodile settings"); protocol = "0.4.4:" + Sha(navigationBytes).Substring(0, 12) + ":" + Sha(modelBytes).Substring(0, 12) + ":" + Sha(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(rules))).Substring(0, 12); SharedWorld.Message += OnShared; ready = true; Logger.LogInfo("Crocodiles ready; one crocodile per generated nest (8–10 flat plus optional mountain nests), native running pace, foot tether, 5s native release knockdown, roaming 20s cooldown; no new hotkeys."); }
            catch (Exception e) { Fail(e); }
        }
        /// <summary>
        /// A character counts only if it is in a valid scene, has a photon view whose owner is
        /// present and active, is not dead, and has ragdoll and movement references.
        /// </summary>
        static bool Eligible(Character c) { return c && c.gameObject.scene.IsValid() && c.photonView && c.photonView.Owner != null && !c.photonView.Owner.IsInactive && c.data && !c.data.dead && c.refs != null && c.refs.ragdoll && c.refs.movement; }
        static P Point(Vector3 p) { return new P(p.x, p.y, p.z); } static Vector3 Vec(P p) { return new Vector3(p.x, p.y, p.z); }
        /// <summary>
        /// Uses the midpoint when both feet exist and the left foot when only it exists. Otherwise,
        /// including when only the right foot exists, it uses a point 0.8 below the body center.
        /// </summary>
        static Vector3 Feet(Character c) { Bodypart l, r; bool hasL = c.refs.ragdoll.partDict.TryGetValue(BodypartType.Foot_L, out l), hasR = c.refs.ragdoll.partDict.TryGetValue(BodypartType.Foot_R, out r); return hasL & hasR ? (l.transform.position + r.transform.position) * .5f : hasL ? l.transform.position : c.Center - Vector3.up * .8f; }
        /// <summary>
        /// Walking speed is the normal pace with a multiplier of 1, i.e. without sprinting.
        /// </summary>
        public static float WalkingSpeed(float force, float drag, float step) { return MovementPace.Normal(force, drag, step, 1f); }
        /// <summary>
        /// True only for a number that is not NaN or infinite and lies within lo..hi inclusive.
        /// </summary>
        static bool FiniteRange(float x, float lo, float hi) { return !float.IsNaN(x) && !float.IsInfinity(x) && x >= lo && x <= hi; }
        bool Active { get { return terrain && terrain.gameObject.activeInHierarchy; } }
        Transform FindTerrain()
        {
            // Walks WilIsland, then its root "Map", then "Global", then children whose name
            // contains "first-ridge". In each, it looks for a PF_HybridTerrain whose parent is
            // RootsTerrain, including inactive objects. The first match wins; anything missing
            // returns null.
            var s = SceneManager.GetSceneByName("WilIsland"); if (!s.IsValid() || !s.isLoaded) return null;
            var map = s.GetRootGameObjects().FirstOrDefault(g => g.name == "Map"); if (!map) return null;
            var root = map.transform.Find("Global"); if (!root) return null;
            foreach (Transform r in root) if (r.name.Contains("first-ridge")) { var t = r.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "PF_HybridTerrain" && x.parent && x.parent.name == "RootsTerrain"); if (t) return t; }
            return null;
        }
        void Update()
        {
            if (!ready) return;
            try
            {
                // While run data is pending or the shared world is not ready, only the local hold
                // is dropped; flock and visuals are kept.
                if (RunData.Pending || !SharedWorld.Ready) { ReleaseLocal(); return; }
                // A new data revision resets everything, reloads both binaries and recomputes the
                // protocol, keeping the rules loaded in Awake. nextScan=0 forces a terrain search
                // this frame.
                if (dataRevision != RunData.Revision) { Reset(); byte[] navigationBytes=GeneratedData.Read("crocodile-navigation.bin"),modelBytes=GeneratedData.Read("crocodile-model.bin"); nav=NavGrid.Read(navigationBytes); obstacles=new ObstacleMemory(nav); model=CreatureModel.FromBinary(modelBytes); protocol="0.4.4:" + Sha(navigationBytes).Substring(0,12)+":"+Sha(modelBytes).Substring(0,12)+":"+Sha(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(rules))).Substring(0,12); dataRevision=RunData.Revision; nextScan=0; }
                if (!PhotonNetwork.InRoom) { Reset(); ReportNow(); return; }
                // Writes the protocol property only when it differs, avoiding a network property
                // update every frame.
                if ((PhotonNetwork.LocalPlayer.CustomProperties[Proto] as string) != protocol) PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Proto, protocol } });
                // Inactive players are ignored. A player with no protocol property makes the room
                // incompatible.
                compatible = PhotonNetwork.PlayerList.Where(c => !c.IsInactive).All(c => { string r = c.CustomProperties[Proto] as string; return r != null && r == protocol; });
                // Outside WilIsland the master clears the shared snapshot property, so a later
                // island load starts with no stale flock.
                if (!SceneManager.GetSceneByName("WilIsland").isLoaded) { if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom.CustomProperties[Key] != null) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { Key, null } }); Reset(); ReportNow(); return; }
                // Terrain is searched at most once per second. A changed terrain drops visuals and
                // flock, and clears lastRaw so the next snapshot is re-read even if its text is
                // unchanged.
                if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 1; var found=FindTerrain(); if (terrain!=found || (!found && visuals!=null)) { ClearVisuals(); flock=null; lastRaw=null; terrain=found; } }
                if (!Active || !compatible) { PauseVisuals(); message = Active ? "Crocodiles paused: every player needs the same trial" : "Waiting for custom wetland terrain"; lastTick = PhotonNetwork.Time; ReportNow(); return; }
                bool host = PhotonNetwork.IsMasterClient;
                // Non-hosts read shared state every frame. The host reads only while it has no
                // flock, or on its first frame as host, so it can adopt the previous host's flock.
                if (!host || !wasMaster || flock == null) ReadShared();
                // On becoming host with a flock in hand, agents in Drag, Windup or Lunge are
                // released with reason "host changed" and the result is published at once.
                if (host && !wasMaster && flock != null) { foreach (var a in flock.agents) if (a.mode == Mode.Drag || a.mode == Mode.Windup || a.mode == Mode.Lunge) Brain.Release(a, PhotonNetwork.Time, rules, "host changed"); Publish(); }
                wasMaster = host;
                // Nests are shuffled by random sort keys and the first N are taken, with N from
                // PopulationRule. The epoch comes from SharedWorld when online, otherwise from a
                // fresh GUID. Agent ids are the indices 0..N-1.
                if (host && flock == null) { var spots = nav.nests.OrderBy(_ => random.Next()).Take(PopulationRule.Choose(random, nav.nests.Length, rules.nestCount)).ToArray(); flock = new Flock { epoch=SharedWorld.Online?SharedWorld.Epoch:Guid.NewGuid().ToString("N"), protocol=protocol, owner=PhotonNetwork.LocalPlayer.ActorNumber, at=PhotonNetwork.Time, agents=spots.Select((n,i)=>Brain.Spawn(i,n)).ToArray() }; lastTick=PhotonNetwork.Time; Publish(); Logger.LogInfo("Spawned " + flock.agents.Length + " crocodiles at interior pool nests"); }
                if (flock != null)
                {
                    // Steps run at most every 0.05 s of network time, and dt is clamped to
                    // 0..0.15. After a 0.4 s stall the step therefore uses 0.15, not 0.4.
                    if (host && PhotonNetwork.Time - lastTick >= .05) { float dt=Mathf.Clamp((float)(PhotonNetwork.Time-lastTick),0,.15f); lastTick=PhotonNetwork.Time; HostTick(dt); }
                    // Publishes every 0.05 s while any agent is winding up or lunging, otherwise
                    // every 0.15 s. HostTick sets nextPublish to 0 on a mode change, which makes
                    // this fire in the same frame.
                    if (host && Time.unscaledTime >= nextPublish) { nextPublish=Time.unscaledTime+(flock.agents.Any(a=>a.mode==Mode.Windup||a.mode==Mode.Lunge)?.05f:.15f); Publish(); }
                    EnsureVisuals();
                    // Visual i is paired with agent i by index. Visuals that report themselves not
                    // visible skip their tick.
                    if (visuals != null) for(int i=0;i<visuals.Length;i++){ if(!visuals[i].SetVisible(true))continue; visuals[i].Tick(flock.agents[i],nav,Time.deltaTime,PhotonNetwork.Time); }
                    UpdateHold(); ApplyReleaseEffects(); message = "Crocodiles patrol the pools";
                }
                else { ReleaseLocal(); message = "Waiting for host crocodiles"; }
                ReportNow();
            }
            catch (Exception e) { Fail(e); }
        }

        List<Person> People()
        {
            // ViewIDs currently targeted by a Drag agent, used to flag each person as captured.
            var held = new HashSet<int>(flock.agents.Where(a => a.mode == Mode.Drag).Select(a => a.target));
            var result = new List<Person>();
            foreach (var c in Character.AllCharacters)
            {
                // Positions are in terrain-local space. A character is skipped when the grid index
                // or a snap within 5 returns a negative result.
                if(!Eligible(c))continue; var p=Point(terrain.InverseTransformPoint(Feet(c))); if(nav.Index(p)<0||nav.Snap(p,5)<0)continue;
                var m=c.refs.movement;
                // Speed includes the sprint multiplier, so it is the running pace.
                result.Add(new Person{id=c.photonView.ViewID,pos=p,speed=MovementPace.Normal(m.movementForce,m.drag,Time.fixedDeltaTime,m.sprintMultiplier),captured=held.Contains(c.photonView.ViewID)});
            }
            // runSpeed reports the first person's pace only, and 0 when nobody qualifies.
            bodyCount=result.Count; runSpeed=result.Count>0?result[0].speed:0;
            var local=Character.localCharacter; if(Eligible(local)){var m=local.refs.movement;walkSpeed=WalkingSpeed(m.movementForce,m.drag,Time.fixedDeltaTime);sprintMultiplier=m.sprintMultiplier;}
            return result;
        }
        void HostTick(float dt)
        {
            // Expired temporary obstacles are dropped before agents plan with Clear.
            obstacles.Expire(PhotonNetwork.Time);
            var people=People();
            foreach(var a in flock.agents)
            {
                var previous=a.mode; var serial=a.serial;
                // Clear serves as the line-of-sight test. Attached confirms that the target has
                // acknowledged this agent's current grab serial.
                Brain.Tick(a,people,nav,rules,PhotonNetwork.Time,dt,random,Clear,id=>Attached(id,a));
                // Any mode change zeroes nextPublish, forcing an immediate publish.
                if(previous!=a.mode)nextPublish=0; if(previous!=a.mode||serial!=a.serial)Logger.LogInfo("Croc "+a.id+" "+previous+" -> "+a.mode+" target="+a.target+" "+a.reason);
                // Captured flags are recomputed after every agent. A player grabbed by one agent
                // in this step is then already captured for the agents ticked after it.
                foreach(var candidate in people)candidate.captured=flock.agents.Any(c=>c.mode==Mode.Drag&&c.target==candidate.id);
            }
            // After all agents step, Brain drops targets that another crocodile already holds and
            // reports their ids for logging.
            foreach(var stale in Brain.DropClaimedTargets(flock.agents))Logger.LogInfo("Croc "+stale+" dropped target: player already grabbed by another crocodile");
        }
        bool Attached(int view,Agent a)
        {
            var c=Character.AllCharacters.FirstOrDefault(x=>Eligible(x)&&x.photonView.ViewID==view);
            // True only when the eligible character with that ViewID has an owner Ack exactly
            // equal to "epoch:agentId:serial". An ack left over from an earlier grab serial or
            // epoch does not count.
            return c!=null&&(c.photonView.Owner.CustomProperties[Ack] as string)==flock.epoch+":"+a.id+":"+a.serial;
        }
        /// <summary>
        /// Reused hit buffer, so at most 96 hits are examined per cast.
        /// </summary>
        readonly RaycastHit[] hits=new RaycastHit[96];
        bool Clear(P from,P to)
        {
            // Both ends are raised 0.75 above the terrain-local points and converted to world
            // space. Segments shorter than 0.002 count as clear without casting.
            var a=terrain.TransformPoint(Vec(from)+Vector3.up*.75f); var b=terrain.TransformPoint(Vec(to)+Vector3.up*.75f); var d=b-a; float L=d.magnitude; if(L<.002)return true;
            // A 0.29-radius sphere is swept along the segment. The mask ~4 excludes layer 2, and
            // triggers are ignored.
            int n=Physics.SphereCastNonAlloc(a,.29f,d/L,hits,L,~4,QueryTriggerInteraction.Ignore);
            // The first solid hit not belonging to a body part, character or item blocks the path.
            // It is counted, recorded for the report and marked in obstacle memory at its
            // terrain-local point.
            for(int i=0;i<n;i++){var c=hits[i].collider;if(c&&!c.isTrigger&&!c.GetComponentInParent<Bodypart>()&&!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<Item>()){var p=Point(terrain.InverseTransformPoint(hits[i].point));collisionBlocks++;lastObstacle=c.name+" at "+p.x.ToString("F1")+","+p.y.ToString("F1")+","+p.z.ToString("F1");obstacles.Mark(p,from,PhotonNetwork.Time);return false;}}
            return true;
        }
        /// <summary>
        /// Starts at -1, so unless RunData.Revision is -1 the first ready Update reloads data even
        /// though Awake already did. The event copy is tried before the room property, and each
        /// accepted candidate replaces the flock.
        /// </summary>
        int dataRevision=-1; void ReadShared(){ ReadCandidate(streamedRaw,"event"); ReadCandidate(PhotonNetwork.CurrentRoom.CustomProperties[Key] as string,"room"); }
        void ReadCandidate(string raw,string source)
        {
            // Empty or already-applied raw text is ignored, which also skips the host's own
            // published snapshot.
            if(string.IsNullOrEmpty(raw)||raw==lastRaw)return;
            // A non-null reason means rejection. A null snapshot with no reason is ignored without
            // logging.
            string reason; Flock snapshot=CrocodileSnapshot.Candidate(raw,flock,protocol,SharedWorld.Online?SharedWorld.Epoch:null,PhotonNetwork.MasterClient.ActorNumber,nav,out reason);
            if(reason!=null){RejectSnapshot(source+": "+reason);return;}
            if(snapshot==null)return;
            // A new epoch discards visuals so they are rebuilt for the new agents.
            if(flock!=null && flock.epoch!=snapshot.epoch)ClearVisuals();
            flock=snapshot;lastRaw=raw;snapshotSource=source;acceptedSnapshots++;lastSnapshotRejection="";
        }
        void RejectSnapshot(string reason)
        {
            // Repeated identical reasons are counted and logged once until a different reason or
            // an acceptance resets lastSnapshotRejection.
            if(lastSnapshotRejection==reason)return;
            lastSnapshotRejection=reason;rejectedSnapshots++;Logger.LogWarning("Crocodile snapshot rejected: "+reason);
        }
        void Publish()
        {
            // Owner and timestamp are restamped on every publish; FixedUpdate treats a snapshot
            // older than 2 seconds as stale.
            flock.owner=PhotonNetwork.LocalPlayer.ActorNumber; flock.at=PhotonNetwork.Time;
            byte[] payload=CrocodileSnapshot.Encode(flock); string raw=CrocodileSnapshot.Room(payload);
            // The fingerprint covers mode, target, serial and release serial of every agent. Any
            // change marks the publish as urgent.
            string fingerprint=string.Join("|",flock.agents.Select(a=>a.mode+":"+a.target+":"+a.serial+":"+a.releaseSerial));
            bool urgent=fingerprint!=lastTransition; lastTransition=fingerprint;
            if(SharedWorld.Online)SharedWorld.Emit("crocodiles",new object[]{payload},urgent);
            // The room property is written when offline, when urgent, or at least every 2 s as a
            // recovery copy for clients that missed events.
            if(!SharedWorld.Online||urgent||Time.unscaledTime>=nextRecovery){nextRecovery=Time.unscaledTime+2;PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{Key,raw}});}
            lastRaw=raw;publishedSnapshots++;snapshotSource="host";
        }
        void OnShared(string kind,string id,object[] data)
        {
            if(kind!="crocodiles")return;
            byte[] payload;
            // Anything other than a single byte array within MaximumBytes is rejected. A valid
            // payload is only stored here and is parsed by ReadShared on the next Update.
            if(data==null||data.Length!=1||(payload=data[0] as byte[])==null||payload.Length>CrocodileSnapshot.MaximumBytes){RejectSnapshot("event: invalid payload");return;}
            receivedSnapshots++;streamedRaw=CrocodileSnapshot.Room(payload);
        }

        void PauseVisuals()
        {
            // Without terrain everything is disposed. With terrain, visuals are hidden but kept
            // for resuming.
            if(!terrain){ClearVisuals();return;}
            ReleaseLocal();
            if(visuals!=null)foreach(var v in visuals)if(v!=null)v.SetVisible(false);
        }
        void EnsureVisuals()
        {
            // If any visual is null or no longer live, the whole set is rebuilt.
            if(visuals!=null){if(visuals.All(v=>v!=null&&v.Live))return;ClearVisuals();}
            // Falls back to scanning all loaded shaders when Shader.Find misses. A missing shader
            // throws, which Update routes to Fail.
            var shader=Shader.Find("MilaLio/TwistedTreeLit"); if(!shader)shader=Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s=>s.name=="MilaLio/TwistedTreeLit");
            if(!shader)throw new Exception("Authored tree shader missing; load the current MilaLio bundle");
            // The noise texture comes from the first loaded material using that shader with a
            // _NoiseTex property, or null if none exists.
            var mat=Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m=>m.shader==shader&&m.HasProperty("_NoiseTex")); var noise=mat?mat.GetTexture("_NoiseTex"):null;
            visuals=flock.agents.Select(a=>new CrocVisual(terrain,a.id,model,shader,noise)).ToArray();
        }
        void UpdateHold()
        {
            // The captor is the first Drag agent targeting the local player's ViewID.
            var local=Character.localCharacter; var captor=Eligible(local)?flock.agents.FirstOrDefault(a=>a.mode==Mode.Drag&&a.target==local.photonView.ViewID):null;
            if(captor==null){ReleaseLocal();return;}
            // A hold for a different agent, serial or epoch, or one no longer valid, is dropped,
            // and a new one may be created below in the same call.
            if(hold!=null&&(!hold.Valid||hold.agent!=captor.id||hold.serial!=captor.serial||hold.epoch!=flock.epoch))ReleaseLocal();
            // A hold starts only when the feet are within 3.3 units of the captor's mouth in
            // terrain-local space. The ack it sets is what Attached on the host waits for.
            if(hold==null){var p=terrain.InverseTransformPoint(Feet(local)); if(Vector3.Distance(p,Vec(Brain.Mouth(captor)))>3.3f)return; hold=new LegHold(local,captor,flock.epoch); SetAck(flock.epoch+":"+captor.id+":"+captor.serial); Logger.LogInfo("Local leg caught by crocodile "+captor.id+"; movement/jump inputs remain enabled");}
        }
        void ApplyReleaseEffects()
        {
            var local=Character.localCharacter; if(!Eligible(local))return;
            foreach(var a in flock.agents){
                float duration;
                // Each agent is offered to the receipt store with the local ViewID; only a granted
                // receipt yields a duration.
                if(!releaseReceipts.Take(flock.epoch,a,local.photonView.ViewID,PhotonNetwork.Time,rules.releaseKnockdownSeconds,out duration))continue;
                recoveryUntil=PhotonNetwork.Time+duration;recoveryView=local.photonView.ViewID;recoveryEpoch=flock.epoch;
                // The fall is sent to all clients, and fall damage is capped for half a second
                // longer than the knockdown.
                local.photonView.RPC("RPCA_Fall",RpcTarget.All,new object[]{duration,0f});local.refs.movement.CapFallDamage(0,duration+.5f);
                Logger.LogInfo("Croc "+a.id+" nest release: native knockdown "+duration.ToString("F2")+"s, receipt="+a.releaseSerial);
            }
        }
        void MaintainRecovery()
        {
            // For example, with recoveryUntil 105 and network time 102, fallSeconds is kept at 3
            // or more.
            double remaining=recoveryUntil-PhotonNetwork.Time; if(remaining<=0)return;
            var local=Character.localCharacter;
            // The recovery window is cancelled outright if the flock epoch, the local character or
            // compatibility changes.
            if(!ready||!Active||!compatible||flock==null||flock.epoch!=recoveryEpoch||!Eligible(local)||local.photonView.ViewID!=recoveryView){recoveryUntil=0;return;}
            local.data.fallSeconds=Mathf.Max(local.data.fallSeconds,(float)remaining);
        }
        void FixedUpdate()
        {
            try
            {
                MaintainRecovery();
                if(hold==null)return;
                // The hold is released when the snapshot timestamp is more than 2 s behind network
                // time.
                if(!ready||!Active||!compatible||flock==null||!hold.Valid||!PhotonNetwork.InRoom||PhotonNetwork.Time-flock.at>2){ReleaseLocal();return;}
                // The captor must still match agent id and serial and still be dragging.
                var captor=flock.agents.FirstOrDefault(a=>a.id==hold.agent&&a.serial==hold.serial&&a.mode==Mode.Drag);
                if(captor==null){ReleaseLocal();return;}
                // The mouth is converted back to world space each physics step before pulling the
                // feet toward it.
                hold.Tick(terrain.TransformPoint(Vec(Brain.Mouth(captor))),Time.fixedDeltaTime);
            }
            catch(Exception e){Fail(e);}
        }
        /// <summary>
        /// Only writes while in a room.
        /// </summary>
        void SetAck(string value){if(PhotonNetwork.InRoom)PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{{Ack,value}});}
        /// <summary>
        /// Disposes the hold and sets Ack to null whenever one is present. ClearVisuals releases
        /// the hold first, then disposes every visual.
        /// </summary>
        void ReleaseLocal(){if(hold!=null){hold.Dispose();hold=null;Logger.LogInfo("Local leg released");}if(PhotonNetwork.InRoom&&PhotonNetwork.LocalPlayer.CustomProperties[Ack]!=null)SetAck(null);}        void ClearVisuals(){ReleaseLocal(); if(visuals!=null)foreach(var v in visuals)v.Dispose(); visuals=null;}
        /// <summary>
        /// Fail clears ready, which stops Update; FixedUpdate keeps running but exits through the
        /// ready checks. The report is forced past its throttle.
        /// </summary>
        void Reset(){recoveryUntil=0;ClearVisuals();terrain=null;flock=null;lastRaw=null;streamedRaw=null;lastTransition=null;wasMaster=false;bodyCount=0;message="Waiting for MilaLio";}        void Fail(Exception e){error=e.ToString();ready=false;ClearVisuals();Logger.LogError(error);ReportNow(true);}
        /// <summary>
        /// Serialized with JsonUtility for diagnostics. poolMovementMultiplier is a fixed report
        /// value not used elsewhere in this class.
        /// </summary>
        [Serializable]sealed class Report {public string version=Version,utc,error,message,protocol,epoch;public bool ready,active,compatible,host,holdingLocalPlayer;public int nests,players,localCapturedBy=-1,temporaryBlockedCells,collisionBlocks;public string lastObstacle;public float normalWalkSpeed,normalRunningSpeed,nativeSprintMultiplier,poolMovementMultiplier=.5f,postReleaseRecoveryRemaining,nativeFallSeconds;public Rules rules;public Agent[] crocodiles;public int receivedSnapshots,acceptedSnapshots,rejectedSnapshots,publishedSnapshots,visualCount;public string snapshotSource,lastSnapshotRejection;}
        /// <summary>
        /// Reports only when periodic diagnostics are enabled, at most every 2 s unless forced. The
        /// last-active copy is written only while terrain is active, and write errors are logged as
        /// warnings.
        /// </summary>
        string message = "Waiting for MilaLio"; float nextReport,nextScan,nextPublish; double lastTick; int bodyCount; float walkSpeed,runSpeed,sprintMultiplier;readonly ReleaseReceipts releaseReceipts=new ReleaseReceipts();double recoveryUntil;int recoveryView;string recoveryEpoch;void ReportNow(bool force=false){ if(!RuntimeDiagnostics.PeriodicSnapshots)return; if(!force&&Time.unscaledTime<nextReport)return;nextReport=Time.unscaledTime+2;try{ string j=JsonUtility.ToJson(new Report{utc=DateTime.UtcNow.ToString("O"),error=error,message=message,protocol=protocol,epoch=flock?.epoch,ready=ready,active=Active,compatible=compatible,host=PhotonNetwork.IsMasterClient,holdingLocalPlayer=hold!=null,nests=flock!=null?flock.agents.Length:0,players=bodyCount,normalWalkSpeed=walkSpeed,normalRunningSpeed=runSpeed,nativeSprintMultiplier=sprintMultiplier,postReleaseRecoveryRemaining=(float)Math.Max(0,recoveryUntil-PhotonNetwork.Time),nativeFallSeconds=Eligible(Character.localCharacter)?Character.localCharacter.data.fallSeconds:0,localCapturedBy=hold!=null?hold.agent:-1,temporaryBlockedCells=obstacles!=null?obstacles.Count:0,collisionBlocks=collisionBlocks,lastObstacle=lastObstacle,receivedSnapshots=receivedSnapshots,acceptedSnapshots=acceptedSnapshots,rejectedSnapshots=rejectedSnapshots,publishedSnapshots=publishedSnapshots,visualCount=visuals!=null?visuals.Length:0,snapshotSource=snapshotSource,lastSnapshotRejection=lastSnapshotRejection,rules=rules,crocodiles=flock!=null?flock.agents:null},true); File.WriteAllText(Path.Combine(folder,"crocodile-runtime-state.json"),j);if(Active)File.WriteAllText(Path.Combine(folder,"crocodile-last-active.json"),j);}catch(Exception e){Logger.LogWarning(e.Message);} }
        /// <summary>
        /// Unsubscribes first so no event arrives mid-teardown. The master clears the room snapshot
        /// on the way out.
        /// </summary>
        void OnDestroy() { SharedWorld.Message-=OnShared;ready=false;ClearVisuals(); if(PhotonNetwork.InRoom&&PhotonNetwork.IsMasterClient&&PhotonNetwork.CurrentRoom.CustomProperties[Key]!=null)PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{Key,null}}); }
        /// <summary>
        /// Shared generator for nest shuffling, population choice and agent decisions.
        /// </summary>
        private readonly System.Random random = new System.Random();
    }
}
