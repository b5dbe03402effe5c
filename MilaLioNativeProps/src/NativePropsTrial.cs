/*
 * Places seeded props on the generated island and routes how they are created over the network.
 * Charged grass is built locally from a bundled model library. Poison mushroom bomb groups,
 * luggage, statues and camp sites are created through Photon under a "PFNativeProps/" id prefix.
 * Awake loads and checks assets and hands NativePool to PrefabDispatch; Update waits for the
 * island frame, builds plants from the prop catalog, caches native prefabs as inactive templates,
 * lets the master claim and spawn world sites, and drives each plant's arcs and doses. Any runtime
 * exception goes to Fail, which tears everything down; Recover can re-enable on a later Title or
 * Airport load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using MilaLioSolo;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MilaLioNativeProps {
    /// <summary>
    /// DefaultExecutionOrder(1150) runs this Update after scripts with the default order; each
    /// dependency names a minimum version of a sibling plugin.
    /// </summary>
    [BepInPlugin(Id, "Mivanix Hazards and Luggage", Version), BepInDependency("local.peak.milalio.electrical", "0.1.5"),
     BepInDependency("local.peak.milalio.solo", "0.6.4"), BepInDependency("local.peak.milalio.lightning", "0.3.4"),
     BepInDependency("local.peak.milalio.cavebugs", "0.1.4"), DefaultExecutionOrder(1150)]
    public sealed class NativePropsTrial : BaseUnityPlugin {
        public const string Id = "local.peak.milalio.nativeprops", Version = "1.0.1";
        /// <summary>
        /// Index 0 is the grass, which is built locally from the bundle and never cached as a
        /// native template; indexes 2 and up are luggage kinds, matched by site.kind in the
        /// catalog.
        /// </summary>
        private static readonly string[] Names = { "ArcSedge", "Jungle_SporeMushroom", "LuggageSmall", "LuggageBig", "LuggageEpic", "LuggageAncient" };
        public static string PrefabName(int kind) => Names[kind];
        /// <summary>
        /// Private fields of ElectricalTrial, looked up once by reflection; together they decide
        /// whether that module can accept charge at all.
        /// </summary>
        private static readonly FieldInfo electricalReady = typeof(MilaLio.ElectricalTrial).GetField("ready", BindingFlags.Instance | BindingFlags.NonPublic),
            electricalFailed = typeof(MilaLio.ElectricalTrial).GetField("failed", BindingFlags.Instance | BindingFlags.NonPublic),
            electricalCompatible = typeof(MilaLio.ElectricalTrial).GetField("compatible", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// A character qualifies only if it can receive charge, its charge is below 0.99999 so a
        /// full bar is skipped, and the electrical module reports ready, not failed and compatible.
        /// </summary>
        private bool ElectricalEligible(Character c) { var e = MilaLio.ElectricalTrial.Instance;
          return MilaLio.ElectricalTrial.CanReceive(c) && MilaLio.ElectricalTrial.ChargeFor(c) < 0.99999f && e != null && electricalReady != null && (bool)electricalReady.GetValue(e) && !(bool)electricalFailed.GetValue(e) && (bool)electricalCompatible.GetValue(e); }
        /// <summary>
        /// Replays a shared "charge" message as a discharge visual only; it expects exactly five
        /// items, with the source id in data[0] and the target's view id in data[1], and ignores
        /// messages while offline or before plants exist.
        /// </summary>
        private void OnShared(string kind, string id, object[] data) { if (!SharedWorld.Online || kind != "charge" || data.Length != 5 || !localRoot) return;
            if (!(data[0] is string s) || !s.StartsWith("grass:", StringComparison.Ordinal)) return;
            // "grass:" is six characters, so "grass:3" yields plant index 3; any index outside the
            // current plant list is dropped.
            if (!int.TryParse(s.Substring(6), out int index) || index < 0 || index >= plants.Count) return;
            Character c = SharedWorld.CharacterFor(Convert.ToInt32(data[1])); if (!c) return;
            // The arc follows the character's center and falls back to its position at the start
            // if the character is destroyed mid-arc.
            Vector3 last = c.Center; plants[index].discharge.Begin(Time.time, () => c ? c.Center : last); }
        private readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        private readonly List<GameObject> spawned = new List<GameObject>();
        private readonly List<Plant> plants = new List<Plant>();
        private PropCatalog activeCatalog;
        /// <summary>
        /// Counts how many plants use each model variant, for the diagnostic report only.
        /// </summary>
        private readonly int[] variantCounts = new int[ChargedGrassStyle.Variants];
        private Harmony harmony;
        private AssetBundle grassBundle;
        private GameObject[] grassVariants;
        private GrassSurfaceMaterials grassMaterials;
        private GameObject storage, localRoot;
        private Transform frame;
        private NativePool pool;
        private Material spark;
        /// <summary>
        /// revision starts at -1 until Update adopts RunData.Revision; transfers counts solo doses
        /// that actually raised charge.
        /// </summary>
        private int seed, revision = -1, transfers;
        /// <summary>
        /// These defaults are replaced by the catalog's radius and amount once a catalog is read.
        /// </summary>
        private float grassRadius = 6.75f, grassAmount = 0.02f, nextPoll, nextCache, nextReport;
        private string message = "Waiting for native prefab references";
        private bool ready, released;
        private string error;
        private bool startupFailed;
        /// <summary>
        /// Reused by LineClear so each line-of-sight test allocates nothing.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[64];

        /// <summary>
        /// Startup order matters: the bundle, materials and spark shader are checked before routing
        /// and patches are installed, so a missing asset fails before anything is hooked.
        /// </summary>
        private void Awake() {
            try {
                NativeCompatibility.CheckPatches(typeof(NativePropsTrial).Assembly);
                // Templates are parented under this inactive, persistent object, so clones stay
                // dormant and survive scene loads.
                storage = new GameObject("PF_NativePropTemplates"); storage.SetActive(false); DontDestroyOnLoad(storage);
                grassBundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "pf-chargedgrass"));
                if (!grassBundle) throw new Exception("Charged-grass model bundle missing");
                grassVariants = Enumerable.Range(0, ChargedGrassStyle.Variants).Select(i => grassBundle.LoadAsset<GameObject>("ArcSedge_V" + i)).ToArray();
                // Each variant must have a mesh, a renderer whose shader is supported and no
                // colliders, so the grass never blocks players or raycasts.
                if (grassVariants.Any(v => !v || !v.GetComponent<MeshFilter>() || !v.GetComponent<MeshFilter>().sharedMesh || !v.GetComponent<MeshRenderer>() || !v.GetComponent<MeshRenderer>().sharedMaterial.shader.isSupported || v.GetComponentsInChildren<Collider>(true).Length > 0)) throw new Exception("Charged-grass model library is invalid");
                // The spark material is found among loaded materials, so it exists only once the
                // module that loads it has run.
                spark = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m && m.name == "CaveBugParticles");
                if (!spark || !spark.shader || !spark.shader.isSupported) throw new Exception("Electrical particle shader unsupported");
                grassMaterials = new GrassSurfaceMaterials(grassVariants[0].GetComponent<MeshRenderer>().sharedMaterial);
                // The pool keeps Photon's existing prefab pool to forward any id it does not own,
                // and can call Cache when a requested template is missing.
                pool = new NativePool(PhotonNetwork.PrefabPool, templates) { ensureTemplates = Cache };
                // Creation counters restart at zero so the report counts only creations routed
                // through this pool.
                PrefabDispatch.Handler = pool; PrefabDispatch.Creates = PrefabDispatch.Deletes = 0;
                SceneManager.sceneLoaded += Recover;
                harmony = new Harmony("local.peak.milalio.nativeprops.camp"); harmony.PatchAll(typeof(NativePropsTrial).Assembly);
                SharedWorld.Message += OnShared; ready = true;
                Logger.LogInfo("Props ready; lifecycle-safe native prefab routing, original arc-sedge model library, 2–4 plants/group, independent 2% doses every random 2–5s, radius 6.75; native poison mushrooms and weighted luggage. Shared solo/multiplayer factories; no input bindings.");
            } catch (Exception e) { startupFailed = true; Release(); SharedWorld.MarkStartupFailure("Mivanix native props"); Fail(e); }
        }
        /// <summary>
        /// Re-enables only after a runtime failure, never after a startup failure or release, and
        /// only when the Title or Airport scene loads.
        /// </summary>
        void Recover(Scene scene, LoadSceneMode mode) {
            if (ready || startupFailed || released || error is null || (scene.name != "Title" && scene.name != "Airport")) return;
            error = null; message = "Recovered after a runtime failure"; ready = true;
            Logger.LogInfo("Native props recovered after a runtime failure, on loading " + scene.name + ".");
        }
        private void Update() { if (!ready) return; try {
            // Leaving the island or the room, or a map not yet ready on this PC, drops what was
            // built. Online the run stays pending until every peer reports these props, so the
            // local map, not RunData.Pending, gates the build.
            if (!SceneManager.GetSceneByName("WilIsland").isLoaded || !PhotonNetwork.InRoom || !SoloGenerationPlugin.LocalMapReady) { if (frame || activeCatalog != null) Clear(); ReportNow(); return; }
            // A new run revision discards everything built for the previous run.
            if (revision != RunData.Revision) { Clear(); revision = RunData.Revision; }
            // The frame is looked up every half second; any change tears down and rebuilds.
            if (Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + .5f; var f = FindFrame(); if (f != frame) { Clear(); frame = f; if (frame) Build(); } }
            // Without a valid first-ridge terrain frame nothing is built, and the module is not
            // announced as ready.
            if (!frame) { ReportNow(); return; }
            // Announced every frame while the frame exists; Clear withdraws it.
            SharedWorld.ModuleReady("nativeprops", true); Prepare();
            // Retries the cache at most once a second while any non-grass prop or camp extra is
            // still missing.
            if (Time.unscaledTime >= nextCache && Names.Skip(1).Concat(CampfireSiteRuntime.Extra).Any(NotCached)) { nextCache = Time.unscaledTime + 1; Cache(); }
            if (SharedWorld.Ready) {
                // Bomb groups left over from another room or run are retired before new ones are
                // populated.
                CampfireSiteRuntime.TryBuild(frame, activeCatalog, templates); pool.PruneBombs();
                // Every peer populates the bomb groups it holds; only the master spawns them.
                if (Names.Skip(1).Any(NotCached)) message = "Waiting for native prefab references";
                else { message = "Generated props active"; EnsureWorldSpawns(); pool.PopulateBombs(frame, activeCatalog, templates[Names[PropKind.Bomb]]); }
            }
            // Plant timing uses scaled Time.time, while polling and reports use unscaled time.
            var local = Character.localCharacter; float now = Time.time;
            // The strike source sits 0.65 units above each plant's base and is used for both the
            // reach and line-of-sight tests.
            for (int i = 0; i < plants.Count; i++) { var p = plants[i]; Vector3 at = p.node.position + Vector3.up * .65f;
                // Distances are compared squared, so with radius 6.75 a player counts as near when
                // the squared distance is 45.5625 or less.
                p.ambient.Tick(now, local && (local.Center - at).sqrMagnitude <= grassRadius * grassRadius); p.discharge.Tick(now);
                // Online every peer advances the same pulse and the authority sends the doses,
                // which every peer replays in OnShared. Solo the plant's own clock strikes the
                // local player, and the dose lands after the windup.
                if (SharedWorld.Online) { if (p.shared.Tick(SharedWorld.Elapsed) && SharedWorld.Authority) foreach (var c in Character.AllCharacters) if (InReach(at, c)) SharedWorld.Charge("grass:" + i, c.photonView.ViewID, grassAmount, (float)GrassStrikeClock.Windup, p.shared.Serial); continue; }
                // Solo dose: the stored target is checked again when the windup ends, so leaving
                // reach or sight cancels it; a transfer is counted only if the model's charge
                // actually rose.
                if (p.strikeClock.TakeDose(now) && InReach(at, p.target)) { var model = MilaLio.ElectricalTrial.Instance.Model; float before = model.Charge; model.Set(before + grassAmount); if (model.Charge > before) { p.target.ClampStamina(); MilaLio.ElectricalTrial.RefreshBar(); transfers++; } }
                // When the plant's random clock fires and the local player is in reach, that
                // player becomes the target and the windup and visual start together.
                if (p.clock.Tick(Time.deltaTime) && InReach(at, local)) { var struck = p.target = local; Vector3 last = struck.Center; p.strikeClock.Begin(now); p.discharge.Begin(now, () => struck ? struck.Center : last); }
            }
            ReportNow();
        } catch (Exception e) { Fail(e); } }
        /// <summary>
        /// Requires a live character within the radius, electrical eligibility and an unobstructed
        /// line from the strike point to its center.
        /// </summary>
        private bool InReach(Vector3 at, Character c) => c && (c.Center - at).sqrMagnitude <= grassRadius * grassRadius && ElectricalEligible(c) && LineClear(at, c.Center);

        /// <summary>
        /// Scans loaded assets and keeps inactive clones, so props can be spawned even after the
        /// source scene objects are gone.
        /// </summary>
        private void Cache() {
            foreach (var spawner in Resources.FindObjectsOfTypeAll<PropSpawner>())
                if (spawner && spawner.props!=null) foreach (var go in spawner.props) Consider(go);
            // The statue is a clone of the native RespawnChest prefab; an asset is recognised by
            // an invalid scene, unlike scene instances.
            if (!templates.ContainsKey("PF_RespawnStatue")) {
                var chest=Resources.FindObjectsOfTypeAll<PropSpawner>().Where(p=>p&&p.props!=null).SelectMany(p=>p.props).FirstOrDefault(g=>g && !g.scene.IsValid() && g.name=="RespawnChest" && g.GetComponentInChildren<RespawnChest>(true));
                // Fallback: find a RespawnChest component on an asset, climb to its root, and
                // accept the root only if it is named RespawnChest.
                if (!chest) { var altar=Resources.FindObjectsOfTypeAll<RespawnChest>().FirstOrDefault(c=>c && !c.gameObject.scene.IsValid()); var p=altar?altar.transform:null; while(p&&p.parent)p=p.parent; if(p&&p.name=="RespawnChest")chest=p.gameObject; }
                // View ids are zeroed so the template carries none of the prefab's ids into later
                // instances.
                if (chest) { var statue=Instantiate(chest,storage.transform); statue.name="PF_RespawnStatue"; statue.SetActive(false); foreach(var v in statue.GetComponentsInChildren<PhotonView>(true)) v.ViewID=0; templates.Add(statue.name,statue); Logger.LogInfo("Cached original native statue prefab with nested revive component"); }
            }
            if (!templates.ContainsKey("PF_BackpackSpawner")) {
                // Copies settings from a native backpack spawner; names starting with "PF_" are
                // skipped so a cached clone is never used as its own source.
                var source=Resources.FindObjectsOfTypeAll<SingleItemSpawner>().FirstOrDefault(c=>c&&c.prefab&&c.prefab.name.StartsWith("Backpack",StringComparison.Ordinal)&&!c.name.StartsWith("PF_",StringComparison.Ordinal));
                if (source) { var obj=new GameObject("PF_BackpackSpawner"); obj.SetActive(false); obj.transform.SetParent(storage.transform,false); var spawner=obj.AddComponent<SingleItemSpawner>(); spawner.prefab=source.prefab; spawner.isKinematic=source.isKinematic; spawner.playersInRoomRequirement=source.playersInRoomRequirement; spawner.belowAscentRequirement=source.belowAscentRequirement; templates.Add(obj.name,obj); Logger.LogInfo("Cached native backpack spawner configuration: "+spawner.prefab.name+" players="+spawner.playersInRoomRequirement+" ascent="+spawner.belowAscentRequirement); }
            }
            // Luggage assets are picked up directly as well, because not all of them are listed in
            // a PropSpawner.
            foreach (var luggage in Resources.FindObjectsOfTypeAll<Luggage>()) if (luggage && !luggage.gameObject.scene.IsValid()) Consider(luggage.gameObject);
        }
        /// <summary>
        /// Camp extras are cached by name first; catalog props must also carry the components their
        /// kind relies on, and the first matching asset for a name wins.
        /// </summary>
        private void Consider(GameObject go) {
            if (go && CampfireSiteRuntime.Extra.Contains(go.name) && !go.scene.IsValid() && !templates.ContainsKey(go.name)) {
                var t=Instantiate(go,storage.transform); t.name=go.name; t.SetActive(false); foreach(var v in t.GetComponentsInChildren<PhotonView>(true)) v.ViewID=0; templates.Add(go.name,t); return;
            }
            if (!go || !Names.Contains(go.name) || templates.ContainsKey(go.name) || go.scene.IsValid()) return;
            int kind=Array.IndexOf(Names,go.name);
            // Grass comes from the bundle, so a native ArcSedge asset is never cached.
            if (kind==0) return;
            // A bomb template needs both its trigger and its spawner, or it would not do anything
            // when touched.
            if (kind==PropKind.Bomb && (!go.GetComponent<TriggerEvent>() || !go.GetComponent<SpawnGameObject>())) return;
            // Luggage needs its Luggage and PhotonView to open and to sync.
            if (kind>=2 && (!go.GetComponent<Luggage>() || !go.GetComponent<PhotonView>())) return;
            var template = Instantiate(go, storage.transform); template.name = go.name;
            template.SetActive(false);
            foreach (var view in template.GetComponentsInChildren<PhotonView>(true)) view.ViewID = 0;
            templates.Add(go.name, template); Logger.LogInfo("Cached native prefab " + go.name);
        }
        private bool NotCached(string n)=>!templates.ContainsKey(n);
        /// <summary>
        /// clock's default is replaced in Build with one seeded from the catalog.
        /// </summary>
        private sealed class Plant{public SharedPulse shared;public Transform node;public GrassDischargeVisual discharge;public Character target;public GrassAmbientArcs ambient;public PlantClock clock=new PlantClock(2);public GrassStrikeClock strikeClock=new GrassStrikeClock();}
        /// <summary>
        /// Runs every frame while a frame exists; the pool callbacks are set again here because
        /// Clear removes them.
        /// </summary>
        private void Prepare() {
            if (activeCatalog == null) { activeCatalog=PropCatalog.Read(MilaLioGeneration.GeneratedData.Read("native-props.bin")); seed=activeCatalog.seed; grassRadius=activeCatalog.radius; grassAmount=activeCatalog.amount; }
            pool.worldParent = () => frame;
            pool.makeCamp = (index, segment) => CampfireSiteRuntime.CreateSite(frame, activeCatalog, index, segment, templates);
            pool.campReady = () => frame && activeCatalog != null && CampfireSiteRuntime.CampRoot(frame);
            // Builds camp sites whose network creation arrived before a frame and catalog existed.
            int built=CampfireSiteRuntime.CompleteDeferred(frame, activeCatalog, templates);
            if (built>0) Logger.LogInfo("Set up " + built + " camp sites that arrived before the map was ready.");
        }
        /// <summary>
        /// Only the master spawns room objects; ClaimSite and the existing set stop a site from
        /// being spawned twice in one epoch.
        /// </summary>
        private void EnsureWorldSpawns() {
            if (!PhotonNetwork.IsMasterClient) return;
            var existing=new HashSet<string>(OwnedNativeProp.All.Where(n=>n && n.epoch==SharedWorld.Epoch).Select(n=>n.site));
            if (!existing.Contains("bombs")&&SharedWorld.ClaimSite("bombs")) {
                // Online, the epoch is appended to the bomb id so NativePool can tie the group to
                // this run.
                string postfix=SharedWorld.Online ? "/" + SharedWorld.Epoch : "";
                spawned.Add(PhotonNetwork.InstantiateRoomObject("PFNativeProps/Bombs"+postfix,Vector3.zero,Quaternion.identity));
                pool.PopulateBombs(frame,activeCatalog,templates[Names[PropKind.Bomb]]);
            }
            // Only luggage sites (kind 2 and up) are spawned here; grass is local and bombs come
            // as one group.
            for (int i=0;i<activeCatalog.sites.Length;i++) { var s=activeCatalog.sites[i]; if (s.kind<2 || existing.Contains("world:"+i) || !SharedWorld.ClaimSite("world:"+i)) continue;
                // Site positions are frame-local; the rotation tilts up onto the site's normal,
                // then applies its yaw.
                spawned.Add(PhotonNetwork.InstantiateRoomObject("PFNativeProps/World/"+i+"/"+Names[s.kind],frame.TransformPoint(Position(s)),frame.rotation*Quaternion.FromToRotation(Vector3.up,new Vector3(s.nx,s.ny,s.nz))*Quaternion.Euler(0,s.yaw,0)));
            }
        }
        /// <summary>
        /// Returns the first active PF_HybridTerrain under a RootsTerrain parent inside a
        /// "first-ridge" child of Map/Global, or null if any step is missing.
        /// </summary>
        private Transform FindFrame() {
            var scene = SceneManager.GetSceneByName("WilIsland"); if (!scene.IsValid()) return null;
            var map = scene.GetRootGameObjects().FirstOrDefault(o=>o.name=="Map"); var global = map?map.transform.Find("Global"):null; if (!global) return null;
            foreach (Transform child in global) { if (!child.name.Contains("first-ridge")) continue; var t=child.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.name=="PF_HybridTerrain" && x.parent && x.parent.name=="RootsTerrain"); if (t && t.gameObject.activeInHierarchy) return t; } return null;
        }
        private void Build() {
            var catalog = PropCatalog.Read(MilaLioGeneration.GeneratedData.Read("native-props.bin"));
            // In a dynamic run a seed mismatch throws, which Update routes to Fail.
            if (RunData.Dynamic && catalog.seed!=RunData.Seed) throw new Exception("Native prop seed differs from terrain");
            // localRoot is parented without keeping world position, so plant positions are read as
            // frame-local.
            activeCatalog=catalog; seed=catalog.seed; grassRadius=catalog.radius; grassAmount=catalog.amount; localRoot=new GameObject("PF_GeneratedNativeProps"); localRoot.transform.SetParent(frame,false);
            foreach (var site in catalog.sites) {
                if (site.kind!=0) continue;
                // Variant choice depends only on the seed and plant index, so every peer picks the
                // same models.
                int variant=ChargedGrassStyle.Variant(catalog.seed,plants.Count); variantCounts[variant]++;
                var node=Instantiate(grassVariants[variant],localRoot.transform); node.transform.localPosition=Position(site); node.transform.localRotation=Quaternion.Euler(0,site.yaw,0); node.transform.localScale*=site.scale;
                grassMaterials.Apply(node.GetComponent<MeshRenderer>(),site.zone);
                node.name="PF_ChargedGrass_"+site.group; int arcSeed=catalog.seed*173+plants.Count*104729;
                // SharedPulse and PlantClock share one seed per plant, e.g. seed 10 and index 2
                // give 10*397+2*7919 = 19808; ambient arcs are staggered by index modulo 11 times
                // 0.11 s, up to 1.1 s.
                plants.Add(new Plant { node=node.transform, shared=new SharedPulse(catalog.seed*397+plants.Count*7919,catalog.interval,catalog.intervalMax,SharedWorld.Elapsed), clock=new PlantClock(catalog.interval,catalog.intervalMax,new System.Random(catalog.seed*397+plants.Count*7919)), ambient=new GrassAmbientArcs(localRoot.transform,node.transform,spark,arcSeed,Time.time + plants.Count%11*0.11f), discharge=new GrassDischargeVisual(localRoot.transform,node.transform,spark)});
                node.SetActive(true);
            }
            message="Generated props active";
            Logger.LogInfo("Catalog seed="+seed+": arc-sedge plants="+plants.Count+", variants="+string.Join(",",variantCounts)+", poison mushrooms="+catalog.sites.Count(s=>s.kind==PropKind.Bomb)+", luggage="+catalog.sites.Count(s=>s.kind>=2)+". Original bomb/loot components retained.");
            ReportNow();
        }
        private static Vector3 Position(PropSite s)=>new Vector3(s.x,s.y,s.z);
        /// <summary>
        /// A full hit buffer counts as blocked, since further hits could be missing; hits on
        /// characters, body parts and items do not block.
        /// </summary>
        private bool LineClear(Vector3 a,Vector3 b){Vector3 d=b-a; int n=Physics.RaycastNonAlloc(a,d.normalized,hits,d.magnitude,-5,QueryTriggerInteraction.Ignore); if(n==hits.Length) return false; for(int i=0;i<n;i++){Collider c=hits[i].collider; if(c&&!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<Bodypart>()&&!c.GetComponentInParent<Item>())return false;} return true;}

        /// <summary>
        /// Resets plants, spawned objects and pool callbacks; with campReady null, later camp
        /// creates are held as deferred sites.
        /// </summary>
        private void Clear() {
            SharedWorld.ModuleReady("nativeprops",false);
            activeCatalog=null; plants.Clear(); Array.Clear(variantCounts, 0, variantCounts.Length);
            foreach (var obj in spawned) if (obj) {
                var bombGroup = obj.GetComponent<DeferredBombGroup>();
                // Bomb groups from another room or run are retired, networked objects this client
                // owns are destroyed through Photon, and the rest are destroyed locally.
                if (bombGroup && (!bombGroup.SameRoom || !bombGroup.CanBelongTo(SharedWorld.RoomRun))) bombGroup.Retire();
                else if (PhotonNetwork.InRoom && obj.GetComponent<PhotonView>() && obj.GetComponent<PhotonView>().IsMine) PhotonNetwork.Destroy(obj);
                else UnityEngine.Object.Destroy(obj);
            }
            spawned.Clear();
            if (localRoot) UnityEngine.Object.Destroy(localRoot); localRoot=null; frame=null; transfers=0;
            if (pool!=null) { pool.makeCamp=null; pool.campReady=null; pool.worldParent=null; }
        }
        CampfireSiteRuntime CampState() { var root=frame?CampfireSiteRuntime.CampRoot(frame):null; return root?root.GetComponent<CampfireSiteRuntime>():null; }
        [Serializable] private sealed class Report { public string version=Version,utc,message,error,prefabPool,amuletStatue; public int seed,revision,plants,bombs,chests,transfers,routedCreates,routedDeletes; public string[] cached,campLootConfiguration;public int[] modelVariants; public bool pending,campReady,routingReady; public int campBuiltSites; public string campWaiting; public string grassModel=ChargedGrassStyle.Id; }
        /// <summary>
        /// Writes at most every two seconds, and only when periodic snapshots are on; write errors
        /// are only logged.
        /// </summary>
        private void ReportNow() {
            if (!RuntimeDiagnostics.PeriodicSnapshots) return;
            if (Time.unscaledTime < nextReport) return;
            nextReport=Time.unscaledTime+2;
            try {
                string dir=Path.Combine(Application.persistentDataPath,"MivanixProps"); Directory.CreateDirectory(dir);
                // bombs sums the children of spawned TriggerRelay groups; chests counts spawned
                // objects that carry Luggage.
                var report=new Report { amuletStatue=AmuletStatue.Status + ";" + AmuletStatue.Describe(), utc=DateTime.UtcNow.ToString("O"),seed=seed,revision=revision,plants=plants.Count,bombs=spawned.Where(o=>o&&o.GetComponent<TriggerRelay>()).Sum(o=>o.transform.childCount),chests=spawned.Count(o=>o&&o.GetComponent<Luggage>()),transfers=transfers,cached=templates.Keys.ToArray(),modelVariants=variantCounts,pending=RunData.Pending,message=message,error=error,campLootConfiguration=CampState()?.LootConfiguration ?? new string[0],campReady=CampState()?.Complete ?? false,campBuiltSites=CampState()?.BuiltSites ?? 0,campWaiting=CampState()?.Waiting,prefabPool=PhotonNetwork.PrefabPool?.GetType().FullName,routingReady=PrefabDispatch.Handler==pool&&ready,routedCreates=PrefabDispatch.Creates,routedDeletes=PrefabDispatch.Deletes};
                string json=JsonUtility.ToJson(report,true);
                File.WriteAllText(Path.Combine(dir,"native-props-state.json"),json);
                // The last-active file is overwritten only while props are built on an active
                // frame, so it keeps the last working state.
                if (localRoot && frame && frame.gameObject.activeInHierarchy) File.WriteAllText(Path.Combine(dir,"native-props-last-active.json"),json);
            } catch (Exception ex) { Logger.LogWarning(ex.Message); }
        }
        /// <summary>
        /// Stops Update until Recover; nextReport is reset so the failure is written at once.
        /// </summary>
        private void Fail(Exception e) { error=e.ToString(); ready=false; message="Native props stopped; see diagnostic log";
            Logger.LogError(error); Debug.LogError("Mivanix native props failed: "+error); nextReport=0; ReportNow(); Clear(); }
        private void OnDestroy() { Release(); }
        /// <summary>
        /// Runs at most once; the dispatch handler is cleared only if it is still this pool, and
        /// Unload(false) leaves already loaded objects alone.
        /// </summary>
        private void Release() { if (released) return; released=true; SceneManager.sceneLoaded-=Recover; SharedWorld.Message-=OnShared; harmony?.UnpatchSelf(); harmony=null; Clear(); pool?.ReleaseBombs(); if(PrefabDispatch.Handler==pool)PrefabDispatch.Handler=null; if(storage)UnityEngine.Object.Destroy(storage); grassMaterials?.Dispose(); if(grassBundle)grassBundle.Unload(false); }
        /// <summary>
        /// Handles ids with the prefix as camp sites, bomb groups or world props, and passes every
        /// other id and destroy to the previous pool.
        /// </summary>
        public sealed class NativePool : IPunPrefabPool {
            public const string Prefix="PFNativeProps/";
            public readonly IPunPrefabPool Previous; readonly Dictionary<string, GameObject> prefabs; readonly HashSet<DeferredBombGroup> bombs=new HashSet<DeferredBombGroup>();
            public Func<int,int,GameObject> makeCamp; public Func<bool> campReady; public Action ensureTemplates; public Func<Transform> worldParent;
            public static Action<GameObject> ConfigureCamp;
            public NativePool(IPunPrefabPool previous,Dictionary<string,GameObject> sources){Previous=previous;prefabs=sources;}
            /// <summary>
            /// Non-prefixed ids go unchanged to the previous pool.
            /// </summary>
            public GameObject Instantiate(string id,Vector3 p,Quaternion r){ if(!id.StartsWith(Prefix,StringComparison.Ordinal))return Previous.Instantiate(id,p,r);
                string key=id.Substring(Prefix.Length);string site=key;bool camp=false;GameObject go;
                // Camp ids must have exactly four parts, "Camp/index/segment/prefab". The camp is
                // built for real only once campReady reports a frame, a catalog and a camp root.
                // Before that, a DeferredCampSite holds the place so remote creates that arrive
                // early are not lost.
                if(key.StartsWith("Camp/",StringComparison.Ordinal)){var q=key.Split('/');if(q.Length!=4)throw new Exception("Invalid camp site identity");int index=int.Parse(q[1]),segment=int.Parse(q[2]);if(makeCamp!=null&&campReady!=null&&campReady())go=makeCamp(index,segment);else {if(!prefabs.ContainsKey(q[3]))ensureTemplates?.Invoke();go=DeferredCampSite.Create(q[3],index,segment,prefabs);}site="camp:"+index;camp=true;}
                else if(key=="Bombs"||key.StartsWith("Bombs/",StringComparison.Ordinal)){
                    // "Bombs/" is six characters, so "Bombs/N:" plus 32 hex digits leaves a
                    // 34-character postfix; a bare "Bombs" gives an empty one.
                    string postfix=key=="Bombs"?"":key.Substring(6);
                    // Online the postfix must be "N:" or "C:" followed by a GUID in "N" format (32
                    // hex digits), which makes 34 characters.
                    if(SharedWorld.Online && (postfix.Length!=34 || !(postfix.StartsWith("N:",StringComparison.Ordinal)||postfix.StartsWith("C:",StringComparison.Ordinal)) || !Guid.TryParseExact(postfix.Substring(2),"N",out _)))
                        throw new System.IO.InvalidDataException("Invalid Mivanix bomb run identity");
                    // Bomb groups return early, without OwnedNativeProp stamping or reparenting.
                    var group=DeferredBombGroup.Create(postfix,PhotonNetwork.CurrentRoom,p,r);bombs.Add(group);return group.gameObject;
                }
                else {if(key.StartsWith("World/",StringComparison.Ordinal)){var q=key.Split('/');if(q.Length!=3||!int.TryParse(q[1],out int i)||i<0||i>2000)throw new Exception("Invalid world prop identity");site="world:"+i;key=q[2];}
                    // Only luggage, CampfireFoodSpawner and PF_RespawnStatue can be made from the
                    // cache; the clone starts inactive and luggage loot is configured per key.
                    if(!prefabs.ContainsKey(key))ensureTemplates?.Invoke();if(!prefabs.TryGetValue(key,out GameObject source)||!(key.StartsWith("Luggage",StringComparison.Ordinal)||key=="CampfireFoodSpawner"||key=="PF_RespawnStatue"))throw new Exception("Unknown native prop alias");go=UnityEngine.Object.Instantiate(source,p,r);go.SetActive(false);SceneTransitionFence.Preserve(go);if(key.StartsWith("Luggage",StringComparison.Ordinal))ChestLootPolicy.Configure(go.GetComponent<Luggage>(), key);go.AddComponent<OwnedNativeProp>();ConfigureCamp?.Invoke(go);}
                // Stamps the current epoch and site on every object so the master can tell which
                // sites already exist.
                var owner=go.GetComponent<OwnedNativeProp>();if(!owner)owner=go.AddComponent<OwnedNativeProp>();owner.epoch=SharedWorld.Epoch;owner.site=site;owner.camp=camp;
                // Non-camp props keep their world pose under the frame; if the frame is gone they
                // stay at the scene root.
                go.transform.SetPositionAndRotation(p,r); if(!camp&&worldParent!=null)go.transform.SetParent(worldParent(),true);return go;
            }
            /// <summary>
            /// Only objects marked as owned props are destroyed here; everything else goes back to
            /// the previous pool.
            /// </summary>
            public void Destroy(GameObject obj){if(obj&&obj.GetComponent<OwnedNativeProp>())UnityEngine.Object.Destroy(obj);else Previous.Destroy(obj);}
            /// <summary>
            /// Iterates over a copy so groups can be removed while looping; destroyed groups are
            /// dropped.
            /// </summary>
            internal void PruneBombs(){
                foreach(var bomb in bombs.ToArray()){if(!bomb){bombs.Remove(bomb);continue;}if(!bomb.SameRoom||!bomb.CanBelongTo(SharedWorld.RoomRun)){bomb.Retire();bombs.Remove(bomb);}}
            }
            /// <summary>
            /// Only groups in the current room whose run matches the current epoch are filled.
            /// </summary>
            internal void PopulateBombs(Transform frame,PropCatalog catalog,GameObject template){
                foreach(var bomb in bombs)if(bomb&&bomb.SameRoom&&bomb.MatchesRun(SharedWorld.Epoch))bomb.Populate(frame,catalog,template);
            }
            /// <summary>
            /// Retires every live group and forgets all of them.
            /// </summary>
            internal void ReleaseBombs(){ foreach(var bomb in bombs) if(bomb)bomb.Retire(); bombs.Clear(); }
        }
    }
}
