/*
 * Runs a host-driven lightning and tree-discharge simulation over an authored forest and keeps
 * every player's view of it in step. Awake loads validated settings and an embedded tree catalog
 * and builds a protocol string that all players must share. Each frame, Update finds the forest
 * and tracks its moving geometry. The master client then runs HostTick to schedule strikes and
 * fire discharges at players, and publishes a snapshot of its state. Other clients read that
 * snapshot, draw it through StormVisuals, and apply discharge offers addressed to them. They
 * acknowledge each offer through a player property, which the host reads to resolve the grant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using MilaLio;
using MilaLioSolo;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace MilaLioLightning {
[BepInPlugin(Id, "Mivanix Lightning", Version)]
[BepInDependency("local.peak.milalio.electrical", "0.1.5")][BepInDependency("local.peak.milalio.solo", "0.5.0")]
[DefaultExecutionOrder(1000)]
public sealed class StormTrial : BaseUnityPlugin{
 /// <summary>
 /// Keys for custom properties: ProtocolKey on each player advertises its protocol string, StateKey
 /// on the room holds the latest encoded snapshot, and AckKey on each player holds that player's
 /// last discharge acknowledgement.
 /// </summary>
 public const string Id="local.peak.milalio.lightning",Version="1.0.0";const string ProtocolKey="PF_LProtocol",StateKey="PF_LState",AckKey="PF_LAck";
 /// <summary>
 /// These private instance flags of ElectricalTrial are read by reflection. If any field is not
 /// found, its FieldInfo is null and ElectricalReady returns false for everyone, so no discharge is
 /// ever granted.
 /// </summary>
 static readonly FieldInfo electricalReady=typeof(ElectricalTrial).GetField("ready",BindingFlags.Instance|BindingFlags.NonPublic),electricalFailed=typeof(ElectricalTrial).GetField("failed",BindingFlags.Instance|BindingFlags.NonPublic),electricalCompatible=typeof(ElectricalTrial).GetField("compatible",BindingFlags.Instance|BindingFlags.NonPublic);
 /// <summary>
 /// Defaults for a settings object; Awake replaces the whole object with the settings JSON and
 /// rejects it if any value falls outside its allowed range.
 /// </summary>
 [Serializable] public sealed class Settings{public float firstStrikeDelay=12f,minInterval=25f,maxInterval=45f,warningSeconds=1.2f,chargePerStrike=.5f,treeCapacity=1f,transferAmount=.1f,transferInterval=8f,transferRadius=8f,grantLifetime=4f,effectsDistance=60f,initialChargedFraction=.1f,initialTreeCharge=.5f;public bool automatic=true,reducedFlashes=false;}
 [Serializable] public sealed class Catalog{public int version,treeCount;public string biomeId,bundleSha256;public Variant[] variants;}
 [Serializable] public sealed class Variant{public int id;public Segment[] segments;public Anchor[] anchors;public Vector3 strike;}
 [Serializable] public sealed class Segment{public Vector3 a,b;}
 [Serializable] public sealed class Anchor{public Vector3 p,normal;public int ring,side;}
 /// <summary>
 /// Runtime view of one authored tree: strike, segments and field bounds are world-space copies of
 /// the variant's local data, refreshed when the tree moves. DisplayCharge adds the tree's stored
 /// charge to the amounts of its pending grants, so charge already promised to a player still
 /// counts toward the tree.
 /// </summary>
 public sealed class Tree{public int id;public Transform root;public Variant variant;public Vector3 strike;public Segment[] segments;public Renderer foliage;public Matrix4x4 cachedMatrix;public float fieldBottom,fieldTop;public float DisplayCharge(SharedState s){return s.charges[id]+s.grants.Where(g=>g.tree==id).Sum(g=>g.amount);}}
 /// <summary>
 /// Snapshot of counters and current state that Report serializes to the diagnostics JSON file.
 /// </summary>
 [Serializable] sealed class Status{public string utc,version,message,error,epoch,transferStatus;public bool ready,compatible,master,inRun,inside,automatic,visualsReady;public int trees,chargedTrees,warningTree,lastTree,lastActor,strikes,pendingGrants,transferTree;public float totalReservoir,reservedCharge,localCharge,transferRadius,transferDistance,transferAmountPoints,transferInterval,transferRemaining,treeChargePoints,fieldBottom,fieldTop;public double nextStrikeAt,now;public Vector3 localPosition;public int receivedOffers,appliedOffers,declinedOffers,retriedOffers,acknowledgedOffers,receivedSnapshots,acceptedSnapshots,rejectedSnapshots,shownTransferCount;public string snapshotRejection;}
 Settings settings;Catalog catalog;Tree[] trees;Transform root,floor;SharedState shared;StormVisuals visuals;
 string message="Waiting for the custom forest",streamedRaw,lastRaw,error,lastEpoch,lastStateSignature,protocol,catalogHash,folder;
 bool ready,compatible,master,localInside;float nextPoll,nextTick,nextRecovery,nextReport,transferDistance=-1;int transferTree=-1,lastStrike=-1;string transferStatus="Waiting for forest",lastTransferLog;double lastHostStep;
 readonly System.Random random=new System.Random();readonly RaycastHit[] hits=new RaycastHit[96];
 /// <summary>
 /// offers maps a grant sequence number to the latest offer seen for it. nextOffer holds the host's
 /// next resend time per sequence. waitingOffers remembers the last wait reason logged per
 /// sequence, so each reason is logged only once. shownTransfers holds the sequences whose
 /// discharge effect has already been drawn.
 /// </summary>
 readonly DischargeReceiver receiver=new DischargeReceiver();readonly Dictionary<int,DischargeOffer> offers=new Dictionary<int,DischargeOffer>();readonly Dictionary<int,double> nextOffer=new Dictionary<int,double>();readonly Dictionary<int,string> waitingOffers=new Dictionary<int,string>();readonly HashSet<int> shownTransfers=new HashSet<int>();
 string offersEpoch,snapshotRejection;int receivedOffers,appliedOffers,declinedOffers,retriedOffers,acknowledgedOffers,receivedSnapshots,acceptedSnapshots,rejectedSnapshots,shownTransferCount;
 /// <summary>
 /// Returns the SHA-256 digest as 64 uppercase hex digits with the dashes from BitConverter
 /// removed.
 /// </summary>
 public static string Sha(byte[] data){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","");}
 void Awake(){
  // Exposes tree charge to other code: the delegate gives 0 when there is no shared state or the
  // index is outside the charges array.
  ItemTreeAPI.ChargeAt=i=>shared==null||shared.charges==null||i<0||i>=shared.charges.Length?0:shared.charges[i];
  folder=Path.Combine(Application.persistentDataPath,"MilaLioLightning");Directory.CreateDirectory(folder);
  try{
   settings=JsonUtility.FromJson<Settings>(Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Info.Location),"MilaLioLightning.settings.json"))));
   // Some bounds depend on other settings: maxInterval may not be below minInterval, treeCapacity
   // may not be below chargePerStrike, and initialTreeCharge may not exceed treeCapacity. Any
   // failure throws, so Fail leaves the plugin stopped.
   if(settings==null||!Valid(settings.firstStrikeDelay,1,300)||!Valid(settings.minInterval,3,600)||!Valid(settings.maxInterval,settings.minInterval,900)||!Valid(settings.warningSeconds,.3f,5)||!Valid(settings.chargePerStrike,.01f,5)||!Valid(settings.treeCapacity,settings.chargePerStrike,10)||!Valid(settings.transferAmount,.001f,1)||!Valid(settings.transferInterval,.3f,60)||!Valid(settings.transferRadius,.5f,10)||!Valid(settings.grantLifetime,1,15)||!Valid(settings.effectsDistance,20,150)||!Valid(settings.initialChargedFraction,0,1)||!Valid(settings.initialTreeCharge,0,settings.treeCapacity))throw new Exception("Invalid lightning settings.");
   using(var s=typeof(StormTrial).Assembly.GetManifestResourceStream("MilaLioLightning.TreeCatalog.bin")){
    if(s==null)throw new Exception("Missing binary authored tree catalog.");
    // The hash is taken over the raw embedded bytes before parsing, so it identifies the exact
    // catalog file and is later compared against snapshots and put into the protocol string.
    using(var mem=new MemoryStream()){s.CopyTo(mem);var data=mem.ToArray();catalogHash=Sha(data);var loaded=TreeCatalogData.Read(data);
     catalog=new Catalog{version=loaded.version,treeCount=loaded.treeCount,biomeId=loaded.biomeId,bundleSha256=loaded.bundleSha256,variants=loaded.variants.Select(v=>new Variant{id=v.id,strike=Vector(v.strike),segments=v.segments.Select(sg=>new Segment{a=Vector(sg.a),b=Vector(sg.b)}).ToArray(),anchors=v.anchors.Select(a=>new Anchor{p=Vector(a.p),normal=Vector(a.normal),ring=a.ring,side=a.side}).ToArray()}).ToArray()};
    }
   }
   // Only a catalog with version 1, a treeCount of 76 and exactly 12 variants is accepted.
   // FindRoot relies on the variant count to map tree indices to variants.
   if(catalog==null||catalog.version!=1||catalog.treeCount!=76||catalog.variants==null||catalog.variants.Length!=12)throw new Exception("Unexpected authored tree catalog.");
   Log("catalog-loaded",catalog.treeCount+" source templates; "+catalog.variants.Length+" variants; binary="+catalogHash);
   // The protocol string joins a fixed prefix with the first 12 hex digits of the hashes of the
   // settings JSON and of the catalog. Any difference in settings or catalog between players
   // therefore makes the compatibility check in Update fail.
   protocol="0.3.3:"+Sha(Encoding.UTF8.GetBytes(JsonUtility.ToJson(settings))).Substring(0,12)+":"+catalogHash.Substring(0,12);
   // Subscription and ready are set last, so a failure anywhere above leaves the plugin inert and
   // never listening.
   SharedWorld.Message+=OnShared;ready=true;
   Log("started","Independent lightning; first="+settings.firstStrikeDelay+"s intervals="+settings.minInterval+".."+settings.maxInterval+"s; tree="+settings.chargePerStrike+" cap="+settings.treeCapacity+" burst="+settings.transferAmount+" every="+settings.transferInterval+"s radius="+settings.transferRadius+"; no rain dependency.");
  }catch(Exception e){Fail(e);}
 }
 static Vector3 Vector(TreeCatalogData.Point p)=>new Vector3(p.x,p.y,p.z);
 /// <summary>
 /// Valid also rejects NaN and infinity through StormModel.Finite. InRun treats the run as active
 /// only while the scene named WilIsland is loaded.
 /// </summary>
 static bool Valid(float v,float min,float max)=>StormModel.Finite(v)&&v>=min&&v<=max;static bool InRun()=>SceneManager.GetSceneByName("WilIsland").isLoaded;
 /// <summary>
 /// The root counts as active only while both transforms still exist, the floor is active in the
 /// hierarchy, and the trees have been loaded.
 /// </summary>
 bool ActiveRoot=>root&&floor&&floor.gameObject.activeInHierarchy&&trees!=null;
 void Update(){if(!ready)return;try{
  if(!PhotonNetwork.InRoom){ResetLocal();Report();return;}
  // Compatibility requires the shared-world layer to be ready and every active player to advertise
  // exactly this client's protocol string. Inactive players are ignored.
  Advertise();compatible=SharedWorld.Ready&&PhotonNetwork.PlayerList.Where(p=>!p.IsInactive).All(p=>p.CustomProperties[ProtocolKey] is string r&&r==protocol);
  if(!InRun()){
   // Outside a run, the master clears the room snapshot so a later run does not start from stale
   // state.
   if(PhotonNetwork.IsMasterClient&&PhotonNetwork.CurrentRoom.CustomProperties[StateKey]!=null)PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{StateKey,null}});
   ResetLocal();Report();return;
  }
  // FindRoot is polled once per second, because it walks the scene. Geometry is refreshed every
  // frame, but only trees whose matrix changed are recomputed.
  if(Time.unscaledTime>=nextPoll){nextPoll=Time.unscaledTime+1;FindRoot();}if(ActiveRoot)RefreshGeometry();
  var local=Character.localCharacter;localInside=ActiveRoot&&Eligible(local)&&OnBiome(local);
  // Non-masters always read incoming state, and a master reads it only until it has state of its
  // own. When this client newly becomes master, lastHostStep is reset to now, so the first
  // HostTick does not count time that passed before it became master.
  var amMaster=PhotonNetwork.IsMasterClient;if(!amMaster||shared==null)ReadShared();if(amMaster&&!master)lastHostStep=PhotonNetwork.Time;master=amMaster;
  // A master with no state creates a fresh state. It reuses the shared-world epoch when that layer
  // is online, and otherwise uses a new GUID. Initial charges come from the run seed, every tree's
  // transfer timer starts full, and the state is published at once.
  if(compatible&&ActiveRoot&&master&&shared==null){shared=new SharedState{epoch=SharedWorld.Online?SharedWorld.Epoch:Guid.NewGuid().ToString("N"),protocol=protocol,catalog=catalogHash,owner=PhotonNetwork.LocalPlayer.ActorNumber,charges=StormModel.InitialCharges(trees.Length,RunData.Seed,settings.initialChargedFraction,settings.initialTreeCharge),transferRemaining=Enumerable.Repeat(settings.transferInterval,trees.Length).ToArray(),transferOccupied=new bool[trees.Length],automatic=settings.automatic};Publish();}
  if(!compatible){message="Waiting for matching lightning trial on all players";if(visuals!=null)visuals.Clear();Report();return;}
  if(ActiveRoot&&visuals==null)visuals=new StormVisuals(root,settings);
  if(shared!=null){
   // A new epoch invalidates every offer and every shown effect from the previous one, because
   // sequence numbers may repeat across epochs.
   if(offersEpoch!=shared.epoch){offersEpoch=shared.epoch;offers.Clear();shownTransfers.Clear();waitingOffers.Clear();}
   QueueSnapshotOffers();
   if(master&&ActiveRoot&&Time.unscaledTime>=nextTick){nextTick=Time.unscaledTime+.2f;HostTick();}
   // On an epoch change, lastStrike is set to the current serial, so a strike that happened before
   // this client adopted the state is not replayed.
   if(ActiveRoot){if(visuals==null)visuals=new StormVisuals(root,settings);if(lastEpoch!=shared.epoch){lastEpoch=shared.epoch;lastStrike=shared.serial;}
    var now=PhotonNetwork.Time;
    // A strike is drawn only when the serial advanced and it happened less than 0.9 s ago, so a
    // late snapshot does not show an old flash.
    if(shared.serial!=lastStrike){lastStrike=shared.serial;if(shared.lastTree>=0&&now-shared.lastStrikeAt<.9)visuals.Strike(trees[shared.lastTree],shared.serial);}
    // Each burst is drawn when its time falls within the window from 0.1 s ahead of now to 1 s
    // old. For example, a burst at 50.0 is shown between times 49.9 and 51.0. ShowTransfer draws
    // each sequence only once.
    foreach(var x in shared.bursts)if(now-x.at<1&&now-x.at>=-.1)ShowTransfer(x);visuals.Tick(trees,shared,localInside?local:null,now);
   }
   else if(visuals!=null)visuals.Clear();
  }
  // Offers are processed even when there is no shared state, because solo and reliable offers may
  // already be queued.
  ProcessOffers(local);
  message=!ActiveRoot?"Waiting for custom forest":shared==null?"Waiting for host lightning state":!localInside?"Lightning affects the custom forest":shared.warningTree>=0?"Lightning is gathering at tree "+shared.warningTree.ToString("D3"):"Charged trees fire timed discharges at nearby players";
  Report();
 }catch(Exception e){Fail(e);}}
 /// <summary>
 /// Drops all per-run state and disposes the visuals. Update calls it when the client is out of a
 /// room or out of a run.
 /// </summary>
 void ResetLocal(){offers.Clear();nextOffer.Clear();shownTransfers.Clear();offersEpoch=null;root=null;floor=null;trees=null;shared=null;lastRaw=lastEpoch=streamedRaw=lastStateSignature=null;master=false;localInside=false;message="Waiting for a run";if(visuals!=null){visuals.Dispose();visuals=null;}}
 /// <summary>
 /// Writes the player property only when it is missing or different, which avoids a network update
 /// every frame.
 /// </summary>
 void Advertise(){if(!(PhotonNetwork.LocalPlayer.CustomProperties[ProtocolKey]is string r)||r!=protocol)PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{{ProtocolKey,protocol}});}
 /// <summary>
 /// Both the streamed event and the room property are offered as candidates. The streamed one is
 /// checked first, and either may replace shared.
 /// </summary>
 void ReadShared(){if(trees==null)return;ReadCandidate(streamedRaw);ReadCandidate(PhotonNetwork.CurrentRoom.CustomProperties[StateKey]as string);}
 void ReadCandidate(string raw){
  // A raw string equal to the last accepted one is skipped. LightningSnapshot.Candidate validates
  // the raw state against the current state, protocol, catalog hash, expected epoch, current
  // master actor, tree count, capacity and transfer interval.
  if(string.IsNullOrEmpty(raw)||raw==lastRaw)return;string reason;var candidate=LightningSnapshot.Candidate(raw,shared,protocol,catalogHash,SharedWorld.Online?SharedWorld.Epoch:null,PhotonNetwork.MasterClient.ActorNumber,trees.Length,settings.treeCapacity,settings.transferInterval,out reason);
  if(reason!=null){
   // A rejection is counted and logged only when its reason differs from the previous rejection,
   // so a snapshot that keeps failing the same way is logged once.
   if(snapshotRejection!=reason){snapshotRejection=reason;rejectedSnapshots++;Log("snapshot-rejected",reason);}return;
  }
  // A null candidate without a reason leaves the current state unchanged.
  if(candidate==null)return;shared=candidate;lastRaw=raw;acceptedSnapshots++;snapshotRejection="";
 }
 void Publish(){shared.owner=PhotonNetwork.LocalPlayer.ActorNumber;shared.snapshotAt=PhotonNetwork.Time;shared.snapshotSerial++;
  var bytes=LightningSnapshot.Encode(shared,trees.Length,settings.treeCapacity,settings.transferInterval);var raw=LightningSnapshot.Room(bytes);
  // The signature covers only the strike serial, grant serial, warning tree, automatic flag and
  // pending grant sequences, so charges and timers changing alone do not count as a state change.
  // The room property is written when offline, on such a change, or at most every 2 s as recovery.
  // With HostTick publishing every 0.2 s and nothing changing, the property is rewritten about
  // once per 2 s.
  string signature=shared.serial+":"+shared.grantSerial+":"+shared.warningTree+":"+shared.automatic+":"+string.Join(",",shared.grants.Select(g=>g.seq));bool stateChanged=signature!=lastStateSignature;lastStateSignature=signature;if(SharedWorld.Online)SharedWorld.Emit("lightning",new object[]{bytes,shared.snapshotAt},stateChanged);if(!SharedWorld.Online||stateChanged||Time.unscaledTime>=nextRecovery){nextRecovery=Time.unscaledTime+2f;PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable{{StateKey,raw}});}lastRaw=raw;}
 /// <summary>
 /// Snapshot events of up to 65536 bytes are stored as streamedRaw and only parsed on the next
 /// Update through ReadShared. Discharge packets are decoded against the shared-world epoch and the
 /// tree count, and invalid ones are logged and dropped.
 /// </summary>
 void OnShared(string kind,string id,object[] data){if(kind=="lightning"&&data!=null&&data.Length==2&&data[0]is byte[]bytes&&bytes.Length<=65536){receivedSnapshots++;streamedRaw=LightningSnapshot.Room(bytes);}
  else if(kind=="tree-discharge"&&trees!=null){var offer=DischargeWire.Read(data,SharedWorld.Epoch,trees.Length,settings.treeCapacity);if(offer==null){Log("offer-rejected","invalid discharge packet");return;}receivedOffers++;QueueOffer(offer,"reliable");}}
 void QueueOffer(DischargeOffer offer,string source){
  // An offer must belong to the current epoch: the shared-world epoch when online, otherwise the
  // epoch of local state. If there is no state, expected is null.
  string expected=SharedWorld.Online?SharedWorld.Epoch:shared?.epoch;
  if(offer.epoch!=expected)return;
  if(offersEpoch!=expected){offersEpoch=expected;offers.Clear();shownTransfers.Clear();}
  // A repeated sequence number overwrites the stored offer but is logged only the first time.
  bool isNew=!offers.ContainsKey(offer.grant.seq);offers[offer.grant.seq]=offer;
  if(isNew)Log("offer-received","epoch="+expected+" seq="+offer.grant.seq+" actor="+offer.grant.actor+" view="+offer.grant.view+" tree="+offer.grant.tree+" source="+source);
 }
 /// <summary>
 /// Rebuilds offers from the snapshot, so a client that missed the reliable event still learns of
 /// each grant. A grant without a matching burst is skipped.
 /// </summary>
 void QueueSnapshotOffers(){
  foreach(var grant in shared.grants){
   var hit=shared.bursts.FirstOrDefault(b=>b.seq==grant.seq);
   if(hit!=null)QueueOffer(new DischargeOffer{epoch=shared.epoch,grant=grant,hit=hit},"snapshot");
  }
 }
 bool ShowTransfer(TransferStrike hit){
  if(!ActiveRoot||visuals==null||shownTransfers.Contains(hit.seq))return false;
  var observer=Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c=>c&&c.photonView&&c.photonView.ViewID==hit.view);
  // If the visuals decline to draw, the sequence is not recorded, so the next call can try again.
  if(!visuals.TransferStrike(trees[hit.tree],hit,observer))return false;
  shownTransfers.Add(hit.seq);shownTransferCount++;Log("transfer-visual","epoch="+offersEpoch+" seq="+hit.seq+" actor="+hit.actor+" view="+hit.view);return true;
 }
 void FindRoot(){
  // Returns early once trees are loaded. Otherwise it searches the Global children of the Map root
  // in the WilIsland scene for the tree container.
  if(root&&trees!=null)return;var scene=SceneManager.GetSceneByName("WilIsland");var mapRoot=scene.GetRootGameObjects().FirstOrDefault(g=>g.name=="Map");if(!mapRoot)return;var global=mapRoot.transform.Find("Global");if(!global)return;
  foreach(Transform existing in global){
   if(!existing.name.Contains("first-ridge"))continue;
   // The container path is accepted either directly under a first-ridge object or under any of its
   // descendants, including inactive ones.
   var candidate=existing.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees")?existing:existing.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees"));
   if(!candidate)continue;
   // TreeRoster.Count derives the expected number of trees from the child names, and each index
   // must then exist as a three-digit node name.
   var authored=candidate.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees");var nodes=TreeRoster.Count(authored.Cast<Transform>().Select(n=>n.name));var loaded=new Tree[nodes];
   for(int i=0;i<loaded.Length;i++){
    var node=authored.Find("PF_TwistedFan_"+i.ToString("D3"));if(!node)throw new Exception("Authored tree missing: "+i);
    // The variant is the index modulo the variant count, and the trunk mesh name must end with it.
    // With 12 variants, tree 14 uses variant 2 and needs a mesh name ending in _2. A mismatch
    // throws and stops the plugin.
    var mesh=node.Find("TwistedTrunk").GetComponent<MeshFilter>();int v=i%catalog.variants.Length;if(!mesh.sharedMesh.name.EndsWith("_"+v))throw new Exception("Tree geometry/catalog mismatch.");
    var variant=catalog.variants[v];loaded[i]=new Tree{id=i,root=node,variant=variant,strike=node.TransformPoint(variant.strike),foliage=node.Find("FoliageCanopy").GetComponent<Renderer>(),segments=variant.segments.Select(s=>new Segment{a=node.TransformPoint(s.a),b=node.TransformPoint(s.b)}).ToArray()};
   }
   root=candidate;floor=candidate.Find("FloorRoot");trees=loaded;RefreshGeometry();Log("trees-found",loaded.Length+" stable authored trees; catalog="+catalogHash);return;
  }
 }
 /// <summary>
 /// The field spans from transferRadius below the tree root up to 2 above the highest point,
 /// whether the strike point or any segment endpoint. For example, with a root at y 10 and radius 8
 /// the bottom is 2, and with a strike point at 20 and a segment top at 21 the top is 23.
 /// </summary>
 void RefreshGeometry(){foreach(var tree in trees){if(!tree.root)continue;var m=tree.root.localToWorldMatrix;if(m==tree.cachedMatrix)continue;tree.cachedMatrix=m;tree.strike=m.MultiplyPoint3x4(tree.variant.strike);tree.fieldBottom=tree.root.position.y-settings.transferRadius;tree.fieldTop=tree.strike.y+2;for(int i=0;i<tree.segments.Length;i++){tree.segments[i].a=m.MultiplyPoint3x4(tree.variant.segments[i].a);tree.segments[i].b=m.MultiplyPoint3x4(tree.variant.segments[i].b);tree.fieldTop=Mathf.Max(tree.fieldTop,Mathf.Max(tree.segments[i].a.y,tree.segments[i].b.y)+2);}}}
 /// <summary>
 /// A character qualifies only if it is in a valid scene, networked with an owner, alive, and has a
 /// ragdoll with at least one part.
 /// </summary>
 bool Eligible(Character c)=>c&&c.gameObject.scene.IsValid()&&c.photonView&&c.photonView.Owner!=null&&c.data!=null&&!c.data.dead&&c.refs!=null&&c.refs.ragdoll&&c.refs.ragdoll.partList!=null&&c.refs.ragdoll.partList.Count>0;
 /// <summary>
 /// Keeps one character per actor, the first one found, and sorts by actor number so the host's
 /// iteration order is stable.
 /// </summary>
 List<Person> People()=>Resources.FindObjectsOfTypeAll<Character>().Where(c=>Eligible(c)&&OnBiome(c)).Select(c=>new Person{c=c,actor=c.photonView.Owner.ActorNumber,view=c.photonView.ViewID}).GroupBy(p=>p.actor).Select(g=>g.First()).OrderBy(p=>p.actor).ToList();
 /// <summary>
 /// Triggers and colliders belonging to body parts, characters or items are skipped, so the
 /// downward ray finds the ground under a player and not the player or a held object.
 /// </summary>
 bool Ignore(Collider c)=>!c||c.isTrigger||c.GetComponentInParent<Bodypart>()||c.GetComponentInParent<Character>()||c.GetComponentInParent<Item>();
 /// <summary>
 /// Casts down 700 units from just above the character's centre. Mask ~4 leaves out layer 2, the
 /// Ignore Raycast layer. The character is on the biome only when the nearest non-ignored hit is a
 /// collider under the forest root.
 /// </summary>
 bool OnBiome(Character c){int count=Physics.RaycastNonAlloc(c.Center+Vector3.up*.1f,Vector3.down,hits,700,~4,QueryTriggerInteraction.Ignore);float best=float.PositiveInfinity;Collider col=null;for(int i=0;i<count;i++)if(!Ignore(hits[i].collider)&&hits[i].distance<best){best=hits[i].distance;col=hits[i].collider;}return col&&col.transform.IsChildOf(root);}
 /// <summary>
 /// Projects p onto each segment, clamping to its endpoints. For a=(0,0,0), b=(0,4,0) and
 /// p=(1,6,0), t=clamp(24/16)=1, the closest point is (0,4,0) and squared=5. A degenerate segment
 /// uses its start point, and a tree with no segments returns its root with infinite distance.
 /// </summary>
 static Vector3 Closest(Tree tree,Vector3 p,out float squared){squared=float.PositiveInfinity;var best=tree.root.position;foreach(var s in tree.segments){var d=s.b-s.a;float t=d.sqrMagnitude>1e-8f?Mathf.Clamp01(Vector3.Dot(p-s.a,d)/d.sqrMagnitude):0;var c=s.a+d*t;float q=(p-c).sqrMagnitude;if(q<squared){squared=q;best=c;}}return best;}
 int Nearest(Vector3 p,bool charged,out Vector3 contact,out float distance){
  var distances=new double[trees.Length];var candidates=new Vector3[trees.Length];
  // Inactive trees, and uncharged trees when charged is requested, get infinite distance so
  // StormModel.Nearest passes over them.
  for(int i=0;i<trees.Length;i++){var t=trees[i];if(!t.root.gameObject.activeInHierarchy||(charged&&shared.charges[t.id]<=1e-6f))distances[i]=double.PositiveInfinity;else {float q;candidates[i]=Closest(t,p,out q);distances[i]=q;}}
  // When no index is found, contact is zero and distance is infinite.
  int index=StormModel.Nearest(distances);contact=index>=0?candidates[index]:Vector3.zero;distance=index>=0?(float)Math.Sqrt(distances[index]):float.PositiveInfinity;return index;
 }
 bool InField(Tree tree,Vector3 p)=>tree.root&&tree.root.gameObject.activeInHierarchy&&TransferField.Contains(p.x,p.y,p.z,tree.root.position.x,tree.root.position.z,tree.fieldBottom,tree.fieldTop,settings.transferRadius);
 /// <summary>
 /// Uses horizontal distance to the tree root. Trees whose field contains p take precedence, and
 /// among them the closest one is returned and also written to nearest. With includeReserved,
 /// charge promised in pending grants still counts.
 /// </summary>
 int NearestTransfer(Vector3 p,bool includeReserved,out float distance,out int nearest,out string reason){
  double bestSquared=double.PositiveInfinity,fieldSquared=double.PositiveInfinity;int field=-1;nearest=-1;reason="No charged trees";
  foreach(var tree in trees){if(!tree.root||!tree.root.gameObject.activeInHierarchy||(includeReserved?tree.DisplayCharge(shared):shared.charges[tree.id])<=1e-6f)continue;Vector3 r=tree.root.position;double squared=TransferField.HorizontalSquared(p.x,p.z,r.x,r.z);if(squared<bestSquared){bestSquared=squared;nearest=tree.id;}if(InField(tree,p)&&squared<fieldSquared){fieldSquared=squared;field=tree.id;}}
  // The distance is -1 when no tree has charge. Otherwise it is the horizontal distance to the
  // field tree, or to the nearest charged tree when p is in no field.
  distance=double.IsPositiveInfinity(bestSquared)?-1:(float)Math.Sqrt(field>=0?fieldSquared:bestSquared);
  if(field>=0){nearest=field;reason="In range";}
  else if(nearest>=0){var t=trees[nearest];reason=distance>settings.transferRadius?"Outside radius":p.y<t.fieldBottom?"Below field":"Above crown";}
  return field;
 }
 /// <summary>
 /// Only one warning runs at a time. A random person on the biome is picked, and the nearest active
 /// tree is warned whether or not it holds charge. The strike fires warningSeconds later, and
 /// nextStrikeAt is cleared until HostTick reschedules it.
 /// </summary>
 void Warn(List<Person> people){if(shared.warningTree>=0||people.Count==0)return;var p=people[random.Next(people.Count)];float distance;int nearest=Nearest(p.c.Center,false,out _,out distance);if(nearest<0)return;shared.warningTree=nearest;shared.warningActor=p.actor;shared.warningAt=PhotonNetwork.Time+settings.warningSeconds;shared.nextStrikeAt=0;Publish();Log("warning","actor="+p.actor+" nearestTree="+nearest+" distance="+distance.ToString("F2"));}
 void HostTick(){
  // The elapsed time is clamped to between 0 and 0.3 s, so a stall or a clock step cannot advance
  // the transfer timers by more than one short step.
  double now=PhotonNetwork.Time,elapsed=Math.Min(.3,Math.Max(0,now-lastHostStep));lastHostStep=now;var people=People();
  // Grants to players who left or became inactive are abandoned.
  foreach(var grant in shared.grants.ToArray()){var p=PhotonNetwork.PlayerList.FirstOrDefault(x=>x.ActorNumber==grant.actor);if(p==null||p.IsInactive){StormModel.Abandon(shared,grant.actor);continue;}
   // A grant is resolved once the player's acknowledgement names this epoch and sequence and
   // StormModel.Resolve accepts it. Until then the offer is resent whenever its retry time, 1 s
   // after the last send, has passed.
   if(DischargeWire.ReadAck(p.CustomProperties[AckKey],shared.epoch,out var seq,out var used)&&seq==grant.seq&&StormModel.Resolve(shared,grant.actor,seq,used,settings.treeCapacity)){acknowledgedOffers++;nextOffer.Remove(seq);Log("grant-acknowledged","epoch="+shared.epoch+" seq="+seq+" actor="+grant.actor+" used="+used.ToString("F4"));}
   else if(!nextOffer.TryGetValue(grant.seq,out var next)||now>=next)SendOffer(grant,true);
  }
  // With nobody on the biome, the schedule and any pending warning are cleared, so the
  // first-strike delay starts again when someone returns.
  if(people.Count==0){shared.nextStrikeAt=0;shared.warningTree=-1;}
  else{
   // The strike lands only if the warned actor is still on the biome; otherwise the warning just
   // lapses. In either case the next strike is scheduled only in automatic mode, somewhere between
   // minInterval and maxInterval.
   if(shared.warningTree>=0&&now>=shared.warningAt){if(people.Any(p=>p.actor==shared.warningActor)){int strike=shared.warningTree;StormModel.Strike(shared,strike,settings.chargePerStrike,settings.treeCapacity);ItemTreeAPI.Notify(strike);shared.serial++;shared.lastTree=strike;shared.lastActor=shared.warningActor;shared.lastStrikeAt=now;Log("strike","serial="+shared.serial+" tree="+strike+" actor="+shared.lastActor);}shared.warningTree=-1;shared.nextStrikeAt=shared.automatic?StormModel.Next(now,random.NextDouble(),settings.minInterval,settings.maxInterval):0;}
   // An unscheduled state gets now plus firstStrikeDelay. For example, at time 100 with a delay of
   // 12 the next strike is due at 112.
   if(shared.automatic&&shared.warningTree<0){if(shared.nextStrikeAt<=0)shared.nextStrikeAt=now+settings.firstStrikeDelay;else if(now>=shared.nextStrikeAt)Warn(people);}
  }
  StormModel.PruneBursts(shared,now);
  foreach(var tree in trees){
   if(!tree.root||!tree.root.gameObject.activeInHierarchy)continue;
   // A tree is marked occupied only when someone stands in its field and it has displayable
   // charge. The flag is used by the transfer diagnostics.
   var active=people.Where(p=>InField(tree,p.c.Center)).ToArray();shared.transferOccupied[tree.id]=active.Length>0&&tree.DisplayCharge(shared)>1e-6f;
   if(!StormModel.AdvanceTransfer(shared,tree.id,elapsed,active.Length>0,settings.transferInterval))continue;
   // Players who already hold a pending grant or lack a ready electrical helper are excluded, and
   // the target is drawn at random from the rest.
   var eligible=active.Where(p=>ElectricalReady(p.c)&&!shared.grants.Any(g=>g.actor==p.actor)).ToArray();int index=StormModel.RandomTarget(eligible.Length,random.NextDouble());if(index<0)continue;
   var target=eligible[index];var point=target.c.Center;
   var grant=StormModel.FireTransfer(shared,tree.id,target.actor,target.view,settings.transferAmount,now,settings.grantLifetime,settings.transferInterval);if(grant==null)continue;grant.targetX=point.x;grant.targetY=point.y;grant.targetZ=point.z;
   // The arc starts at the trunk point closest to 3 units above the target, nudged 0.15 toward the
   // target so it does not begin inside the trunk.
   var trunk=Closest(tree,point+Vector3.up*3,out _);var delta=point-trunk;if(delta.sqrMagnitude>.0001f)trunk+=delta.normalized*.15f;
   var hit=new TransferStrike{seq=grant.seq,tree=tree.id,actor=target.actor,view=target.view,amount=grant.amount,at=now,sx=trunk.x,sy=trunk.y,sz=trunk.z,tx=point.x,ty=point.y,tz=point.z};
   shared.bursts=shared.bursts.Concat(new[]{hit}).ToArray();StormModel.PruneBursts(shared,now);SendOffer(grant,false);Log("tree-discharge","seq="+grant.seq+" tree="+tree.id+" actor="+target.actor+" offeredPoints="+(grant.amount*100).ToString("F2")+" next="+settings.transferInterval);
  }
  // The host publishes every tick, whether or not anything changed; Publish decides how often the
  // room property is rewritten.
  Publish();
 }
 bool ElectricalReady(Character c){
  // All three reflected flags of the electrical trial must be present. It must be ready, not
  // failed and compatible.
  var e=ElectricalTrial.Instance;if(!e||electricalReady==null||electricalFailed==null||electricalCompatible==null||!(bool)electricalReady.GetValue(e)||(bool)electricalFailed.GetValue(e)||!(bool)electricalCompatible.GetValue(e))return false;
  // Every active player must advertise the same PF_ETrial value as the local player.
  var protocol=PhotonNetwork.LocalPlayer.CustomProperties["PF_ETrial"]as string;if(string.IsNullOrEmpty(protocol)||PhotonNetwork.PlayerList.Where(p=>!p.IsInactive).Any(p=>!(p.CustomProperties["PF_ETrial"]is string q&&q==protocol)))return false;
  // The character's owner must be active and must advertise this exact view ID under PF_EView.
  var owner=c.photonView.Owner;return !owner.IsInactive&&owner.CustomProperties["PF_EView"] is int view&&view==c.photonView.ViewID;
 }
 void ProcessOffers(Character local){
  if(trees==null||offers.Count==0)return;double now=PhotonNetwork.Time;string epoch=SharedWorld.Online?SharedWorld.Epoch:shared?.epoch;int actor=PhotonNetwork.LocalPlayer.ActorNumber;
  foreach(var offer in offers.Values.ToArray()){var grant=offer.grant;if(offer.epoch!=epoch){offers.Remove(grant.seq);continue;}
   if(grant.actor==actor){
    // The stored acknowledgement is fed back to the receiver, so a grant already used, as recorded
    // in the property, can be recognised again.
    if(DischargeWire.ReadAck(PhotonNetwork.LocalPlayer.CustomProperties[AckKey],epoch,out var memorySeq,out var memoryUsed)&&memorySeq==grant.seq)receiver.Remember(epoch,grant.seq,memoryUsed);
    // The field check uses the target point recorded at grant time, not the player's current
    // position.
    int view=local&&local.photonView&&local.data!=null?local.photonView.ViewID:0;bool alive=local&&local.photonView&&local.data!=null&&!local.data.dead;bool electricalReady=local&&local.photonView&&local.data!=null&&ActiveRoot&&ElectricalReady(local);bool fieldOpen=InField(trees[grant.tree],new Vector3(grant.targetX,grant.targetY,grant.targetZ));
    // The charge is captured before applying, only so the log can show before and after values.
    float before=ElectricalTrial.Instance?ElectricalTrial.Instance.Model.Charge:0;var result=receiver.Apply(offer,epoch,actor,view,now,electricalReady,alive,fieldOpen,ElectricalTrial.Instance?.Model,out var used,out var reason);
    if(result==DischargeResult.Waiting){if(!waitingOffers.TryGetValue(grant.seq,out var old)||old!=reason){waitingOffers[grant.seq]=reason;Log("grant-waiting","epoch="+epoch+" seq="+grant.seq+" actor="+actor+" reason="+reason);}}
    // A duplicate is not counted or logged again but is still acknowledged. The effect is drawn
    // only when the helper is ready, the view matches the grant and the grant has not expired.
    if(result==DischargeResult.Handled){waitingOffers.Remove(grant.seq);if(reason!="duplicate"){if(used>0){appliedOffers++;local.ClampStamina();ElectricalTrial.RefreshBar();}else declinedOffers++;Log("grant-result","epoch="+epoch+" seq="+grant.seq+" actor="+actor+" view="+view+" reason="+reason+" before="+before.ToString("F4")+" used="+used.ToString("F4")+" after="+(ElectricalTrial.Instance?ElectricalTrial.Instance.Model.Charge:0).ToString("F4"));}SendAck(epoch,grant.seq,used);if(electricalReady&&view==grant.view&&now<=grant.expires)ShowTransfer(offer.hit);}
   }else if(now-offer.hit.at>=-.1&&now-offer.hit.at<1)ShowTransfer(offer.hit);
   // Offers are kept for 6 s past expiry, so late resends within that time still find them.
   if(now>grant.expires+6)offers.Remove(grant.seq);
  }
 }
 void SendAck(string epoch,int seq,float used){
  var old=PhotonNetwork.LocalPlayer.CustomProperties[AckKey];
  // DischargeWire.ShouldWriteAck decides from the old value whether a write is needed.
  if(!DischargeWire.ShouldWriteAck(old,epoch,seq,used))return;
  PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{{AckKey,DischargeWire.Ack(epoch,seq,used)}});
 }
 void SendOffer(Grant g,bool retry){
  // An offer is sent only while its burst is still in the state, because the packet carries both.
  var hit=shared.bursts.FirstOrDefault(b=>b.seq==g.seq);if(hit==null)return;
  if(SharedWorld.Online)SharedWorld.Emit("tree-discharge",DischargeWire.Pack(g,hit),true);
  else QueueOffer(new DischargeOffer{epoch=shared.epoch,grant=g,hit=hit},"solo");
  nextOffer[g.seq]=PhotonNetwork.Time+1;if(retry){retriedOffers++;Log("offer-retry","epoch="+shared.epoch+" seq="+g.seq+" actor="+g.actor);}
 }
 /// <summary>
 /// Fills the transfer diagnostics for the local player. Each check after NearestTransfer overrides
 /// the reason from the earlier ones.
 /// </summary>
 void InspectTransfer(){transferTree=-1;transferDistance=-1;transferStatus="Waiting for forest";var local=Character.localCharacter;
  if(ActiveRoot&&shared!=null&&Eligible(local)){var field=NearestTransfer(local.Center,true,out transferDistance,out transferTree,out transferStatus);
   if(!compatible)transferStatus="Waiting for matching helpers";
   else if(!localInside)transferStatus="Outside custom biome";
   else if(!ElectricalReady(local))transferStatus="Waiting for electrical helper";
   else if(ElectricalTrial.ChargeFor(local)>=.999999f)transferStatus="Player charge full";
   else if(field>=0)transferStatus=shared.grants.Any(g=>g.actor==PhotonNetwork.LocalPlayer.ActorNumber)?"Discharge arriving":"In range; next zap in "+shared.transferRemaining[field].ToString("F1")+"s";
   // When the player is outside any field but the nearest tree's timer has run partway, the timer
   // value is appended, with a note whether the tree is occupied.
   if(field<0&&transferTree>=0&&shared.transferRemaining[transferTree]<settings.transferInterval)transferStatus+=(shared.transferOccupied[transferTree]?"; tree timer running at ":"; timer paused at ")+shared.transferRemaining[transferTree].ToString("F1")+"s";
  }
  // The countdown is removed from the key, so the transfer-area event is not logged again every
  // second while the player stays in range.
  var transferState=transferTree+":"+(transferStatus.StartsWith("In range;")?"In range":transferStatus);
  if(InRun()&&transferState!=lastTransferLog){lastTransferLog=transferState;Log("transfer-area","tree="+transferTree+" state="+transferStatus+" horizontalDistance="+transferDistance.ToString("F2")+" radius="+settings.transferRadius);}
 }
 /// <summary>
 /// Runs only when periodic snapshots are enabled and at most once per second.
 /// </summary>
 void Report(){if(!RuntimeDiagnostics.PeriodicSnapshots)return;if(Time.unscaledTime<nextReport)return;nextReport=Time.unscaledTime+1;if(ready)InspectTransfer();var status=new Status{receivedOffers=receivedOffers,appliedOffers=appliedOffers,declinedOffers=declinedOffers,retriedOffers=retriedOffers,acknowledgedOffers=acknowledgedOffers,receivedSnapshots=receivedSnapshots,acceptedSnapshots=acceptedSnapshots,rejectedSnapshots=rejectedSnapshots,shownTransferCount=shownTransferCount,snapshotRejection=snapshotRejection,utc=DateTime.UtcNow.ToString("O"),version=Version,message=message,error=error,ready=ready,compatible=compatible,master=master,inRun=InRun(),inside=localInside,visualsReady=visuals!=null&&visuals.Ready,trees=trees!=null?trees.Length:0,epoch=shared!=null?shared.epoch:null,automatic=shared!=null&&shared.automatic,chargedTrees=shared!=null?shared.charges.Count(q=>q>1e-6f):0,warningTree=shared!=null?shared.warningTree:-1,lastTree=shared!=null?shared.lastTree:-1,lastActor=shared!=null?shared.lastActor:0,strikes=shared!=null?shared.serial:0,pendingGrants=shared!=null?shared.grants.Length:0,totalReservoir=shared!=null?shared.charges.Sum():0,reservedCharge=shared!=null?shared.grants.Sum(g=>g.amount):0,localCharge=Character.localCharacter?ElectricalTrial.ChargeFor(Character.localCharacter):0,nextStrikeAt=shared!=null?shared.nextStrikeAt:0,now=PhotonNetwork.InRoom?PhotonNetwork.Time:0,transferStatus=transferStatus,transferDistance=transferDistance,transferTree=transferTree,transferRadius=settings!=null?settings.transferRadius:0,transferAmountPoints=settings!=null?settings.transferAmount*100:0,transferInterval=settings!=null?settings.transferInterval:0,transferRemaining=trees!=null&&shared!=null&&transferTree>=0?shared.transferRemaining[transferTree]:0,treeChargePoints=trees!=null&&shared!=null&&transferTree>=0?trees[transferTree].DisplayCharge(shared)*100:0,fieldBottom=trees!=null&&transferTree>=0?trees[transferTree].fieldBottom:0,fieldTop=trees!=null&&transferTree>=0?trees[transferTree].fieldTop:0,localPosition=Eligible(Character.localCharacter)?Character.localCharacter.Center:Vector3.zero};
  // The last-active copy is written only while the forest is active, so it keeps the last state
  // seen inside a run.
  var json=JsonUtility.ToJson(status,true);File.WriteAllText(Path.Combine(folder,"lightning-state.json"),json);if(ActiveRoot)File.WriteAllText(Path.Combine(folder,"lightning-last-active.json"),json);
 }
 void Log(string kind,string detail){Logger.LogInfo(kind+": "+detail);if(RuntimeDiagnostics.PeriodicSnapshots)File.AppendAllText(Path.Combine(folder,"events.tsv"),DateTime.UtcNow.ToString("O")+"\t"+kind+"\t"+detail+"\n");}
 /// <summary>
 /// Stops all updates by clearing ready, disposes the visuals, and forces one last report carrying
 /// the error.
 /// </summary>
 void Fail(Exception e){ready=false;error=e.ToString();message="Lightning trial stopped; see diagnostics";Logger.LogError(error);if(visuals!=null){visuals.Dispose();visuals=null;}nextReport=0;try{Report();}catch{}}
 /// <summary>
 /// Detaches the charge delegate and the event handler and clears the advertised protocol.
 /// </summary>
 void OnDestroy(){ItemTreeAPI.ChargeAt=null;SharedWorld.Message-=OnShared;if(visuals!=null)visuals.Dispose();ready=false;try{if(PhotonNetwork.LocalPlayer!=null)PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{{ProtocolKey,null}});}catch{}}
 sealed class Person{public Character c;public int actor,view;}
}
}
