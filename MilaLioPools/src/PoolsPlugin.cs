/*
 * Runs the pool feature in the game. At startup it loads and validates the pool catalog. It finds
 * the generated terrain transform that catalog coordinates are relative to and checks the local
 * character's hip and knees against the pools. Update rescans the scene once a second, reloads the
 * catalog when the run data revision changes, and refreshes the water visuals. LateUpdate and the
 * Harmony postfix on CharacterMovement.ResetFixedVars each call Sample and, when immersed, raise
 * the character's inWater value or apply a wading movement modifier. Fail handles caught
 * exceptions by stopping further work and recording the error in a JSON state report.
 */
using BepInEx;
using HarmonyLib;
using MilaLioGeneration;
using MilaLioSolo;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MilaLioPools
{
    [BepInPlugin("local.peak.milalio.pools", "Mivanix Shallow Pools", Version)]
    [BepInDependency("local.peak.milalio.solo","0.1.0")]
    public sealed class PoolsPlugin : BaseUnityPlugin
    {
        public const string Version = "1.0.0";
        private string Folder => Path.Combine(Application.persistentDataPath, "MilaLioPools");
        private string catalogSha;
        /// <summary>
        /// Revision of the run data that the current catalog was read for; a mismatch in Update
        /// triggers a reload.
        /// </summary>
        private int dataRevision = -1;
        private PoolField field;
        private Transform root;
        private Harmony harmony;
        private float nextScan, nextReport;
        /// <summary>
        /// Immersion from the last Sample: 0 none, 1 a knee in water, 2 the hip in water.
        /// </summary>
        private int state;
        private int waterRenderers;
        private bool ready;
        private string error;
        private State report = new State();
        private readonly PoolWaterVisuals waterVisuals = new PoolWaterVisuals();
        private string lastWaterMessage = "";
        internal static PoolsPlugin Instance;
        private void Awake()
        {
            Instance=this;
            try
            {
                NativeCompatibility.CheckPatches(typeof(PoolsPlugin).Assembly);
                var data=GeneratedData.Read("pool-catalog.bin");
                // The SHA-256 of the raw catalog bytes is kept for the report as uppercase hex
                // without dashes.
                using(var h=SHA256.Create())catalogSha=BitConverter.ToString(h.ComputeHash(data)).Replace("-","");
                field=PoolField.Read(data);
                if(field==null||!field.Valid)throw new Exception("Pool catalog shape invalid");
                harmony=new Harmony("local.peak.milalio.pools");
                harmony.PatchAll(typeof(PoolsPlugin).Assembly);
                ready=true;
                Logger.LogInfo("Seeded shallow pools ready: precise shore query + native wading modifiers. No pool poison in this layout trial.");
            }
            catch(Exception ex)
            {
                // If patching already happened, it is undone, so a failed startup leaves the game
                // unpatched.
                harmony?.UnpatchSelf();harmony=null;
                SharedWorld.MarkStartupFailure("Mivanix pools");
                Fail(ex);return;
            }
            WriteReport();
        }
        private bool Active=>ready&&root&&root.gameObject.activeInHierarchy;
        private Transform FindRoot()
        {
            var s=SceneManager.GetSceneByName("WilIsland");if(!s.IsValid()||!s.isLoaded)return null;
            var map=s.GetRootGameObjects().FirstOrDefault(g=>g.name=="Map");if(!map)return null;
            var global=map.transform.Find("Global");if(!global)return null;
            foreach(Transform t in global){if(t.name.IndexOf("first-ridge",StringComparison.OrdinalIgnoreCase)<0)continue;
             // Uses the ridge child itself when the terrain path sits directly under it, otherwise
             // its first descendant holding that path; a ridge child with neither is skipped and
             // the scan moves on.
             var source=t.Find("FloorRoot/RootsTerrain/PF_HybridTerrain")?t:t.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.Find("FloorRoot/RootsTerrain/PF_HybridTerrain"));
             if(source)return source.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");}
            return null;
        }
        private bool Immersed(Vector3 world,out float bottom,out float level)
        {
            // The world point is first converted into root-local space, where the catalog
            // coordinates apply; it counts as immersed from 0.25 below the bed up to, but not
            // including, the water level.
            var p=root.InverseTransformPoint(world);return field.Query(p.x,p.z,out bottom,out level)&&p.y>=bottom-.25f&&p.y<level;
        }
        private static Bodypart Part(Character c,BodypartType type)
        {
            Bodypart p;return c.refs.ragdoll&&c.refs.ragdoll.partDict.TryGetValue(type,out p)?p:null;
        }
        private void Sample()
        {
            // state is cleared before every early return, so a missing character or ragdoll reads
            // as not immersed.
            state=0;if(RunData.Pending||!Active||!Character.localCharacter||!Character.localCharacter.data)return;var c=Character.localCharacter;if(!c.refs.ragdoll)return;
            var hip=Part(c,BodypartType.Hip);var foot=Part(c,BodypartType.Foot_R);if(!hip||!foot)return;
            float bottom,level;
            // Knees are checked only when the hip is dry, so state 2 takes precedence over 1.
            if(Immersed(hip.transform.position,out bottom,out level))state=2;else{var l=Part(c,BodypartType.Knee_L);var r=Part(c,BodypartType.Knee_R);
             if((l&&Immersed(l.transform.position,out bottom,out level))||(r&&Immersed(r.transform.position,out bottom,out level)))state=1;}
            var p=root.InverseTransformPoint(hip.transform.position);
            // The report's depth figures come from the hip's column alone and drop to zero when
            // the hip is not over a pool.
            if(field.Query(p.x,p.z,out bottom,out level)){report.waterLevel=level;report.bedLevel=bottom;report.poolDepth=level-bottom;}
            else report.poolDepth=report.bedLevel=report.waterLevel=0;
            var head=Part(c,BodypartType.Head);
            report.headToFootHeight=head?head.transform.position.y-foot.transform.position.y:0;
            report.character=p;
        }
        private void Update()
        {
            if(!ready)return;try{
                // While run data is pending, the root is dropped and Update(null) releases the
                // water material bindings.
                if(RunData.Pending){root=null;state=0;waterVisuals.Update(null,0);return;}
                if(dataRevision!=RunData.Revision){
                    var data=GeneratedData.Read("pool-catalog.bin");field=PoolField.Read(data);
                    using(var h=SHA256.Create())catalogSha=BitConverter.ToString(h.ComputeHash(data)).Replace("-","");
                    if(field==null||!field.Valid)throw new Exception("Fresh pool catalog invalid");
                    dataRevision=RunData.Revision;
                    // Old bindings and the copy are released, and the scene scan is forced on this
                    // same frame.
                    waterVisuals.Dispose();nextScan=0;
                }
                if(Time.unscaledTime>=nextScan)
                {nextScan=Time.unscaledTime+1;root=FindRoot();
                 waterRenderers=root?root.GetComponentsInChildren<MeshRenderer>(true).Count(r=>r.enabled&&r.gameObject.activeSelf&&r.name.StartsWith("PF_PoolWater",StringComparison.Ordinal)):0;
                 // A root whose count of enabled pool water renderers differs from the catalog's
                 // region total is ignored until a later scan.
                 if(root&&waterRenderers!=field.regions)root=null;
                 waterVisuals.Update(root,field.regions);
                 // The visuals message is logged only when it changes, not on every scan.
                 if(lastWaterMessage!=waterVisuals.Message){
                     lastWaterMessage=waterVisuals.Message;Logger.LogInfo(lastWaterMessage);
                 }}
                if(Time.unscaledTime>=nextReport)
                {nextReport=Time.unscaledTime+2;Sample();WriteReport();}
            }catch(Exception ex){Fail(ex);}
        }
        private void LateUpdate()
        {
            if(!ready||RunData.Pending)return;try{Sample();
             // inWater is only raised, never lowered: to at least 0.25 when the hip is in water
             // and 0.3 when only a knee is.
             if(state>0&&Character.localCharacter&&Character.localCharacter.data)Character.localCharacter.data.inWater=Mathf.Max(Character.localCharacter.data.inWater,state==2?.25f:.3f);
            }catch(Exception ex){Fail(ex);}
        }
        internal void AfterWaterReset(CharacterMovement movement)
        {
            if(RunData.Pending||!Active||!Character.localCharacter||Character.localCharacter.refs.movement!=movement)return;
            // Passes the same 0.5 and sqrt(0.5) that the report lists as movement and jump
            // velocity multipliers; sqrt(0.5)≈0.707 on velocity halves jump height, since height
            // grows with velocity squared.
            try{Sample();if(state>0)movement.SetWaterMovementModifier(.5f,Mathf.Sqrt(.5f),false);}
            catch(Exception ex){Fail(ex);}
        }
        /// <summary>
        /// Clearing ready stops Update, LateUpdate and the water reset hook from doing further
        /// work.
        /// </summary>
        private void Fail(Exception e){ready=false;error=e.ToString();Logger.LogError(error);WriteReport();}
        private void WriteReport()
        {
            // No file is written unless periodic snapshots are enabled.
            if(!RuntimeDiagnostics.PeriodicSnapshots)return;
            try{Directory.CreateDirectory(Folder);report.utc=DateTime.UtcNow.ToString("O");report.error=error;report.ready=ready;
             report.waterFoamDepth=waterVisuals.FoamDepth;
             report.waterFinalTint=waterVisuals.FinalTint;
             report.waterPreFoamTint=waterVisuals.PreFoamTint;
             report.nativeWaterReady=waterVisuals.Ready;
             report.nativeWaterRenderers=waterVisuals.Applied;
             report.waterMaterialSource=waterVisuals.Source;
             report.waterShader=waterVisuals.ShaderName;
             report.waterVisualMessage=waterVisuals.Message;
             report.root=root?root.name:null;report.floorActive=Active;report.immersion=state;report.waterRenderers=waterRenderers;
             report.catalogSha256=catalogSha;
             // These multipliers mirror the values AfterWaterReset applies for the current
             // immersion state.
             report.movementMultiplier=state>0?.5f:1f;
             report.jumpVelocityMultiplier=state>0?Mathf.Sqrt(.5f):1f;
             report.jumpHeightTargetMultiplier=state>0?.5f:1f;
             File.WriteAllText(Path.Combine(Folder,"pool-runtime-state.json"),JsonUtility.ToJson(report,true));}
            catch(Exception e){Logger.LogWarning(e.Message);}
        }
        /// <summary>
        /// Restores the pool renderers' original materials and removes this plugin's patches.
        /// </summary>
        private void OnDestroy(){ready=false;waterVisuals.Dispose();if(harmony!=null)harmony.UnpatchSelf();if(Instance==this)Instance=null;}
        [Serializable]sealed class State
        {
            public string utc,error,root,catalogSha256,waterMaterialSource,waterShader,waterVisualMessage;
            public float waterFoamDepth;
            public Color waterFinalTint,waterPreFoamTint;
            public bool nativeWaterReady;
            public int nativeWaterRenderers;
            public string version=Version;public bool ready,floorActive,poolPoisonImplemented=false;
            public int immersion,waterRenderers;
            public float waterLevel,bedLevel,poolDepth,headToFootHeight;
            public float movementMultiplier,jumpVelocityMultiplier,jumpHeightTargetMultiplier;
            public Vector3 character;
        }
    }
    /// <summary>
    /// Postfix on the parameterless ResetFixedVars overload; it forwards the movement instance to
    /// the live plugin, if there is one.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMovement),"ResetFixedVars",new Type[]{})]
    static class WaterResetPatch
    {
        [HarmonyPostfix]
        static void After(CharacterMovement __instance)
        {
            if(PoolsPlugin.Instance)PoolsPlugin.Instance.AfterWaterReset(__instance);
        }
    }
}
