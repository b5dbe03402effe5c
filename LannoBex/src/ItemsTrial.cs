/*
 * Loads a hash-checked binary catalog of item models at startup and builds the prefab factory,
 * icon library, chest loot and eye-beam effect from it, then registers a prefab path prefix and
 * Harmony patches. Update retries preparation once a second until Factory.Prepare succeeds. After
 * that it schedules owner resyncs, finds the island terrain frame, reads item sites for the
 * current seed and, with authority, claims and spawns each site as a networked room object. Any
 * caught exception sets a shared failed flag that halts Update and LateUpdate; a runtime failure
 * can clear on loading Title or Airport, a startup failure cannot. Release unwinds everything
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using MilaLio;
using MilaLioGeneration;
using MilaLioLightning;
using MilaLioNativeProps;
using MilaLioSolo;
using UnityEngine;
using Zorro.Core.Serizalization;
using Object = UnityEngine.Object;

namespace LannoBex
{
    /// <summary>
    /// BepInEx loads this plugin only after the listed MilaLio plugins at or above the given
    /// versions, and the execution order of 1250 runs its Update after scripts at the default order
    /// of 0.
    /// </summary>
    [BepInPlugin(Id, "LannoBex", Version)]
    [BepInDependency("local.peak.milalio.solo", "0.5.5")]
    [BepInDependency("local.peak.milalio.electrical", "0.4.0")]
    [BepInDependency("local.peak.milalio.lightning", "0.3.2")]
    [BepInDependency("local.peak.milalio.nativeprops", "0.2.6")]
    [BepInDependency("local.peak.milalio.cavebugs", "0.2.4")]
    [DefaultExecutionOrder(1250)]
    public sealed class ItemsTrial : BaseUnityPlugin
    {
        public const string Id = "local.peak.milalio.items", Version = "1.0.1";
        /// <summary>
        /// Set in Awake and cleared in Release only while it still points at this plugin; the
        /// static Event method reads it to find the log and the folder.
        /// </summary>
        public static ItemsTrial Instance;
        public PrefabFactory Factory { get; private set; }
        public IconLibrary Icons { get; private set; }
        /// <summary>
        /// Becomes true only once Factory.Prepare has succeeded and no failure is pending;
        /// LateUpdate checks it before ticking the eye beams.
        /// </summary>
        public bool Ready { get { return ready && !failed; } }
        public ChestLoot Chests { get; private set; }
        /// <summary>
        /// Read from MilaLioItems.settings.json; modelSha256 must equal Hash of the model file
        /// exactly, as uppercase hex without dashes.
        /// </summary>
        [Serializable] sealed class Settings { public string modelSha256; public bool chestLootEnabled; }
        bool chestLootEnabled;
        /// <summary>
        /// Reports false after any failure, even though the stored setting is kept.
        /// </summary>
        public bool ChestLootEnabled { get { return chestLootEnabled && !failed; } }
        /// <summary>
        /// prepared records that Factory.Prepare succeeded once, so a recovery can restore ready
        /// without preparing again; startupFailed blocks recovery; released makes Release run only
        /// once.
        /// </summary>
        bool ready, failed, worldWasReady, released, prepared, startupFailed;
        /// <summary>
        /// revision and players start at -1 so the first comparison with the live values always
        /// differs; seedWarning holds the last seed already warned about, so each mismatched seed
        /// is logged once.
        /// </summary>
        int revision=-1, players=-1, spawned, resyncPasses, resyncItems, seedWarning;
        RoomDataSync roomSync;
        string error, folder;
        ModelLibrary models;
        Harmony harmony;
        EyeBeams eyes;
        Transform frame;
        ItemSites sites;
        /// <summary>
        /// All times are in unscaled seconds; a resyncAt or resyncAgainAt of 0 means no pass is
        /// scheduled.
        /// </summary>
        float nextPoll, nextReport, nextPrepare, resyncAt, resyncAgainAt;
        [Serializable] sealed class Report
        {
            public string utc, error;
            public string version=Version;
            public bool ready, failed, chestLootEnabled;
            public int seed, sites, spawned, liveItems, naturalOwlberrySites;
            public int resyncPasses, resyncItems, eyeObservedPlayers, eyeVisibleShafts;
            public int chestLootDraws, chestLootFallbacks, hangingOwlberries, waitingOwlberryStalks;
            public double eyeSeconds, stiffnessImmuneSeconds;
            public string heldVisual;
            public string[] items;
            public string eyeRenderStatus;
        }

        /// <summary>
        /// Returns the 64-character uppercase hex SHA-256 of the bytes, with BitConverter's dashes
        /// removed.
        /// </summary>
        static string Hash(byte[] b) { using(var x=SHA256.Create()) return BitConverter.ToString(x.ComputeHash(b)).Replace("-", ""); }
        void Awake()
        {
            // The folder is created before the try block, so Event and ReportNow can still write
            // when startup fails.
            Instance=this; folder=Path.Combine(UnityEngine.Application.persistentDataPath, "Mivanix", "Items"); Directory.CreateDirectory(folder);
            try
            {
                NativeCompatibility.CheckPatches(typeof(ItemsTrial).Assembly);
                string plugin=Path.GetDirectoryName(Info.Location);
                var settings=JsonUtility.FromJson<Settings>(File.ReadAllText(Path.Combine(plugin, "MilaLioItems.settings.json")));
                byte[] data=File.ReadAllBytes(Path.Combine(plugin, "mivanix-item-models.bin"));
                // The comparison is ordinal and case-sensitive. A missing or mismatched model file
                // throws here, before any factory, patch or event handler exists.
                if(settings==null || Hash(data)!=settings.modelSha256) throw new InvalidDataException("Item model/settings mismatch");
                chestLootEnabled=settings.chestLootEnabled;
                NativeEffects.Check(); models=new ModelLibrary(data); Icons=new IconLibrary(null);
                Factory=new PrefabFactory(models, Icons); Chests=new ChestLoot(Factory); eyes=new EyeBeams();
                // Prefab paths starting with this prefix are served by the factory; Spawn builds
                // its paths from the same prefix.
                PrefabDispatch.RegisterExtension("0_Items/TFItems/", Factory);
                harmony=new Harmony(Id); harmony.PatchAll(typeof(ItemsTrial).Assembly);
                // A struck tree index is passed to every active item through TreeStruck.
                ItemTreeAPI.Struck += TreeStruck;
                roomSync=gameObject.AddComponent<RoomDataSync>();
                UnityEngine.SceneManagement.SceneManager.sceneLoaded+=SceneLoaded;
                Event("startup", "six items; native item data; Mivanix chest loot enabled="+chestLootEnabled);
            }
            catch(Exception e)
            {
                startupFailed=true;
                // Release undoes whatever part of the setup finished before the exception;
                // startupFailed above keeps SceneLoaded from ever clearing this failure.
                Release();
                SharedWorld.MarkStartupFailure("Lannobex");
                Fail(e);
            }
        }
        void SceneLoaded(UnityEngine.SceneManagement.Scene scene,UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Recovery happens only after a runtime failure, only if the plugin has not been
            // released, and only when Title or Airport loads.
            if(!(failed && !startupFailed && !released) ||
               (scene.name!="Title" && scene.name!="Airport")) return;
            // ready goes back to prepared so Factory.Prepare is not repeated; frame, sites and
            // revision are cleared so the next poll finds and reads them again.
            failed=false; error=null; ready=prepared; frame=null; sites=null; revision=-1;
            Event("recovered", "after a runtime failure, on loading "+scene.name);
        }
        void Update()
        {
            if(failed) return;
            try
            {
                // A failed preparation is retried at most once per second.
                if(!ready && Time.unscaledTime>=nextPrepare)
                {
                    nextPrepare=Time.unscaledTime+1f;
                    ready=Factory.Prepare();
                    if(ready) { prepared=true; Event("ready", "registered IDs62101..62106"); }
                }
                // Diagnostics are still written while waiting for preparation.
                if(!ready) { ReportNow(); return; }
                // Resyncs only on the frame SharedWorld.Ready turns true, not on every frame it
                // stays true.
                if(SharedWorld.Ready && !worldWasReady) ScheduleResync();
                worldWasReady=SharedWorld.Ready;
                // Also fires on the first ready frame, because players starts at -1.
                if(players!=PhotonNetwork.PlayerList.Length) { players=PhotonNetwork.PlayerList.Length; ScheduleResync(); }
                // Runs the second scheduled pass by moving resyncAt to now, so the check below
                // fires in the same frame. ScheduleResync at t=10 gives passes at t=11 and t=15.
                if(resyncAgainAt>0 && Time.unscaledTime>=resyncAgainAt) { resyncAt=Time.unscaledTime; resyncAgainAt=0; }
                if(resyncAt>0 && Time.unscaledTime>=resyncAt)
                {
                    resyncAt=0; int owned=0;
                    // Walks a copy of Active and syncs only items whose photon view this client
                    // owns; the count feeds the diagnostics.
                    foreach(var item in ItemStateBehaviour.Active.ToArray()) if(item && item.photonView && item.photonView.IsMine) { item.Sync(); owned++; }
                    resyncPasses++; resyncItems+=owned;
                    Event("owner-state-resync", "pass="+resyncPasses+" owned="+owned);
                }
                if(Time.unscaledTime>=nextPoll)
                {
                    // Frame search, site reading and spawning run at most every half second.
                    nextPoll=Time.unscaledTime+.5f;
                    var found=FindFrame();
                    bool mapReady=SoloGenerationPlugin.LocalMapReady;
                    // A new frame, a new run revision or a map that is not ready drops the cached
                    // sites so they are read again.
                    if(found!=frame || revision!=RunData.Revision || !mapReady)
                    {
                        frame=found; revision=RunData.Revision; sites=null;
                    }
                    if(frame && sites==null && mapReady)
                    {
                        var read=ItemSites.Read(GeneratedData.Read("item-sites.bin"));
                        // Sites are taken only when their seed matches the run's seed; otherwise
                        // the plugin keeps waiting and warns once for that run seed.
                        if(read.seed==RunData.Seed) { sites=read; seedWarning=0; }
                        else if(seedWarning!=RunData.Seed)
                        { seedWarning=RunData.Seed; Logger.LogWarning("Item sites for seed "+read.seed+" wait for the selected map, seed "+RunData.Seed+"."); }
                    }
                    // Only the authority spawns, and only while the world is ready and no run
                    // change is pending.
                    if(frame && sites!=null && SharedWorld.Ready && SharedWorld.Authority && !RunData.Pending) SpawnSites();
                }
                ReportNow();
            }
            catch(Exception e) { Fail(e); }
        }
        void LateUpdate()
        {
            if(!Ready) return;
            try { eyes.Tick(); }
            catch(Exception e) { Fail(e); }
        }
        /// <summary>
        /// Schedules passes one and five seconds from now; a new call replaces any earlier
        /// schedule.
        /// </summary>
        public void ScheduleResync()
        { resyncAt=Time.unscaledTime+1f; resyncAgainAt=Time.unscaledTime+5f; }
        void SpawnSites()
        {
            foreach(var site in sites.sites)
            {
                string key="items:"+site.id;
                // Keys look like "items:7". A site is skipped if it is already claimed or the
                // claim is refused, so each claimed site spawns once.
                if(SharedWorld.SiteClaimed(key) || !SharedWorld.ClaimSite(key)) continue;
                Spawn(site.kind, frame.TransformPoint(site.position), frame.rotation, site);
            }
        }
        void Spawn(Kind kind, Vector3 position, Quaternion rotation, ItemSite site=null)
        {
            // The kind's enum name is appended to the registered prefix, for example
            // "0_Items/TFItems/Owlberry".
            var root=PhotonNetwork.InstantiateRoomObject("0_Items/TFItems/"+kind, position, rotation);
            var item=root.GetComponent<Item>();
            // The exception reaches Update's catch and marks the plugin failed.
            if(!item || !item.photonView.IsMine) throw new InvalidOperationException("Native room item owner missing");
            ItemData.SetCharge(item,0f);
            if(site!=null)
            {
                ItemData.SetInteger(item,ItemData.SiteKey,site.id);
                ItemData.SetInteger(item,ItemData.TreeKey,site.tree);
                // Storm fruit and owlberries from a site are held kinematic at their spawn pose;
                // storm fruit also tries a tree charge with -1 as the tree.
                if(kind==Kind.StormFruit || kind==Kind.Owlberry)
                {
                    item.SetKinematicNetworked(true,position,rotation);
                    if(kind==Kind.StormFruit)
                        item.GetComponent<ItemStateBehaviour>().TryTreeCharge(-1);
                }
            }
            // One sync after the charge, site and tree values are all set.
            ItemData.Sync(item);
            spawned++;
            Event("spawn", kind+" site="+(site==null?"unsited":site.id.ToString())+" position="+position);
        }
        void TreeStruck(int tree)
        { foreach(var item in ItemStateBehaviour.Active.ToArray()) if(item) item.TryTreeCharge(tree); }
        public void GrantEyes(Character c, float seconds) { eyes.Grant(c, seconds); Event("eye-beams", "duration="+seconds); }
        /// <summary>
        /// Searches WilIsland, then the root Map, then Global, then each child whose name contains
        /// first-ridge, for a PF_HybridTerrain under RootsTerrain, inactive ones included. The
        /// first match that is active in the hierarchy is returned, otherwise null.
        /// </summary>
        static Transform FindFrame()
        {
            var scene=UnityEngine.SceneManagement.SceneManager.GetSceneByName("WilIsland");
            if(!scene.IsValid() || !scene.isLoaded) return null;
            var root=scene.GetRootGameObjects().FirstOrDefault(o=>o.name=="Map");
            var global=root ? root.transform.Find("Global") : null;
            if(!global) return null;
            foreach(Transform ridge in global) if(ridge.name.Contains("first-ridge"))
            {
                var t=ridge.GetComponentsInChildren<Transform>(true).FirstOrDefault(c=>c.name=="PF_HybridTerrain" && c.parent && c.parent.name=="RootsTerrain");
                if(t && t.gameObject.activeInHierarchy) return t;
            }
            return null;
        }
        /// <summary>
        /// Logs whenever the instance and its folder exist, and appends a tab-separated line to
        /// events.tsv only while periodic snapshots are on; write errors are ignored.
        /// </summary>
        public static void Event(string name, string detail)
        {
            var o=Instance; if(!o || string.IsNullOrEmpty(o.folder)) return;
            o.Logger.LogInfo(name+": "+detail);
            try { if(RuntimeDiagnostics.PeriodicSnapshots) File.AppendAllText(Path.Combine(o.folder,"events.tsv"), DateTime.UtcNow.ToString("O")+"\t"+name+"\t"+detail+"\n"); } catch {}
        }
        void ReportNow()
        {
            if(!RuntimeDiagnostics.PeriodicSnapshots) return;
            // Writes at most every two seconds; Fail sets nextReport to 0 so its report is written
            // at once.
            if(Time.unscaledTime<nextReport) return; nextReport=Time.unscaledTime+2;
            var currentHeld=Character.localCharacter && Character.localCharacter.data!=null ? Character.localCharacter.data.currentItem : null;
            var view=currentHeld ? currentHeld.GetComponent<ItemModelView>() : null;
            var r=new Report {
                heldVisual=view ? ItemData.KindOf(currentHeld)+" charge="+ItemData.Charge(currentHeld).ToString("F4")+" "+view.Describe() : null,
                utc=DateTime.UtcNow.ToString("O"),
                ready=ready,
                failed=failed,
                error=error,
                seed=sites==null?0:sites.seed,
                sites=sites==null?0:sites.sites.Length,
                naturalOwlberrySites=sites==null?0:sites.sites.Count(s=>s.kind==Kind.Owlberry),
                resyncPasses=resyncPasses,
                resyncItems=resyncItems,
                spawned=spawned,
                liveItems=ItemStateBehaviour.Active.Count,
                eyeSeconds=eyes==null?0:eyes.Remaining,
                eyeObservedPlayers=eyes==null?0:eyes.ObservedPlayers,
                eyeVisibleShafts=eyes==null?0:eyes.VisibleShafts,
                eyeRenderStatus=eyes==null?null:eyes.RenderStatus,
                hangingOwlberries=ItemStateBehaviour.Active.Count(s=>s && s.GetComponent<OwlberryPlant>() && s.GetComponent<OwlberryPlant>().Planted),
                waitingOwlberryStalks=ItemStateBehaviour.Active.Count(s=>s && s.GetComponent<OwlberryPlant>() && s.GetComponent<OwlberryPlant>().Waiting),
                stiffnessImmuneSeconds=ElectricalTrial.StiffnessImmunityRemaining,
                chestLootEnabled=ChestLootEnabled,
                chestLootDraws=Chests==null?0:Chests.Draws,
                chestLootFallbacks=Chests==null?0:Chests.Fallbacks,
                items=ItemStateBehaviour.Active.Where(s=>s).Select(s=>{
                    var i=s.GetComponent<Item>();
                    return ItemData.KindOf(i)+" view="+i.photonView.ViewID+" charge="+ItemData.Charge(i).ToString("F4")+" cooked="+ItemData.Cooked(i)+" uses="+ItemData.Uses(i)+" site="+ItemData.Integer(i,ItemData.SiteKey,-1)+" position="+i.transform.position;
                }).ToArray()
            };
            string json=JsonUtility.ToJson(r, true);
            File.WriteAllText(Path.Combine(folder,"items-state.json"), json);
            // This second copy is written only while the island frame exists, so it keeps the last
            // state seen on the island.
            if(frame) File.WriteAllText(Path.Combine(folder,"items-last-active.json"), json);
        }
        void Fail(Exception e)
        { failed=true; ready=false; error=e.ToString(); Logger.LogError(error); nextReport=0; try { ReportNow(); } catch {} }
        void OnDestroy()
        { Release(); }
        void Release()
        {
            // Both OnDestroy and a startup failure call this, so the flag stops a second teardown.
            if(released) return;
            released=true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded-=SceneLoaded;
            if(roomSync) { roomSync.enabled=false; Object.Destroy(roomSync); }
            ItemTreeAPI.Struck-=TreeStruck;
            // The prefix is cleared only if the factory was built, meaning the registration had
            // been reached.
            if(Factory!=null) PrefabDispatch.RegisterExtension("0_Items/TFItems/", null);
            harmony?.UnpatchSelf(); harmony=null;
            eyes?.Dispose(); Chests?.Dispose(); Factory?.Dispose();
            models?.Dispose(); Icons?.Dispose(); ready=false;
            if(ReferenceEquals(Instance,this)) Instance=null;
        }
    }

    /// <summary>
    /// bite ranges from -1 to 5. normal and charged hold one colour per vertex, and the mesh starts
    /// with the normal colours.
    /// </summary>
    public sealed class ModelPart { public string name, material; public int bite; public Mesh mesh; public Color[] normal, charged; }
    public sealed class ModelLibrary : IDisposable
    {
        readonly Dictionary<Kind, ModelPart[]> models=new Dictionary<Kind, ModelPart[]>();
        readonly Dictionary<string, Material> materials=new Dictionary<string, Material>();
        /// <summary>
        /// Reads an Int32 and requires it to fall within min and max, both inclusive.
        /// </summary>
        static int Count(BinaryReader r, int min, int max)
        { int n=r.ReadInt32(); if(n<min || n>max) throw new InvalidDataException("Item model count outside bounds"); return n; }
        /// <summary>
        /// Reads a length of 1 to 96 bytes, then that many bytes as UTF-8; a short read throws.
        /// </summary>
        static string Text(BinaryReader r)
        { int n=Count(r,1,96); var b=r.ReadBytes(n); if(b.Length!=n) throw new EndOfStreamException(); return System.Text.Encoding.UTF8.GetString(b); }
        /// <summary>
        /// Rejects any float that is not finite or whose magnitude exceeds 10000.
        /// </summary>
        static float Number(BinaryReader r)
        { float v=r.ReadSingle(); if(!ItemRules.Finite(v) || Math.Abs(v)>10000) throw new InvalidDataException("Invalid item vertex"); return v; }
        /// <summary>
        /// Reads the format: "TFIM", version 1, then exactly 6 groups, each a kind from 1 to 6 and
        /// 1 to 40 parts. Each part holds its name, material, bite, vertex count and index count,
        /// then 16 floats per vertex (position 3, normal 3, uv 2, two colours 4 each), then
        /// indices. Repeating a kind makes Dictionary.Add throw, so all six kinds end up present.
        /// </summary>
        public ModelLibrary(byte[] bytes)
        {
            // Input over 4,000,000 bytes is rejected before parsing.
            if(bytes==null || bytes.Length>4_000_000) throw new InvalidDataException("Invalid item model catalog");
            using(var ms=new MemoryStream(bytes)) using(var r=new BinaryReader(ms))
            {
                if(new string(r.ReadChars(4))!="TFIM" || r.ReadInt32()!=1) throw new InvalidDataException("Item model catalog version");
                int groups=Count(r,6,6);
                for(int g=0;g<groups;g++)
                {
                    Kind kind=(Kind)Count(r,1,6); int n=Count(r,1,40); var parts=new ModelPart[n];
                    for(int p=0;p<n;p++)
                    {
                        var part=new ModelPart { name=Text(r), material=Text(r), bite=r.ReadInt32() };
                        int vertices=Count(r,3,20000), indices=Count(r,3,100000);
                        // Index counts must form whole triangles; for example, 9 indices give 3
                        // triangles.
                        if(indices%3!=0 || part.bite<-1 || part.bite>5) throw new InvalidDataException("Invalid item topology");
                        var v=new Vector3[vertices]; var no=new Vector3[vertices]; var uv=new Vector2[vertices];
                        var normal=new Color[vertices]; var charged=new Color[vertices];
                        for(int i=0;i<vertices;i++)
                        {
                            v[i]=new Vector3(Number(r),Number(r),Number(r));
                            no[i]=new Vector3(Number(r),Number(r),Number(r));
                            uv[i]=new Vector2(Number(r),Number(r));
                            normal[i]=new Color(Number(r),Number(r),Number(r),Number(r));
                            charged[i]=new Color(Number(r),Number(r),Number(r),Number(r));
                        }
                        // Each index must point at an existing vertex, from 0 to vertices-1.
                        var tri=new int[indices]; for(int i=0;i<indices;i++) tri[i]=Count(r,0,vertices-1);
                        // The takoyaki tray is forced to white in both colour sets.
                        if(kind==Kind.Takoyaki && part.name=="Tray") for(int i=0;i<vertices;i++) normal[i]=charged[i]=Color.white;
                        part.mesh=new Mesh { name="TFItem_"+kind+"_"+part.name }; part.mesh.vertices=v; part.mesh.normals=no; part.mesh.uv=uv; part.mesh.colors=normal; part.mesh.triangles=tri; part.mesh.RecalculateBounds();
                        part.normal=normal; part.charged=charged; parts[p]=part;
                    }
                    models.Add(kind,parts);
                }
                // The catalog must end exactly after the last group.
                if(ms.Position!=ms.Length) throw new InvalidDataException("Trailing item model bytes");
            }
        }
        /// <summary>
        /// Throws KeyNotFoundException for a kind the catalog did not hold.
        /// </summary>
        public ModelPart[] Parts(Kind kind)
        { return models[kind]; }
        /// <summary>
        /// Materials are cached per key and glow flag, so each pair is built once and owned by this
        /// library.
        /// </summary>
        public Material Material(string key, bool glow=false)
        {
            string cacheKey=key+(glow?"_Lit":"_Unlit");
            Material cached;
            if(materials.TryGetValue(cacheKey,out cached)) return cached;
            // An owlberry glow uses its own shader. Shader.Find is tried first, then every loaded
            // shader; a missing or unsupported shader throws.
            if(glow && key.StartsWith("Owlberry_",StringComparison.Ordinal))
            {
                var shader=Shader.Find("Mivanix/OwlberryGlow") ??
                    Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s=>s && s.name=="Mivanix/OwlberryGlow");
                if(!shader || !shader.isSupported) throw new InvalidOperationException("Owlberry colour-preserving glow shader unavailable");
                var material=new Material(shader) { name="TFItem_"+key+"_GentleGlow", hideFlags=HideFlags.HideAndDontSave };
                materials.Add(cacheKey,material);
                return material;
            }
            // Keys with "Glass" are transparent, and so are keys with "Ice" unless they contain
            // "Glow". For example, "Ice_Cube" clones LanternGlass, "ChargedMilk_Glass" clones Jug
            // Glass, and an unlit "Ice_Glow" clones M_Apple.
            bool transparent=key.Contains("Glass") || (key.Contains("Ice") && !key.Contains("Glow"));
            // A transparent material never glows, but the cache key keeps the requested flag.
            glow=glow && !transparent;
            string native=transparent ? (key.StartsWith("ChargedMilk_",StringComparison.Ordinal) ? "Jug Glass" : "LanternGlass") : (glow ? "M_Scout_Star_Antizooka" : "M_Apple");
            var original=Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(candidate=>candidate && candidate.name==native);
            if(!original) throw new InvalidOperationException("Native item material unavailable: "+native);
            var m=new Material(original) { name="TFItem_"+key, hideFlags=HideFlags.HideAndDontSave };
            // Transparent materials get a pale blue tint at 0.30 alpha; all others get white.
            foreach(string p in new[]{"_Tint","_BaseColor"}) if(m.HasProperty(p)) m.SetColor(p, transparent ? new Color(.88f,.94f,1f,.30f) : Color.white);
            if(m.HasProperty("_BaseTexAmount")) m.SetFloat("_BaseTexAmount",0);
            if(m.HasProperty("_BaseTexture")) m.SetTexture("_BaseTexture", Texture2D.whiteTexture);
            if(!transparent)
            {
                // Opaque materials replace their textures and colour slots with white, so the
                // vertex colours set below decide their colour.
                foreach(string p in new[]{"_MainTex","_Texture1","_Texture2","_Texture3","_Texture4"}) if(m.HasProperty(p)) m.SetTexture(p, Texture2D.whiteTexture);
                foreach(string property in new[]{"_Color1","_Color2","_Color21","_Color3","_Color4"}) if(m.HasProperty(property)) m.SetColor(property, Color.white);
            }
            foreach(string property in new[]{"_UseSkinTone","_UseTextureAlpha","_Stepalphabyvertexcolor","_HueStr1","_HueStr2"}) if(m.HasProperty(property)) m.SetFloat(property,0);
            foreach(string property in new[]{"_VertexColorAmount","_UseRawVertexColor"}) if(m.HasProperty(property)) m.SetFloat(property,1);
            // Keys containing Metal or Foil get a metallic value of 0.70; all others get 0.
            if(m.HasProperty("_BaseMetallic")) m.SetFloat("_BaseMetallic", key.Contains("Metal") || key.Contains("Foil") ? .70f : 0f);
            if(m.HasProperty("_StatusGlow")) m.SetFloat("_StatusGlow",0);
            materials.Add(cacheKey,m);
            return m;
        }
        /// <summary>
        /// Creates one child per part under a new root, using the shared mesh and the cached unlit
        /// material; parts with Glass materials cast no shadows.
        /// </summary>
        public GameObject Build(Kind kind, Transform parent)
        {
            var root=new GameObject("MivanixItemModel"); root.transform.SetParent(parent,false);
            foreach(var part in Parts(kind))
            {
                var o=new GameObject(part.name); o.transform.SetParent(root.transform,false);
                o.AddComponent<MeshFilter>().sharedMesh=part.mesh; var renderer=o.AddComponent<MeshRenderer>(); renderer.sharedMaterial=Material(part.material);
                renderer.shadowCastingMode=part.material.Contains("Glass") ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows=true;
            }
            return root;
        }
        /// <summary>
        /// Destroys every mesh and cached material this library created; objects built earlier by
        /// Build lose them.
        /// </summary>
        public void Dispose()
        {
            foreach(var parts in models.Values) foreach(var part in parts) if(part.mesh) Object.Destroy(part.mesh);
            foreach(var m in materials.Values) if(m) Object.Destroy(m);
            models.Clear(); materials.Clear();
        }
    }
}
