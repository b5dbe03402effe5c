/*
 * Runs cave swarms as a BepInEx plugin: while the island scene is loaded, a room is joined and no
 * run is pending, it finds the generated terrain root, reads the swarm catalog and builds visuals,
 * cave lighting and one timer per swarm site. Awake loads and checks settings and assets, and any
 * exception in Awake or Update goes to Fail, which tears everything down and stops further
 * updates. Each Update scans lanterns, ticks lighting and visuals, then charges players near a
 * swarm who have a clear line to it. Online, only the authority sends charge messages, and
 * OnShared replays the strike visuals on each client. LanternPresentation hides lantern lights and
 * glows only between the start and end of each rendered frame.
 */
using BepInEx; using Photon.Pun; using MilaLio; using MilaLioSolo;
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Text;
using UnityEngine; using UnityEngine.Rendering; using UnityEngine.SceneManagement;

namespace RenbeBex {
    /// <summary>
    /// Execution order 1100 makes this Update run after scripts with a lower order value, and the
    /// dependency attributes require the three MilaLio plugins at the given minimum versions.
    /// </summary>
    [BepInPlugin(Id, "Mivanix Cave Swarms", Version), BepInDependency("local.peak.milalio.electrical", "0.1.5"), BepInDependency("local.peak.milalio.lightning", "0.1.7"), BepInDependency("local.peak.milalio.solo", "0.5.0"), DefaultExecutionOrder(1100)]
    public sealed class SwarmTrial : BaseUnityPlugin {
        public const string Id="local.peak.milalio.cavebugs", Version="1.0.0";
        /// <summary>
        /// Private fields of ElectricalTrial read by reflection; if any is not found, GetField
        /// returns null and ElectricalReady stays false, so no local charging happens.
        /// </summary>
        private static readonly FieldInfo electricalReady=typeof(ElectricalTrial).GetField("ready",BindingFlags.Instance|BindingFlags.NonPublic), electricalFailed=typeof(ElectricalTrial).GetField("failed",BindingFlags.Instance|BindingFlags.NonPublic), electricalCompatible=typeof(ElectricalTrial).GetField("compatible",BindingFlags.Instance|BindingFlags.NonPublic);
        private PortableItemLighting portable; private LanternPresentation lanterns; private float nextLanternScan; private SwarmSettings settings; private AssetBundle bundle; private ComputeShader compute; private Material particle; private SwarmCatalog catalog; private SwarmClock[] clocks; private SharedPulse[] sharedPulses; private SwarmVisuals visuals; private CaveLighting lighting; private Transform frame;
        /// <summary>
        /// revision starts at -1 so the first comparison with RunData.Revision records the current
        /// run; weight is the cave weight at the viewer position, from 0 outside the cave.
        /// </summary>
        private int revision=-1,transfers; private float nextPoll,nextLighting,nextReport,began; private bool ready,inside,viewFromCamera; private string message="Waiting for a new solo run",error,folder; private float weight;
        /// <summary>
        /// Shared raycast buffer for LineClear; a query that fills all 64 slots counts as blocked,
        /// because further hits may have been dropped.
        /// </summary>
        private readonly RaycastHit[] hits=new RaycastHit[64];
        /// <summary>
        /// Settings are read from the plugin's own folder, and Upgrade runs before validation so
        /// that migrated old defaults can pass the range checks; a missing bundle or unsupported
        /// shader throws into Fail, which leaves ready false.
        /// </summary>
        private void Awake(){folder=Path.Combine(Application.persistentDataPath,"MivanixCave");Directory.CreateDirectory(folder);try{string d=Path.GetDirectoryName(Info.Location);settings=JsonUtility.FromJson<SwarmSettings>(File.ReadAllText(Path.Combine(d,"RenbeBex.settings.json")));if(settings!=null)settings.Upgrade();ValidateSettings(settings);bundle=AssetBundle.LoadFromFile(Path.Combine(d,"pf-cavebugs"));if(!bundle)throw new Exception("Cave lighting bundle missing");compute=bundle.LoadAsset<ComputeShader>("NativeCaveDarkness");particle=bundle.LoadAsset<Material>("CaveBugParticles");var glow=bundle.LoadAsset<Shader>("OwlberryGlow");if(!compute||!particle||!particle.shader||!particle.shader.isSupported||!glow||!glow.isSupported)throw new Exception("Cave lighting/particle assets unsupported");
             // A position counts as in the cave when the catalog weight at that point, taken in
             // the terrain frame's local space, is above 0.05; with no active frame or catalog it
             // is never in the cave.
             portable=new PortableItemLighting();lanterns=new LanternPresentation{InCave=p=>frame&&frame.gameObject.activeInHierarchy&&catalog!=null&&catalog.Weight(frame.InverseTransformPoint(p))>.05f};
             SharedWorld.Message+=OnShared;ready=true;Logger.LogInfo("Cave swarms ready: native light-volume copy, real point lights, persistent faint glow; solo first version. No input bindings.");}catch(Exception e){Fail(e);} }
        /// <summary>
        /// Finite checks come first because NaN fails every comparison and would pass the range
        /// test; lightCullDistance must be at least burstLightRadius, as with the defaults 50 and
        /// 36.
        /// </summary>
        public static void ValidateSettings(SwarmSettings s){if(s==null)throw new Exception("Cave swarm settings missing");foreach(float v in new[]{s.darkness,s.chargeRadius,s.transferAmount,s.transferInterval,s.faintLightIntensity,s.faintLightRadius,s.burstLightIntensity,s.burstLightRadius,s.visualDistance,s.lightCullDistance})if(!SwarmClock.Finite(v))throw new Exception("Non-finite cave swarm setting");if(s.darkness<.001f||s.darkness>.25f||s.chargeRadius<1||s.chargeRadius>8||s.transferAmount<=0||s.transferAmount>.25f||s.transferInterval<.25f||s.transferInterval>30||s.faintLightIntensity<=0||s.faintLightIntensity>1||s.faintLightRadius<1||s.faintLightRadius>12||s.burstLightIntensity<.5f||s.burstLightIntensity>8||s.burstLightRadius<10||s.burstLightRadius>48||s.visualDistance<30||s.visualDistance>150||s.lightCullDistance<s.burstLightRadius||s.lightCullDistance>100)throw new Exception("Cave swarm settings outside supported ranges");}
        /// <summary>
        /// Returns the SHA-256 digest as 64 uppercase hex characters, with BitConverter's dashes
        /// removed.
        /// </summary>
        private static string Hash(byte[] b){using(var s=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(s.ComputeHash(b)).Replace("-",""); }
        private void Update(){if(!ready)return;try{
             // Active and CaveVisible are reset every frame, so lantern lights inside the cave
             // stay hidden unless a later step sets them again. The scan runs once per unscaled
             // second, and the scene check drops prefabs and assets that FindObjectsOfTypeAll also
             // returns.
             lanterns.Active=PhotonNetwork.InRoom&&SharedWorld.Ready;lanterns.CaveVisible=false;if(Time.unscaledTime>=nextLanternScan){nextLanternScan=Time.unscaledTime+1;var owned=Resources.FindObjectsOfTypeAll<Lantern>().Where(l=>l&&l.gameObject.scene.IsValid()).ToArray();portable.Scan();
                lanterns.Lights=portable.LanternLights.Concat(portable.FlareLights).Distinct().ToArray();
                lanterns.Glows=owned.SelectMany(l=>CaveLighting.FindLanternGlows(l.lightParticle,l.fireParticle,l.GetComponentsInChildren<ParticleSystemRenderer>(true))).Distinct().ToArray();}portable.Tick();
            // Leaving the island, leaving the room or a pending run clears all built state, so a
            // later run starts from a fresh Build.
            bool island=SceneManager.GetSceneByName("WilIsland").isLoaded; if(!island||!PhotonNetwork.InRoom||RunData.Pending){if(frame||catalog!=null)Clear();message=!island?"Waiting for a run":!PhotonNetwork.OfflineMode?"Cave swarms: solo trial only":"Waiting for fresh terrain";ReportNow();return;}
            // A new run revision discards the old swarms; since Clear nulls frame, the next frame
            // poll up to half a second later finds the terrain again and rebuilds.
            if(revision!=RunData.Revision){Clear();revision=RunData.Revision;}
            // The terrain root is looked up twice a second; any change, including losing it,
            // clears and rebuilds, and an exception from Build reaches Fail.
            if(Time.unscaledTime>=nextPoll){nextPoll=Time.unscaledTime+.5f;var f=FindFrame();if(f!=frame){Clear();frame=f;if(frame)Build();}}
            if(!frame||!frame.gameObject.activeInHierarchy||visuals==null){message="Waiting for MilaLio";ReportNow();return;}
            // Lighting inputs are refreshed once per second; the personal light is only handed
            // over when managePersonalLight is set and the character has that child transform.
            if(Time.unscaledTime>=nextLighting){nextLighting=Time.unscaledTime+1;lighting.Refresh();lighting.LanternLights=portable.LanternLights;lighting.LanternGlows=lanterns.Glows;var characterLight=Character.localCharacter?Character.localCharacter.transform.Find("Scout/Misc/CharacterLight"):null;
                lighting.PersonalLight=settings.managePersonalLight&&characterLight?characterLight.GetComponent<Light>():null;}
            // The view position prefers the camera, and the strike reference prefers the
            // character. inside needs a living local character and a weight above 0.05, while
            // lanterns count as visible in the cave only above 0.5, so at a weight of 0.3 inside
            // is true but lanterns in the cave are still hidden.
            var character=Character.localCharacter;var camera=Camera.main;viewFromCamera=camera;var view=camera?camera.transform.position:character?character.Center:frame.position;inside=character&&character.data!=null&&!character.data.dead;weight=inside?catalog.Weight(frame.InverseTransformPoint(view)):0;inside&=weight>.05f;lighting.ViewerWeight=weight;lanterns.CaveVisible=weight>.5f;var seen=character?character.Center:camera?camera.transform.position:frame.position;
            // Swarm animation uses shared elapsed time online and otherwise the seconds since the
            // last Build.
            visuals.Tick(frame,clocks,SharedWorld.Online?SharedWorld.Elapsed:Time.time-began,seen);
            // Indirect cave lighting is only recomputed when the viewer is at least slightly
            // inside (weight above 0.01).
            if(weight>.01f){lighting.ViewerPosition=view;lighting.FillLights=portable.FlareLights.Concat(ItemLampAPI.FillLights).ToArray();lighting.UpdateIndirect(visuals,Time.unscaledTime,false);}
            // A charge of 0.99999 or more counts as full, so no local dose is given.
            if(!SharedWorld.Ready){ReportNow();return;}bool active=ElectricalReady(character)&&ElectricalTrial.Instance.Model.Charge<.99999f;
            // Online, each site's shared pulse decides when it fires. The authority then sends one
            // charge message per eligible character within chargeRadius and with a clear line,
            // keyed by "swarm:i" and the pulse serial, and the local path is skipped. Offline, the
            // frame delta is capped at one second before it feeds the site clock.
            for(int i=0;i<clocks.Length;i++){if(SharedWorld.Online){bool fired=sharedPulses[i].Tick(SharedWorld.Elapsed);if(SharedWorld.Authority&&fired){var swarmSource=visuals.Swarms[i];foreach(var c in Character.AllCharacters)if(ElectricalTrial.CanReceive(c)&&ElectricalTrial.ChargeFor(c)<.99999f&&(c.Center-swarmSource.node.transform.position).sqrMagnitude<=settings.chargeRadius*settings.chargeRadius&&LineClear(swarmSource.node.transform.position,c.Center))SharedWorld.Charge("swarm:"+i,c.photonView.ViewID,settings.transferAmount,0,sharedPulses[i].Serial);}continue;}if(!clocks[i].TickDose(Mathf.Min(1,Time.deltaTime),settings.transferInterval))continue;var swarm=visuals.Swarms[i];
                // applied measures how much the charge actually rose after Set, so a near-full bar
                // gets less than transferAmount, and zero skips the strike. The strike callback
                // keeps the last center in case the character is destroyed.
                bool nearby=active&&(character.Center-swarm.node.transform.position).sqrMagnitude<=settings.chargeRadius*settings.chargeRadius&&LineClear(swarm.node.transform.position,character.Center);if(!nearby)continue;var model=ElectricalTrial.Instance.Model;float before=model.Charge;model.Set(before+settings.transferAmount);float applied=model.Charge-before;if(applied>0){character.ClampStamina();ElectricalTrial.RefreshBar();var struck=character;var lastCenter=struck.Center;visuals.Strike(i,()=>struck?struck.Center:lastCenter);transfers++;Logger.LogInfo("Swarm "+i+" discharged "+(applied*100).ToString("F1")+" electrical points; area dose to every eligible player; independent one-second clock.");}}
                message=inside?"Cave swarms: steady glow between illumination bursts":"Electrical swarms active inside the mountain";
                ReportNow();
            } catch(Exception e){Fail(e);} }
        /// <summary>
        /// Only five-element charge messages with a "swarm:" token are used; the text after the
        /// six-character prefix must parse to a valid site index, so "swarm:3" selects swarm 3.
        /// </summary>
        private void OnShared(string kind,string id,object[] data){if(!SharedWorld.Online||kind!="charge"||data.Length!=5||visuals==null)return;string token=data[0] as string;if(token==null||!token.StartsWith("swarm:",StringComparison.Ordinal))return;if(!int.TryParse(token.Substring(6),out int index)||index<0||index>=visuals.Swarms.Length)return;
            // The strike follows the target while it exists and otherwise stays at its last
            // center.
            var target=SharedWorld.CharacterFor(Convert.ToInt32(data[1]));if(!target)return;var lastCenter=target.Center;visuals.Strike(index,()=>target?target.Center:lastCenter);}
        /// <summary>
        /// Needs the local character's photon view with a positive view ID and all three reflected
        /// ElectricalTrial flags set to ready, not failed and compatible.
        /// </summary>
        private bool ElectricalReady(Character c){ElectricalTrial e=ElectricalTrial.Instance;return c&&c.photonView&&e&&electricalReady!=null&&electricalFailed!=null&&electricalCompatible!=null&&(bool)electricalReady.GetValue(e)&&!(bool)electricalFailed.GetValue(e)&&(bool)electricalCompatible.GetValue(e)&&c.photonView.ViewID>0;}
        /// <summary>
        /// Layer 2 is excluded from the ray, and triggers, characters, body parts and items are
        /// ignored. The first other collider in the unordered results blocks the line, and points
        /// closer than 0.001 are always clear.
        /// </summary>
        private bool LineClear(Vector3 from,Vector3 to){Vector3 d=to-from;float dist=d.magnitude;if(dist<.001f)return true;int n=Physics.RaycastNonAlloc(from,d/dist,hits,dist,~(1<<2),QueryTriggerInteraction.Ignore);if(n>=hits.Length)return false;for(int i=0;i<n;i++){var h=hits[i].collider;if(!h||h.isTrigger||h.GetComponentInParent<Character>()||h.GetComponentInParent<Bodypart>()||h.GetComponentInParent<Item>())continue;return false;}return true;}
        /// <summary>
        /// The frame is the active PF_HybridTerrain whose parent is RootsTerrain, under the first
        /// child of Map/Global whose name contains "first-ridge".
        /// </summary>
        private Transform FindFrame(){Scene scene=SceneManager.GetSceneByName("WilIsland");if(!scene.IsValid()||!scene.isLoaded)return null;var map=scene.GetRootGameObjects().FirstOrDefault(o=>o.name=="Map");if(!map)return null;Transform global=map.transform.Find("Global");if(!global)return null;foreach(Transform ridge in global){if(!ridge.name.Contains("first-ridge"))continue;var terrain=ridge.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="PF_HybridTerrain"&&t.parent&&t.parent.name=="RootsTerrain");if(terrain&&terrain.gameObject.activeInHierarchy)return terrain;}return null;}
        /// <summary>
        /// On a dynamic run, a catalog whose seed differs from the run seed throws, which stops the
        /// trial through Fail.
        /// </summary>
        private void Build(){catalog=SwarmCatalog.Read(MilaLioGeneration.GeneratedData.Read("cave-bugs.bin"));if(RunData.Dynamic&&catalog.seed!=RunData.Seed)throw new Exception("Swarm seed differs from fresh terrain");
            // Each shared pulse is seeded from catalog.seed*997 plus the site id, uses
            // transferInterval for both of its timing arguments and starts from the current shared
            // elapsed time.
            clocks=catalog.sites.Select(s=>new SwarmClock(s.interval,s.phase,s.duration,settings.transferInterval)).ToArray();sharedPulses=catalog.sites.Select(site=>new SharedPulse(catalog.seed*997+site.id,settings.transferInterval,settings.transferInterval,SharedWorld.Elapsed)).ToArray();visuals=new SwarmVisuals(frame,catalog,particle,settings);
            // nextLighting is reset to zero so the new lighting is filled with lantern and
            // personal light data on the next Update.
            lighting=new CaveLighting(compute,catalog,frame,settings.darkness,settings.faintLightIntensity,settings.faintLightRadius,settings.burstLightIntensity,settings.burstLightRadius);began=Time.time;transfers=0;nextLighting=0;
            Logger.LogInfo("Generated cave swarms: "+catalog.sites.Length+" in "+catalog.rooms.Length+" chambers, seed="+catalog.seed+". Burst periods 18..24s (12..18s resting), illumination 6s, resting glow persists.");}
        /// <summary>
        /// Nulling frame makes the next poll treat any terrain found as new; sharedPulses and
        /// revision are kept.
        /// </summary>
        private void Clear(){lighting?.Dispose();lighting=null;visuals?.Dispose();visuals=null;catalog=null;clocks=null;frame=null;inside=false;weight=0;if(lanterns!=null)lanterns.CaveVisible=false;}
        /// <summary>
        /// Writes at most once every two unscaled seconds, and only when periodic snapshots are
        /// enabled; a failed write is logged as a warning and does not reach Fail.
        /// </summary>
        private void ReportNow(){if(!RuntimeDiagnostics.PeriodicSnapshots)return;if(Time.unscaledTime<nextReport)return;nextReport=Time.unscaledTime+2;try{var r=new Report{utc=DateTime.UtcNow.ToString("O"),message=message,error=error,solo=PhotonNetwork.OfflineMode,pending=RunData.Pending,revision=revision,
                seed=catalog?.seed??0,clusters=catalog?.sites.Length??0,nativeLightMapCopyReady=lighting!=null&&lighting.Ready,personalLightFound=lighting!=null&&lighting.PersonalLight,viewFromCamera=viewFromCamera,lightFormat=lighting?.SourceFormat,lightVoxels=lighting?.VoxelsChanged??0,
                inside=inside,caveWeight=weight,charge=Character.localCharacter?ElectricalTrial.ChargeFor(Character.localCharacter):0,transfers=transfers,burstStrength=visuals?.Swarms.Select(s=>s.pulse).ToArray(),activeLights=visuals?.ActiveLights??0,transferRemaining=clocks?.Select(c=>(float)c.TransferRemaining).ToArray(),
                 lanternLights=lanterns?.Lights?.Length??0,lanternGlows=lanterns?.Glows?.Length??0,tintedLanterns=lighting?.LastTintedLanterns??0,hiddenLanternGlows=lanterns?.LastHiddenGlows??0,disabledExteriorLanterns=lanterns?.LastDisabledLights??0,litFlareLights=portable?.LitFlares??0,itemFillLights=lighting?.LastItemFills??0};
                File.WriteAllText(Path.Combine(folder,"cave-bugs-state.json"),JsonUtility.ToJson(r,true));}catch(Exception e){Logger.LogWarning(e.Message);}}
        /// <summary>
        /// Setting ready to false stops Update. The shared-message handler stays subscribed, but it
        /// returns early because visuals is null.
        /// </summary>
        private void Fail(Exception e){error=e.ToString();message="Cave swarm trial stopped; see diagnostic log";ready=false;Clear();lanterns?.Dispose();lanterns=null;portable?.Dispose();portable=null;Logger.LogError(error);ReportNow();}
        /// <summary>
        /// Unload(false) frees the bundle while leaving already loaded assets alive.
        /// </summary>
        private void OnDestroy(){SharedWorld.Message-=OnShared;Clear();lanterns?.Dispose();lanterns=null;portable?.Dispose();portable=null;if(bundle)bundle.Unload(false);}
        /// <summary>
        /// JsonUtility serializes only the public fields, and version is fixed at the plugin's
        /// Version.
        /// </summary>
        [Serializable] private sealed class Report{public string utc,message,error,lightFormat;public int seed,revision,clusters,activeLights,lightVoxels,transfers,lanternLights,lanternGlows,tintedLanterns,hiddenLanternGlows,disabledExteriorLanterns,litFlareLights,itemFillLights;public bool solo,pending,nativeLightMapCopyReady,inside,personalLightFound,viewFromCamera;public float caveWeight,charge;public float[] burstStrength,transferRemaining;public string version=Version;}
    }
    [Serializable] public sealed class SwarmSettings {
        public float darkness=.025f,chargeRadius=6.75f,transferAmount=.05f,transferInterval=1f;public float faintLightIntensity=.28f,faintLightRadius=7f,burstLightIntensity=3.2f,burstLightRadius=36f,visualDistance=90f,lightCullDistance=50f;public int revision=1;public bool managePersonalLight=true;
        /// <summary>
        /// Each step replaces a value only when it still equals an older default, so values changed
        /// by the user are kept. For example, a revision 1 file with faintLightIntensity 0.055
        /// becomes 0.28 and then moves on to revision 3.
        /// </summary>
        public void Upgrade(){if(revision<2){if(Math.Abs(faintLightIntensity-.055f)<.00001f)faintLightIntensity=.28f;if(Math.Abs(faintLightRadius-2.8f)<.00001f)faintLightRadius=7;if(burstLightRadius==18)burstLightRadius=36;if(visualDistance==70)visualDistance=90;if(lightCullDistance==40)lightCullDistance=50;revision=2;}if(revision<3){if(Math.Abs(chargeRadius-4.5f)<.00001f)chargeRadius=6.75f;if(Math.Abs(transferAmount-.1f)<.00001f)transferAmount=.05f;if(transferInterval==8)transferInterval=1;revision=3;}
             // Revision 4 changes no values and only records that the file is current.
             if(revision<4)revision=4;}
    }
    public sealed class LanternPresentation : IDisposable {
        /// <summary>
        /// Each saved state holds a light or renderer with its enabled flag from before hiding, so
        /// End can put back exactly what was there.
        /// </summary>
        public bool Active;public bool CaveVisible;public Func<Vector3,bool> InCave;public Light[] Lights;public Renderer[] Glows;private struct LightState{public Light light;public bool enabled;}private struct GlowState{public Renderer renderer;public bool enabled;}
        private readonly List<LightState> lights=new List<LightState>();private readonly List<GlowState> glows=new List<GlowState>();private bool bound;public int LastDisabledLights{get;private set;}public int LastHiddenGlows{get;private set;}
        /// <summary>
        /// Hooking the begin and end of frame rendering limits the hiding to rendering, so gameplay
        /// code sees the lights in their normal state.
        /// </summary>
        public LanternPresentation(){RenderPipelineManager.beginFrameRendering+=Begin;RenderPipelineManager.endFrameRendering+=End;}
        /// <summary>
        /// A Begin without a matching End is restored first, so saved states are never overwritten
        /// by already-hidden ones. When inactive, nothing is hidden and the counters stay at zero.
        /// </summary>
        private void Begin(ScriptableRenderContext context,Camera[] cameras){if(bound)End(context,cameras);LastDisabledLights=0;LastHiddenGlows=0;if(!Active)return;bound=true;
             // Inactive lights are left alone, and while the viewer is deep in the cave, lights
             // located in the cave stay on.
             if(Lights!=null)foreach(var l in Lights){if(!l||!l.gameObject.activeInHierarchy)continue;if(CaveVisible&&InCave!=null&&InCave(l.transform.position))continue;lights.Add(new LightState{light=l,enabled=l.enabled});l.enabled=false;}
             // Active glow renderers are hidden in every active frame, whether or not the cave is
             // visible.
             if(Glows!=null)foreach(var ren in Glows){if(!ren||!ren.gameObject.activeInHierarchy)continue;glows.Add(new GlowState{renderer=ren,enabled=ren.enabled});ren.enabled=false;}LastDisabledLights=lights.Count;LastHiddenGlows=glows.Count;}
        /// <summary>
        /// Destroyed objects are skipped, and the lists are cleared so the next frame starts empty.
        /// </summary>
        private void End(ScriptableRenderContext context,Camera[] cameras){if(!bound)return;foreach(var l in lights)if(l.light)l.light.enabled=l.enabled;foreach(var g in glows)if(g.renderer)g.renderer.enabled=g.enabled;lights.Clear();glows.Clear();bound=false;}
        /// <summary>
        /// Restores anything still hidden before unhooking, so disposing in the middle of a frame
        /// leaves no light switched off.
        /// </summary>
        public void Dispose(){End(default,null);RenderPipelineManager.beginFrameRendering-=Begin;RenderPipelineManager.endFrameRendering-=End;}
    }
}
