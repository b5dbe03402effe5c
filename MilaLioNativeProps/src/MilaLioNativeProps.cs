/*
 * Builds and tracks networked camp props (campfire, food spawner, respawn statue, backpack spawner
 * and luggage chests) under a CampfireRoot, and adds helpers for charged grass: a lightning
 * ribbon, a material pair and a per-site variant. TryBuild is polled; it attaches a
 * CampfireSiteRuntime to the camp root, whose CampBuildPlan records which catalog sites exist, and
 * on the master client claims each site through SharedWorld and instantiates a room object whose
 * path encodes site index, segment and prefab. CreateSite builds one site's object from a cached
 * template. DeferredCampSite parks such an object when no camp root is found, and CompleteDeferred
 * later runs the same Configure step on it. OwnedNativeProp marks props so the host removes them
 * from the room when they are disabled. NativeCampfirePresentation copies a cached campfire's
 * visual children and rewires its private fields by reflection.
 */
using HarmonyLib;
using Peak;
using Photon.Pun;
using MilaLioLightning;
using MilaLioSolo;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MilaLioNativeProps
{
    // Identifies Mivanix's own networked props.  On the host, disabling one
    // removes it from the room unless an explicit cleanup already started.
    public sealed class OwnedNativeProp : MonoBehaviour
    {
        /// <summary>
        /// Entries are added on enable but removed only on destroy, so disabled props stay listed.
        /// </summary>
        public static readonly HashSet<OwnedNativeProp> All = new HashSet<OwnedNativeProp>();
        public string epoch;
        public string site;
        public bool camp;
        /// <summary>
        /// Once true, OnDisable does nothing; it is set either by SuppressNetworkCleanup or just
        /// before this component's own network destroy.
        /// </summary>
        private bool deleting;

        // Used immediately before our own explicit multiplayer cleanup, so the
        // component's cleanup path does not destroy the same networked object
        // a second time.
        internal void SuppressNetworkCleanup()
        {
            deleting = true;
        }

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            // Only the master client, in a room and in play mode, removes the prop; everyone else
            // just lets it disable.
            if (deleting || !Application.isPlaying || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            PhotonView view = GetComponent<PhotonView>();
            // A view with ViewID 0 has no network identity, so there is nothing to remove from the
            // room.
            if (!view || view.ViewID == 0)
                return;
            // Set before Destroy so a second disable raised while the object is being destroyed
            // returns early.
            deleting = true;
            try { PhotonNetwork.Destroy(gameObject); }
            catch (Exception exception)
            {
                // Best-effort cleanup; it must not turn an unload into an error.
                Debug.LogWarning("Mivanix network prop cleanup: " + exception.Message);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }
    }

    public static class ChestLootPolicy
    {
        /// <summary>
        /// In weighted mode the result is the largest spot list among entries with positive weight,
        /// not the sum: entries of 3 spots (weight 1) and 5 spots (weight 0) give 3. Otherwise it
        /// is the plain spot count, or 0 when that list is null.
        /// </summary>
        public static int SpotCount(Luggage chest)
        {
            if (chest.spawnPointMode == Spawner.SpawnPointMode.Weighted)
            {
                int n = 0;
                if (chest.weightedSpawnSpots != null)
                    foreach (Spawner.WeightedSpawnPointEntry entry in chest.weightedSpawnSpots)
                        if (entry != null && entry.spawnSpots != null && entry.weight > 0)
                            n = Math.Max(n, entry.spawnSpots.Count);
                return n;
            }
            return chest.spawnSpots?.Count ?? 0;
        }

        /// <summary>
        /// Only chests in Random spawn mode are changed; any other mode returns false and leaves
        /// the chest as it is. "LuggageAncient" selects the StoveAncient pool and every other name
        /// selects Stove, then the mode becomes Campfire.
        /// </summary>
        public static bool Configure(Luggage chest, string sourceName = "LuggageSmall")
        {
            // A missing chest throws instead of returning false, so a chest site whose object has
            // no Luggage fails loudly.
            if (!chest) throw new ArgumentNullException("chest");
            if (chest.spawnMode != Spawner.SpawnMode.Random)
                return false;
            chest.spawnPool = sourceName == "LuggageAncient" ? SpawnPool.StoveAncient : SpawnPool.Stove;
            chest.spawnMode = Spawner.SpawnMode.Campfire;
            return true;
        }

    }

    // Short-lived lightning ribbon from a charged plant to a moving endpoint.
    public sealed class GrassDischargeVisual
    {
        private readonly Transform parent;
        private readonly Transform source;
        private readonly Material material;
        /// <summary>
        /// Null means idle: Tick does nothing until Begin sets an endpoint.
        /// </summary>
        private Func<Vector3> target;
        private double end;
        public ElectricRibbon ribbon { get; private set; }
        public Vector3[] Points { get; private set; }

        public GrassDischargeVisual(Transform parent, Transform plant, Material material)
        {
            this.parent = parent;
            source = plant; this.material = material;
        }

        /// <summary>
        /// The ribbon is created once, starts inactive and is reused by later strikes; it is
        /// parented with local values kept.
        /// </summary>
        private void EnsureRibbon()
        {
            // Unity's null check also treats a destroyed ribbon as missing, so one is rebuilt.
            if (ribbon) return;
            GameObject go = new GameObject("PF_GrassPlayerStrike");
            go.transform.SetParent(parent, false);
            ribbon = go.AddComponent<ElectricRibbon>();
            ribbon.sharedMaterial = material;
            ribbon.widthMultiplier = 0.1f;
            ribbon.startColor = new Color(0.64f, 0.72f, 1f);
            ribbon.endColor = new Color(0.94f, 0.9f, 1f);
            go.SetActive(false);
        }

        /// <summary>
        /// Calling Begin during a strike replaces the endpoint and restarts the timer from now.
        /// </summary>
        public void Begin(double now, Func<Vector3> endpoint)
        {
            target = endpoint ?? throw new ArgumentNullException("endpoint");
            end = now + GrassStrikeClock.VisualDuration;
            EnsureRibbon();
            ribbon.gameObject.SetActive(true);
            Render(now);
        }

        public void Tick(double now)
        {
            if (target == null) return;
            // The strike ends when time runs out or the source plant is destroyed; the ribbon is
            // hidden, not destroyed.
            if (now >= end || !source)
            {
                ribbon.gameObject.SetActive(false);
                target = null;
                return;
            }
            Render(now);
        }

        private void Render(double now)
        {
            // The strike starts 0.65 units above the plant's pivot.
            Vector3 start = source.position + Vector3.up * 0.65f;
            // The endpoint is sampled every render, so the ribbon follows a moving target.
            Vector3 hit = target();
            // Thirteen points give twelve segments.
            Vector3[] points = new Vector3[13];
            // Transverse jitter that is strongest in the middle of the strike.
            float phase = (float)now * 45f;
            for (int i = 0; i < points.Length; i++)
            {
                float t = i / (float)(points.Length - 1);
                // The envelope is 0 at both ends and peaks at 0.24 in the middle; for i = 3, t =
                // 0.25 and the amplitude is sin(π/4)·0.24 ≈ 0.17.
                float envelope = Mathf.Sin(t * Mathf.PI) * 0.24f;
                // Each axis uses its own frequency and phase rate, and the phase moves with time,
                // so the zigzag changes shape every frame.
                points[i] = Vector3.Lerp(start, hit, t) + new Vector3(
                    Mathf.Sin(i * 15.3f + phase),
                    Mathf.Sin(i * 23.1f + phase * .93f),
                    Mathf.Cos(i * 19.7f + phase * .97f)) * envelope;
            }
            // Pinning the endpoints removes the float residue of sin(π), so the ribbon touches
            // plant and target exactly.
            points[0] = start;
            points[points.Length - 1] = hit;
            // A new array is built on every render; Points holds the most recent one.
            Points = points;
            // Width fades over the last 0.2 of the clock: 0.1 left gives life 0.5 and width 0.05,
            // while anything above 0.2 clamps to full width 0.1.
            float life = Mathf.Clamp01((float)((end - now) / .2));
            ribbon.widthMultiplier = .1f * life;
            ribbon.SetPositions(points);
        }
    }

    // Stable decorative variants: every peer computes the same index from the
    // world seed and the site.
    public static class ChargedGrassStyle
    {
        public const string Id = "mivanix-arc-sedge-v1";
        public const int Variants = 6;
        /// <summary>
        /// Deterministic for a given seed and site, so every peer agrees. Using site + 1 keeps site
        /// 0 from multiplying to zero; unchecked arithmetic wraps instead of throwing, and the
        /// shift-xor-multiply steps spread the bits.
        /// </summary>
        public static int Variant(int seed, int site)
        {
            uint h = unchecked((uint)(seed ^ ((site + 1) * unchecked((int)0x9e3779b9))));
            h ^= h >> 16; h *= 0x85ebca6bU; h ^= h >> 13;
            // Unsigned modulo keeps the result in 0..5.
            return (int)(h % Variants);
        }
    }

    /// <summary>
    /// Owns two copies of the source material; Dispose destroys both.
    /// </summary>
    public sealed class GrassSurfaceMaterials : IDisposable
    {
        public readonly Material Outdoor, Cave;
        public GrassSurfaceMaterials(Material source)
        {
            // The source shader must expose both properties, otherwise construction fails before
            // anything is copied.
            if (!source || !source.HasProperty("_CaveWeight") || !source.HasProperty("_OutdoorFill"))
                throw new InvalidOperationException("Charged grass lighting asset is out of date");
            Outdoor = new Material(source); Outdoor.name = "PF_ArcSedge_Outdoor";
            Cave = new Material(source); Cave.name = "PF_ArcSedge_Cave";
            // The two copies differ only in _CaveWeight: 0 for outdoor, 1 for cave.
            Outdoor.SetFloat("_CaveWeight", 0f); Cave.SetFloat("_CaveWeight", 1f);
        }
        public void Apply(Renderer renderer, int zone)
        {
            // Zone must be 0, 1 or 2; zones 0 and 1 share the outdoor material, and a missing
            // renderer throws the same exception.
            if (!renderer || zone < 0 || zone > 2) throw new ArgumentOutOfRangeException();
            // Assigning sharedMaterial makes every renderer use these two instances instead of
            // getting its own copy.
            renderer.sharedMaterial = zone == 2 ? Cave : Outdoor;
        }
        private static void Release(UnityEngine.Object value)
        {
            if (!value) return;
            // Destroy is deferred and allowed only in play mode; outside it, DestroyImmediate is
            // used.
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
        public void Dispose() { Release(Outdoor); Release(Cave); }
    }

    // Builds the native camp sites of a Mivanix camp under its CampfireRoot.
    public sealed class CampfireSiteRuntime : MonoBehaviour
    {
        /// <summary>
        /// Set by each Build pass: true only when the campfire visuals are installed and the plan
        /// is complete for the current player count.
        /// </summary>
        public bool Complete { get; private set; }
        public int BuiltSites { get { return plan?.Built ?? 0; } }
        /// <summary>
        /// Comma-separated prefab names still missing from the template cache, plus "Campfire
        /// presentation" until that step succeeds.
        /// </summary>
        public string Waiting { get; private set; }
        /// <summary>
        /// One "name:pool:mode:spots" entry per chest child named PF_Camp_3_*, inactive ones
        /// included.
        /// </summary>
        public string[] LootConfiguration { get { return GetComponentsInChildren<Luggage>(true).Where(c => c && c.name.StartsWith("PF_Camp_3_", StringComparison.Ordinal)).Select(c => c.name + ":" + c.spawnPool + ":" + c.spawnMode + ":" + ChestLootPolicy.SpotCount(c)).ToArray(); } }
        private static readonly System.Reflection.BindingFlags Fields = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        public static readonly string[] Extra = { "Campfire", "CampfireFoodSpawner", "PF_RespawnStatue", "PF_BackpackSpawner" };
        /// <summary>
        /// Room objects this peer instantiated; OnDestroy removes them.
        /// </summary>
        private readonly List<UnityEngine.GameObject> owned = new List<UnityEngine.GameObject>();
        /// <summary>
        /// Captured when the plan is first created; the trackers of owned objects are removed from
        /// it on destroy.
        /// </summary>
        private System.Collections.Generic.List<Peak.SpawnedItemTracker> registry;
        private CampBuildPlan plan;
        private bool visualReady;
        /// <summary>
        /// Unscaled time before which TryBuild will not run another Build pass.
        /// </summary>
        private float nextAttempt;
        /// <summary>
        /// Progress is logged only when Waiting changes; a change in Complete alone writes no line.
        /// </summary>
        private string lastWaiting;


        /// <summary>
        /// Walks up from frame, and at each ancestor checks for a direct child named CampfireRoot;
        /// the nearest match wins, null if there is none.
        /// </summary>
        public static UnityEngine.Transform CampRoot(UnityEngine.Transform frame)
        { for (var a = frame; a; a = a.parent) { var r = a.Find("CampfireRoot"); if (r) return r; } return null; }
        /// <summary>
        /// Kinds 0, 1, 2 and 4 map to fixed prefabs; every other kind, chests included, takes its
        /// name from the site's model.
        /// </summary>
        public static string Prefab(CampSite s)
        {
            return s.kind == 0 ? "BakedMivanixTree" : s.kind == 1 ? "CampfireFoodSpawner" : s.kind == 2 ? "PF_RespawnStatue" : s.kind == 4 ? "PF_BackpackSpawner" : NativePropsTrial.PrefabName(s.model + 2);
        }
        // An incomplete camp is retried at most once a second.
        public static bool TryBuild(UnityEngine.Transform frame, PropCatalog catalog,
            Dictionary<string, GameObject> templates)
        {
            // An empty camp list counts as finished at once.
            if (catalog.camp.Length == 0) return true;
            // Without a camp root nothing is attached yet, and the caller retries later.
            UnityEngine.Transform camp = CampRoot(frame); if (!camp) return false;
            CampfireSiteRuntime runtime = camp.GetComponent<CampfireSiteRuntime>();
            if (!runtime) runtime = camp.gameObject.AddComponent<CampfireSiteRuntime>();
            // The retained wall is optional; floor is the nearest ancestor named FloorRoot, or
            // null.
            UnityEngine.Transform wall = camp.Find("RetainedHybridSummit/PF_RetainedSummitWall");
            if (wall)
            {
                UnityEngine.Transform floor = frame;
                while (floor && floor.name != "FloorRoot") floor = floor.parent;
                var retained = camp.GetComponent<RetainedSummitWall>();
                if (!retained) retained = camp.gameObject.AddComponent<RetainedSummitWall>();
                retained.Configure(floor, wall);
            }
            // Completion is rechecked against the current player count, because a joining player
            // can make a food site required again: a site needing 3 players is skipped with 2 but
            // pending with 3.
            if (runtime.Complete && runtime.plan != null && runtime.plan.Complete(PhotonNetwork.CurrentRoom.PlayerCount))
                return true;
            if (Time.unscaledTime < runtime.nextAttempt) return false;
            // Limits Build to one pass per second of unscaled time, even while paused.
            runtime.nextAttempt = Time.unscaledTime + 1f;
            runtime.Build(frame, catalog, templates);
            return runtime.Complete;
        }

        /// <summary>
        /// The returned object is still inactive, as NewNode leaves it, and is parented keeping its
        /// local pose; a missing camp root throws.
        /// </summary>
        public static GameObject CreateSite(UnityEngine.Transform frame, PropCatalog catalog,
            int index, int segment, Dictionary<string, GameObject> templates)
        {
            CampSite site = Site(catalog, index);
            UnityEngine.Transform camp = CampRoot(frame);
            if (!camp) throw new Exception("Native camp root not ready");
            GameObject o = NewNode(site.kind, Prefab(site), index, templates);
            Configure(o, site, segment, camp, templates, false);
            return o;
        }

        private static CampSite Site(PropCatalog catalog, int index)
        {
            // Rejects indices outside the catalog and tree sites, which are generated locally
            // rather than spawned over the network.
            if (index < 0 || index >= catalog.camp.Length) throw new Exception("Invalid shared camp site");
            CampSite site = catalog.camp[index];
            if (site.kind == 0) throw new Exception("Baked trees must not be network-spawned");
            return site;
        }

        /// <summary>
        /// Inverse of Prefab for network-spawned kinds: any "Luggage…" name is a chest (3), unknown
        /// names give -1, and 0 is never returned.
        /// </summary>
        public static int KindOf(string prefab)
        { return prefab == "CampfireFoodSpawner" ? 1 : prefab == "PF_RespawnStatue" ? 2 :
                prefab == "PF_BackpackSpawner" ? 4 : (prefab != null && prefab.StartsWith("Luggage", StringComparison.Ordinal)) ? 3 : -1; }

        /// <summary>
        /// Every node comes back inactive and named PF_Camp_&lt;kind&gt;_&lt;index&gt;, the name
        /// Build looks for to detect existing sites. Backpack nodes are a bare object with a
        /// PhotonView; the others are template copies.
        /// </summary>
        public static GameObject NewNode(int kind, string prefab, int index, Dictionary<string, GameObject> templates)
        {
            GameObject o;
            if (kind == 4)
            {
                o = new GameObject("PF_Camp_" + kind + "_" + index);
                o.SetActive(false);
                o.AddComponent<PhotonView>();
            }
            else
            {
                GameObject prefabRoot;
                if (!templates.TryGetValue(prefab, out prefabRoot)) throw new Exception("Camp template not cached: " + prefab);
                o = UnityEngine.Object.Instantiate(prefabRoot);
                o.SetActive(false); o.name = "PF_Camp_" + kind + "_" + index;
            }
            return o;
        }

        /// <summary>
        /// Kind-specific setup runs before parenting and tracking; keepWorldPose is false for fresh
        /// nodes and true for deferred ones moved out of the holder.
        /// </summary>
        private static void Configure(GameObject o, CampSite s, int segment, UnityEngine.Transform camp, Dictionary<string, GameObject> templates, bool keepWorldPose)
        {
            // The templates indexer throws if the backpack template is not cached.
            if (s.kind == 4) NativeCampSetup.Backpack(o, templates[Prefab(s)].GetComponent<SingleItemSpawner>());
            if (s.kind == 1) NativeCampSetup.Food(o, s.requirement);
            if (s.kind == 3) ChestLootPolicy.Configure(o.GetComponent<Luggage>(), Prefab(s));
            o.transform.SetParent(camp, keepWorldPose);
            NativeCampSetup.Track(o, NativeCampSetup.Registry());
            if (s.kind == 2)
            { RespawnChest c = o.GetComponentInChildren<RespawnChest>(true);
              if (!c) throw new Exception("Native statue behavior missing");
              // The property may be non-public; Enum.ToObject turns the segment number into the
              // property's enum type.
              var p = typeof(RespawnChest).GetProperty("SegmentNumber", Fields);
              p.SetValue(c, Enum.ToObject(p.PropertyType, segment), null);
              o.AddComponent<CampStatuePalette>().Apply(camp); }
        }

        /// <summary>
        /// Returns how many deferred sites were configured; with no camp root or catalog it returns
        /// 0 and leaves them waiting. Iterating a snapshot allows removing entries inside the loop.
        /// </summary>
        public static int CompleteDeferred(UnityEngine.Transform frame, PropCatalog catalog,
            Dictionary<string, GameObject> templates)
        {
            UnityEngine.Transform camp = CampRoot(frame);
            if (!camp || catalog == null) return 0;
            int n = 0;
            foreach (DeferredCampSite entry in DeferredCampSite.All.ToArray())
            {
                // Markers that were already destroyed are only pruned.
                if (!entry) { DeferredCampSite.All.Remove(entry); continue; }
                CampSite site = Site(catalog, entry.index);
                if (Prefab(site) != entry.prefab)
                    throw new Exception("Deferred camp site " + entry.index + " does not match this map");
                Configure(entry.gameObject, site, entry.segment, camp, templates, true);
                OwnedNativeProp owned = entry.GetComponent<OwnedNativeProp>();
                if (owned) owned.epoch = SharedWorld.Epoch;
                // Only the marker component is destroyed, not the site; it is removed from the set
                // first because Destroy takes effect later.
                DeferredCampSite.All.Remove(entry); UnityEngine.Object.Destroy(entry); n++;
            }
            return n;
        }

        /// <summary>
        /// The first pass creates the plan and captures the registry; later passes reuse them and
        /// retry only what is still pending.
        /// </summary>
        private void Build(UnityEngine.Transform frame, PropCatalog catalog, Dictionary<string, GameObject> templates)
        {
            if (plan == null) { plan = new CampBuildPlan(catalog.camp); registry = NativeCampSetup.Registry(); }
            int players = PhotonNetwork.CurrentRoom.PlayerCount;
            GameObject source;
            // Stays false until a Campfire template is cached and a Campfire exists under the camp
            // root, so this is retried on later passes.
            if (!visualReady && templates.TryGetValue("Campfire", out source))
            { Campfire campfire = GetComponentInChildren<Campfire>(true);
              if (campfire)
              { NativeCampfirePresentation.Install(campfire, source.GetComponent<Campfire>());
                // Reapplies the campfire's own advanceToSegment through the Campfire_Set_Segment
                // modifier with empty spawn data.
                var advance = new Campfire_Set_Segment { Segment = campfire.advanceToSegment };
                advance.ModifyObject(campfire.gameObject, new PropSpawner.SpawnData());
                visualReady = true; }
            }
            bool spawned = false;
            // Claim only sites with a cached native prefab this peer can spawn.
            int[] order = plan.Pending(players, s => s.kind == 0 || templates.ContainsKey(Prefab(s)));
            foreach (int index in order)
            {
                CampSite site = catalog.camp[index];
                if (site.kind == 0)
                {
                    // A tree site must already exist under PF_CampTrees; if it does not, the pass
                    // throws instead of waiting.
                    if (!transform.Find("PF_CampTrees/PF_CampTree_" + index))
                        throw new Exception("Generated Mivanix camp tree missing");
                    plan.Commit(index);
                }
                else
                {
                    var existing = transform.Find("PF_Camp_" + site.kind + "_" + index);
                    // Seeing the child or a claim means some peer has created the site, so this
                    // peer commits it without spawning.
                    if (existing || SharedWorld.SiteClaimed("camp:" + index)) { plan.Commit(index); continue; }
                    // Only the master spawns; if the claim fails, the site stays pending for the
                    // next pass.
                    if (!PhotonNetwork.IsMasterClient || !SharedWorld.ClaimSite("camp:" + index)) continue;
                    // Site coordinates are local to frame; the rotation tilts up onto the site
                    // normal, then applies yaw about that normal.
                    Vector3 position = frame.TransformPoint(new Vector3(site.x, site.y, site.z));
                    Quaternion rotation = frame.rotation
                        * Quaternion.FromToRotation(Vector3.up, new Vector3(site.nx, site.ny, site.nz))
                        * Quaternion.Euler(0f, site.yaw, 0f);
                    // The current segment is read from MapHandler's non-public field by
                    // reflection.
                    int segment = (int)typeof(MapHandler).GetField("currentSegment", Fields).GetValue(Zorro.Core.Singleton<MapHandler>.Instance);
                    // The instantiation path carries index, segment and prefab, for example
                    // "PFNativeProps/Camp/5/2/PF_RespawnStatue" for site 5 in segment 2.
                    GameObject o = PhotonNetwork.InstantiateRoomObject("PFNativeProps/Camp/" + index + "/" + segment + "/" + Prefab(site), position, rotation);
                    owned.Add(o); plan.Commit(index); spawned = true;
                }
            }
            // Populate runs only when this pass spawned something, and only on the master.
            if (spawned && PhotonNetwork.IsMasterClient)
                NativeCampSetup.Populate(gameObject);
            // Trees, and food sites needing more players than are present, are left out; duplicate
            // names collapse to one.
            Waiting = string.Join(",", catalog.camp
                .Where(s => s.kind != 0 && !(s.kind == 1 && s.requirement > players))
                .Select(Prefab).Where(n => !templates.ContainsKey(n))
                .Concat(visualReady ? new string[0] : new [] { "Campfire presentation" })
                .Distinct().ToArray());
            Complete = visualReady && plan.Complete(players);
            if (Waiting != lastWaiting)
            {
                lastWaiting = Waiting;
                Debug.Log("Mivanix native camp progress: " + plan.Built + " sites; "
                    + (Complete ? "complete" : "waiting only for " + Waiting));
            }
        }

        /// <summary>
        /// Only objects this peer spawned are cleaned: their trackers leave the registry, then they
        /// are network-destroyed if this peer owns the view in a room, otherwise destroyed locally.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject o in owned) if (o)
                {
                    PhotonView v;
                    if (registry != null)
                        foreach (var tracker in o.GetComponentsInChildren<Peak.SpawnedItemTracker>(true))
                            registry.Remove(tracker);
                    v = o.GetComponent<PhotonView>();
                    if (PhotonNetwork.InRoom && v && v.IsMine) PhotonNetwork.Destroy(o);
                    else UnityEngine.Object.Destroy(o);
                }
            owned.Clear();
        }
    }

    // A camp site can arrive before the map is ready.  Keep its native template
    // in an inactive holder, then run the same configuration the immediate path
    // uses.
    public sealed class DeferredCampSite : MonoBehaviour
    {
        /// <summary>
        /// Sites still waiting for the map; entries leave on OnDestroy or in CompleteDeferred.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<DeferredCampSite> All = new System.Collections.Generic.HashSet<DeferredCampSite>();
        /// <summary>
        /// One inactive holder, created on first use and shared by all deferred sites, so parked
        /// copies stay inactive.
        /// </summary>
        private static UnityEngine.Transform holder;
        public int index;
        public int segment;
        public string prefab;

        public static GameObject Create(string prefab, int index, int segment, System.Collections.Generic.Dictionary<string, UnityEngine.GameObject> templates)
        {
            int kind = CampfireSiteRuntime.KindOf(prefab);
            // Rejects unknown names (-1); tree sites can never be deferred.
            if (kind < 1) throw new Exception("Unknown camp site prefab: " + prefab);
            if (!holder)
            {
                var go = new UnityEngine.GameObject("PF_DeferredCampSites");
                go.SetActive(false); holder = go.transform;
            }
            var o = CampfireSiteRuntime.NewNode(kind, prefab, index, templates);
            o.transform.SetParent(holder, false);
            var marker = o.AddComponent<DeferredCampSite>();
            marker.index = index; marker.segment = segment; marker.prefab = prefab;
            All.Add(marker);
            Debug.Log("Mivanix camp site " + index + " (" + prefab + ") arrived before the map was ready; it will be set up once the map is ready.");
            return o;
        }
        private void OnDestroy() { All.Remove(this); }
    }

    // Copies the native campfire's visual children under the camp's campfire and
    // points its private references at the copies.
    public static class NativeCampfirePresentation
    {
        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// A missing field makes GetField return null and throws here; Set reports the same case as
        /// MissingFieldException.
        /// </summary>
        private static T Get<T>(UnityEngine.Component c, string name) { return (T)c.GetType().GetField(name, Flags).GetValue(c); }
        private static void Set(UnityEngine.Component c, string name, object value)
        {
            System.Reflection.FieldInfo f = c.GetType().GetField(name, Flags);
            if (f == null) throw new System.MissingFieldException(c.GetType().Name, name);
            f.SetValue(c, value);
        }
        /// <summary>
        /// Builds the slash path from below root down to p, e.g. root/Logs/Fire gives "Logs/Fire";
        /// it throws if p is not under root.
        /// </summary>
        private static string Relative(UnityEngine.Transform p, UnityEngine.Transform root)
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            while (p && p != root) { names.Add(p.name); p = p.parent; }
            if (p != root) throw new System.Exception("Native fire reference leaves its prefab");
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        public static GameObject Install(UnityEngine.Component target, UnityEngine.Component source)
        {
            if (!target || !source || !Get<Transform>(source, "logRoot")) throw new Exception("Native campfire presentation is incomplete");
            // The target's own children stay inactive; only the copies are shown.
            foreach (Transform child in target.transform) child.gameObject.SetActive(false);
            GameObject visuals = new GameObject("PF_NativeCampfireVisuals");
            // Built inactive and activated only after every reference is rewired.
            visuals.SetActive(false);
            visuals.transform.SetParent(target.transform, false);
            foreach (Transform child in source.transform)
            {
                GameObject copiedNode = UnityEngine.Object.Instantiate(child.gameObject, visuals.transform, false);
                // Instantiate appends "(Clone)"; restoring the name keeps the path lookups in
                // copyOf working.
                copiedNode.name = child.name;
                // The copies are purely visual; behaviours are stripped.
                foreach (MonoBehaviour behaviour in copiedNode.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }
            // Maps a source component to its copy through the same relative path under visuals.
            Func<UnityEngine.Component, Transform> copyOf = c => visuals.transform.Find(Relative(c.transform, source.transform));
            Set(target, "logRoot", copyOf(Get<Transform>(source, "logRoot")));
            foreach (string name in new [] { "fireParticles", "smokeParticlesOff", "smokeParticlesLit" })
            {
                ParticleSystem particles = Get<ParticleSystem>(source, name);
                // Particle references are required, while the lit toggles below may be null and
                // stay null.
                if (!particles) throw new Exception("Native campfire particle reference missing: " + name);
                Set(target, name, copyOf(particles).GetComponent<ParticleSystem>());
            }
            foreach (string name in new [] { "enableWhenLit", "disableWhenLit" })
            {
                GameObject toggled = Get<GameObject>(source, name);
                Set(target, name, toggled ? copyOf(toggled.transform).gameObject : null);
            }
            // These values are copied from the source campfire unchanged.
            foreach (string name in new [] { "endSize", "endRot", "burnsFor", "cookTime", "moraleBoostRadius", "moraleBoostBaseline",
                "moraleBoostPerAdditionalScout", "injuryReduction", "fireStart", "extinguish", "moraleBoost" })
                Set(target, name, Get<object>(source, name));
            AudioSource loop = Get<AudioSource>(source, "loop");
            if (loop)
            {
                // Only the listed audio settings are carried over to a new source on the visuals
                // root.
                AudioSource copiedLoop = visuals.AddComponent<AudioSource>();
                copiedLoop.clip = loop.clip;
                copiedLoop.loop = loop.loop;
                copiedLoop.spatialBlend = loop.spatialBlend;
                copiedLoop.volume = loop.volume;
                copiedLoop.minDistance = loop.minDistance;
                copiedLoop.maxDistance = loop.maxDistance;
                Set(target, "loop", copiedLoop);
            }
            // The first mesh renderer among the copies, or null if they have none.
            Set(target, "mainRenderer", visuals.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault());
            ParticleSystem fire = Get<ParticleSystem>(target, "fireParticles");
            // startRot and startSize are taken from the copied fire particles' constant emission
            // rate and start-size range.
            Set(target, "startRot", fire.emission.rateOverTime.constant);
            ParticleSystem.MinMaxCurve startSize = fire.main.startSize;
            Set(target, "startSize", new Vector2(startSize.constantMin, startSize.constantMax));
            visuals.SetActive(true);
            { System.Type type = target.GetType();
              // The toggles are set to match Lit now, so a fire that is already lit shows its lit
              // state at once.
              bool lit = (bool)type.GetProperty("Lit", Flags).GetValue(target, null);
              GameObject enableWhenLit = Get<GameObject>(target, "enableWhenLit"), disableWhenLit = Get<GameObject>(target, "disableWhenLit");
              if (enableWhenLit) enableWhenLit.SetActive(lit); if (disableWhenLit) disableWhenLit.SetActive(!lit); }
            return visuals;
        }
    }

    // Tracks which camp sites have been created; food sites only count when
    // enough players are in the room.
    public sealed class CampBuildPlan
    {
        /// <summary>
        /// Holds the caller's array itself; commits are tracked only in done.
        /// </summary>
        private readonly CampSite[] sites;
        private readonly bool[] done;

        public CampBuildPlan(CampSite[] sites)
        {
            this.sites = sites ?? throw new ArgumentNullException();
            done = new bool[sites.Length];
        }

        /// <summary>
        /// Counts every committed site, trees included.
        /// </summary>
        public int Built { get { return done.Count(x => x); } }

        /// <summary>
        /// Ascending indices that are not done, pass the available filter, and, for food sites,
        /// need no more players than are present.
        /// </summary>
        public int[] Pending(int players, Func<CampSite, bool> available)
        {
            return Enumerable.Range(0, sites.Length)
                .Where(i => !done[i] && (sites[i].kind != 1 || sites[i].requirement <= players) && available(sites[i]))
                .ToArray();
        }

        /// <summary>
        /// True when every site is done or is a food site needing more players; a plan with no
        /// sites is complete.
        /// </summary>
        public bool Complete(int players)
        {
            return Enumerable.Range(0, sites.Length)
                .All(i => done[i] || (sites[i].kind == 1 && sites[i].requirement > players));
        }

        public void Commit(int site)
        {
            // Committing twice throws, so callers must only commit indices that Pending returned
            // in this pass.
            if (site < 0 || site >= done.Length || done[site])
                throw new InvalidOperationException("Camp site already created or invalid");
            done[site] = true;
        }
    }
}
