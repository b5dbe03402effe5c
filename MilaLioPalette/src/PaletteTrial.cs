/*
 * Recolors the top layer of a custom terrain in a loaded scene by swapping its materials for
 * private copies with a chosen _TopColor. The plugin reads a color from a JSON file beside its
 * assembly and a route list from an embedded binary manifest. On every LateUpdate and before every
 * camera render, it locates the terrain root and has TerrainPaletteBindings rebind. That bindings
 * object owns all copies: it finds target renderers, replaces or repairs slots on each pass, and
 * on Dispose restores originals and destroys the copies. An exception stops the plugin and undoes
 * the binding, and optional JSON snapshots record counters.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace MilaLioPalette {
    [BepInPlugin("local.peak.milalio.palette", "Mivanix Terrain Palette", Version)]
    [BepInDependency("local.peak.milalio.solo", "0.6.2")]
    public sealed class PaletteTrial : BaseUnityPlugin {
        public const string Version = "1.0.0";
        /// <summary>
        /// Default top color used when no settings file exists; JSON may override it, but only r, g
        /// and b are validated because alpha is later taken from each material.
        /// </summary>
        [Serializable] public sealed class Settings { public Color topColor = new Color(.62f,.40f,.76f); }
        /// <summary>
        /// Shared state between the update and render hooks: root is the located terrain owner,
        /// ready gates every hook, nextRefresh throttles target rescans to one per second and
        /// nextReport spaces snapshots two seconds apart.
        /// </summary>
        private Target[] targets; private Settings settings; private readonly TerrainPaletteBindings bindings = new TerrainPaletteBindings(); private Transform root; private bool ready; private string error; private int scans, beforeRenderPasses; private float nextRefresh, nextReport;
        private string Folder { get { return Path.Combine(Application.persistentDataPath, "MilaLioPalette"); } }
        private void Awake() {
            try {
                string p = Path.Combine(Path.GetDirectoryName(Info.Location), "MilaLioPalette.settings.json");
                // A missing file falls back to defaults, but a file that parses to null is treated
                // as an error.
                settings = File.Exists(p) ? JsonUtility.FromJson<Settings>(File.ReadAllText(p)) : new Settings(); if (settings == null) throw new InvalidOperationException("Palette settings missing.");
                foreach (float value in new float[]{settings.topColor.r,settings.topColor.g,settings.topColor.b}) if (float.IsNaN(value) || float.IsInfinity(value) || value<0 || value>1) throw new InvalidOperationException("Palette RGB must be within 0..1.");
                // Manifest parsing comes before ready is set and the hooks are subscribed, so a
                // bad manifest ends in Stop without any hook ever running.
                using(var stream=typeof(PaletteTrial).Assembly.GetManifestResourceStream("MilaLioPalette.TerrainTargets")) targets=TargetManifest.Read(stream);
                // Both the scriptable-pipeline and built-in camera hooks are registered, so Step
                // runs before each camera's render under either pipeline, in addition to
                // LateUpdate.
                ready=true; RenderPipelineManager.beginCameraRendering += BeforeCamera; Camera.onPreCull += BeforeBuiltin;
                Logger.LogInfo("Purple terrain ready: before-render binding and continuous replacement repair; private native material copies only."); Report();
            } catch(Exception e){ Stop(e); }
        }
        /// <summary>
        /// Returns the terrain owner only when the scene is loaded and has a root object "Map" with
        /// a child "Global"; otherwise it returns null so Step keeps searching.
        /// </summary>
        private Transform FindRoot(){ UnityEngine.SceneManagement.Scene scene=UnityEngine.SceneManagement.SceneManager.GetSceneByName("WilIsland"); if(!scene.IsValid()||!scene.isLoaded) return null; GameObject map=scene.GetRootGameObjects().FirstOrDefault(g=>g.name=="Map"); Transform global=map?map.transform.Find("Global"):null; if(!global) return null;
            // Takes the first child of Global whose name contains "first-ridge" in any case, using
            // it directly if it has FloorRoot/RootsTerrain, else the first descendant that does.
            foreach(Transform candidate in global){ if(candidate.name.IndexOf("first-ridge",StringComparison.OrdinalIgnoreCase)<0) continue; Transform owner=candidate.Find("FloorRoot/RootsTerrain")?candidate:candidate.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.Find("FloorRoot/RootsTerrain")); if(owner) return owner; }
            return null; }
        /// <summary>
        /// root is a Unity object, so a destroyed root compares equal to null; the (object)root
        /// check catches that case, which found!=root alone misses, and clears the bindings. A new
        /// or lost root resets the bindings, a stable root rescans when nothing resolved or the
        /// one-second timer expires, and Apply runs on every call while a root exists.
        /// </summary>
        private void Step(){ if(!ready) return; try{ Transform found=root?root:FindRoot(); if(found!=root || (!found && (object)root!=null)){ root=found; bindings.SetRoot(root,targets); nextRefresh=Time.unscaledTime+1; scans=0; } else if(root && (bindings.Renderers==0 || Time.unscaledTime>=nextRefresh)){ bindings.RefreshTargets(); nextRefresh=Time.unscaledTime+1; } if(root){ bindings.Apply(settings.topColor); scans++; } }catch(Exception e){Stop(e);} }
        private void LateUpdate(){ Step(); if(Time.unscaledTime>=nextReport){ nextReport=Time.unscaledTime+2; Report(); } }
        private void BeforeCamera(ScriptableRenderContext context, Camera camera){ if(!ready) return; beforeRenderPasses++; Step(); }
        private void BeforeBuiltin(Camera camera){ if(!ready) return; beforeRenderPasses++; Step(); }
        /// <summary>
        /// True only when FloorRoot exists under the root and is active in the hierarchy; used to
        /// decide whether a snapshot counts as the last active state.
        /// </summary>
        private bool FloorActive { get{ return root && root.Find("FloorRoot") && root.Find("FloorRoot").gameObject.activeInHierarchy; } }
        /// <summary>
        /// Runs only when the diagnostics flag is set. The state file is overwritten on each
        /// report, while palette-last-active.json is written only when slots are bound and the
        /// floor is active. Report failures are logged as warnings and never stop the plugin.
        /// </summary>
        private void Report(){ if(!MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots) return; try{ Directory.CreateDirectory(Folder); var state=new State{ utc=DateTime.UtcNow.ToString("O"),root=root?root.name:null,error=error,ready=ready,floorActive=FloorActive,renderers=bindings.Renderers,slots=bindings.Bound,expectedSlots=bindings.Slots,clonedMaterials=bindings.Clones,scans=scans,unresolvedTargets=bindings.Unresolved,nativePending=bindings.Pending,replacements=bindings.Replacements,repairs=bindings.Repairs,beforeRenderPasses=beforeRenderPasses }; string json=JsonUtility.ToJson(state,true); File.WriteAllText(Path.Combine(Folder,"palette-state.json"),json); if(root&&bindings.Bound>0&&FloorActive) File.WriteAllText(Path.Combine(Folder,"palette-last-active.json"),json); }catch(Exception e){Logger.LogWarning("Palette report: "+e.Message);} }
        /// <summary>
        /// Clearing ready first keeps the hooks from calling Step again while the bindings are
        /// being undone.
        /// </summary>
        private void Stop(Exception e){ ready=false; error=e.ToString();Logger.LogError(error);bindings.Dispose();Report(); }
        /// <summary>
        /// Unsubscribes from the static camera events so they hold no reference to this destroyed
        /// plugin, then restores the original materials.
        /// </summary>
        private void OnDestroy(){ ready=false; RenderPipelineManager.beginCameraRendering -= BeforeCamera; Camera.onPreCull -= BeforeBuiltin; bindings.Dispose(); }
        [Serializable] private sealed class State { public string version=Version,utc,root,error;public bool ready,floorActive;public int renderers,slots,clonedMaterials,scans,unresolvedTargets,nativePending,expectedSlots,replacements,repairs,beforeRenderPasses; }
    }
    public sealed class TerrainPaletteBindings : IDisposable {
        /// <summary>
        /// One replaced material slot: original is what the renderer held before, copy is what was
        /// put in, and statue marks copies owned solely by this binding.
        /// </summary>
        private sealed class Binding { public Renderer renderer; public int slot; public Material original,copy; public bool statue; }
        /// <summary>
        /// Renderers to recolor; a null slot set means every slot of that renderer.
        /// </summary>
        private readonly Dictionary<Renderer,HashSet<int>> targets = new Dictionary<Renderer,HashSet<int>>();
        /// <summary>
        /// Keyed by renderer instance ID in the high 32 bits and slot in the low 32, e.g. ID 5,
        /// slot 2 gives 0x0000000500000002.
        /// </summary>
        private readonly Dictionary<long,Binding> bindings = new Dictionary<long,Binding>();
        /// <summary>
        /// Copies keyed by the original material's instance ID, so renderers sharing one material
        /// also share one copy.
        /// </summary>
        private readonly Dictionary<int,Material> copies = new Dictionary<int,Material>();
        private readonly HashSet<Renderer> statueRenderers = new HashSet<Renderer>();
        private Transform root; private Target[] legacy; public int Renderers {get;private set;} public int Slots {get;private set;} public int Bound {get;private set;} public int Pending {get;private set;} public int Unresolved {get;private set;} public int Replacements {get;private set;} public int Repairs {get;private set;} public int Clones {get{return copies.Count;}}
        /// <summary>
        /// Switching roots first restores everything bound under the old root, because Dispose also
        /// clears root and the routes.
        /// </summary>
        public void SetRoot(Transform value,Target[] routes){ if((object)root==value) return; Dispose(); root=value;legacy=routes;RefreshTargets(); }
        /// <summary>
        /// Walks up from node, excluding boundary itself, and reports whether any ancestor is one
        /// of the two named branches so their renderers are skipped.
        /// </summary>
        private static bool RuntimeBranch(Transform node,Transform boundary){ for(Transform cursor=node;cursor&&cursor!=boundary;cursor=cursor.parent) if(cursor.name=="PF_GeneratedNativeProps"||cursor.name=="PF_Groundcover") return true; return false; }
        /// <summary>
        /// Keeps only mesh renderers that have a MeshCollider, are not pool water and are outside
        /// the skipped branches, and marks all of their slots as targets.
        /// </summary>
        private void AddTerrain(Transform parent){ if(!parent) return; foreach(MeshRenderer renderer in parent.GetComponentsInChildren<MeshRenderer>(true)){ if(renderer.name.StartsWith("PF_PoolWater",StringComparison.Ordinal)||!renderer.GetComponent<MeshCollider>()||RuntimeBranch(renderer.transform,parent)) continue; targets[renderer]=null; } }
        /// <summary>
        /// Statue renderers target only the slots whose shader is W/Peak_Rock with a _TopColor
        /// property, and a renderer with no such slot is ignored.
        /// </summary>
        private void AddStatueTerrain(){ Transform statue=root.Find("FloorRoot/TF_NativeAmuletStatue"); if(!statue) return; foreach(MeshRenderer renderer in statue.GetComponentsInChildren<MeshRenderer>(true)){ Material[] materials=renderer.sharedMaterials; var slots=new HashSet<int>(); for(int i=0;i<materials.Length;i++){ Material m=materials[i]; if(m && m.shader && m.shader.name=="W/Peak_Rock" && m.HasProperty("_TopColor")) slots.Add(i); } if(slots.Count>0){ targets[renderer]=slots; statueRenderers.Add(renderer); } } }
        /// <summary>
        /// When the hybrid terrain exists, it, the retained summit and the statue are the only
        /// targets, and the manifest routes are not used.
        /// </summary>
        public void RefreshTargets(){ targets.Clear();statueRenderers.Clear();Unresolved=0; if(!root) return; Transform published=root.Find("FloorRoot/RootsTerrain/PF_HybridTerrain"); if(published){ AddTerrain(published); AddTerrain(root.Find("CampfireRoot/RetainedHybridSummit")); AddStatueTerrain(); return; }
            // Each route is followed by child index from the root and must match the stored name
            // at every step; any broken step counts the route as Unresolved. Routes that reach the
            // same renderer merge their slots.
            if(legacy!=null) foreach(Target target in legacy){ Transform cursor=root; for(int i=0;i<target.indices.Length&&cursor;i++){ int index=target.indices[i]; cursor=index>=0&&index<cursor.childCount?cursor.GetChild(index):null; if(cursor&&cursor.name!=target.names[i]) cursor=null; } MeshRenderer renderer=cursor?cursor.GetComponent<MeshRenderer>():null; if(!renderer){ Unresolved++;continue; } HashSet<int> slots; if(!targets.TryGetValue(renderer,out slots)){ slots=new HashSet<int>(); targets.Add(renderer,slots); } slots.Add(target.slot); }
            Transform terrace=root.Find("FloorRoot/PF_TerraceTrial"); if(terrace) foreach(MeshRenderer renderer in terrace.GetComponentsInChildren<MeshRenderer>(true)) if(renderer.name.StartsWith("PF_TerraceRock",StringComparison.Ordinal)) targets[renderer]=null;
        }
        /// <summary>
        /// Rejects the plugin's own copies through the name prefix, so a copy is never copied
        /// again, and requires a supported shader with both properties and a _Texture1 texture.
        /// </summary>
        public static bool NativeReady(Material m){ return m && m.shader && m.shader.isSupported && !m.shader.name.StartsWith("FirstRidge/",StringComparison.Ordinal) && !m.name.StartsWith("PF_PurpleTerrain_",StringComparison.Ordinal) && m.HasProperty("_TopColor") && m.HasProperty("_Texture1") && m.GetTexture("_Texture1"); }
        /// <summary>
        /// Keeps the material's own alpha; for example top (.62,.40,.76) on a material with alpha
        /// .5 gives (.62,.40,.76,.5).
        /// </summary>
        private static Color Tint(Material m,Color top){ top.a=m.GetColor("_TopColor").a; return top; }
        private Material BiomeStone(Renderer statue){
            Transform frame=root.Find("FloorRoot/RootsTerrain/PF_HybridTerrain"); if(!frame) return null;
            // Sorts the terrain renderers by squared distance from their bounds to the statue's
            // centre and takes the first W/Peak_Rock material that has a texture, so the statue
            // borrows the nearest terrain's stone.
            return frame.GetComponentsInChildren<MeshRenderer>(true).Where(r=>r && r.GetComponent<MeshCollider>() && !r.name.StartsWith("PF_PoolWater",StringComparison.Ordinal) && !RuntimeBranch(r.transform,frame)).OrderBy(r=>(r.bounds.ClosestPoint(statue.bounds.center)-statue.bounds.center).sqrMagnitude).SelectMany(r=>r.sharedMaterials).FirstOrDefault(m=>m && m.shader && m.shader.name=="W/Peak_Rock" && m.HasProperty("_Texture1") && m.GetTexture("_Texture1"));
        }
        public void Apply(Color top)
        {
            // The counters describe only the current pass, while Replacements and Repairs
            // accumulate until Dispose.
            Renderers=Slots=Bound=Pending=0;
            if (!root) return;
            foreach (var item in targets)
            {
                var renderer = item.Key;
                if (!renderer) continue;
                Renderers++;
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    // A null set means all slots are targets.
                    if (item.Value != null && !item.Value.Contains(i)) continue;
                    Slots++;
                    Material original = materials[i];
                    long key = ((long)renderer.GetInstanceID() << 32) | (uint)i;
                    Binding binding; bindings.TryGetValue(key, out binding);
                    if (statueRenderers.Contains(renderer))
                    {
                        Material source=BiomeStone(renderer);
                        if(!source){Pending++;continue;}
                        // The statue copy is built from the nearby stone rather than from the
                        // slot's own material. A slot holding something other than the copy is
                        // recorded as a new original and counted as a replacement.
                        if(binding==null){binding=new Binding{renderer=renderer,slot=i,original=original,copy=new Material(source){name="TF_StatueBiomeStone_Private"},statue=true};bindings.Add(key,binding);}else if(original!=binding.copy){binding.original=original;Replacements++;}
                        // Shader and properties are copied from the source again on every pass, so
                        // later changes to the nearby stone carry over.
                        binding.copy.shader=source.shader;
                        binding.copy.CopyPropertiesFromMaterial(source);
                        binding.copy.SetColor("_TopColor",Tint(binding.copy,top));materials[i]=binding.copy;changed=true;Bound++;continue;
                    }
                    // The slot still holds this binding's copy, so only the color is checked, and
                    // it is rewritten just when it has drifted from the wanted tint.
                    if (binding != null && original && original == binding.copy)
                    {
                        Color wanted = Tint(original, top);
                        if (original.GetColor("_TopColor") != wanted) { original.SetColor("_TopColor", wanted); Repairs++; }
                        Bound++; continue;
                    }
                    // A material that is not ready yet, for example one still missing its texture,
                    // is counted as Pending and retried on the next pass.
                    if (!NativeReady(original)) { Pending++; continue; }
                    int id=original.GetInstanceID();Material copy;
                    // A copy that has been destroyed compares as false and is rebuilt; a live copy
                    // is resynced from the original.
                    if(!copies.TryGetValue(id,out copy) || !copy)
                    {
                        copy=new Material(original){name="PF_PurpleTerrain_"+id.ToString()};copies[id]=copy;
                    }else{
                        if(copy.shader!=original.shader)copy.shader=original.shader;
                        copy.CopyPropertiesFromMaterial(original);
                    }
                    copy.SetColor("_TopColor",Tint(original,top));
                    // An existing binding reaching this point means the slot lost its copy to
                    // another material, which is counted as a replacement.
                    if(binding==null){binding=new Binding{renderer=renderer,slot=i};bindings.Add(key,binding);}else Replacements++;
                    binding.original=original;binding.copy=copy;
                    materials[i]=copy;changed=true;Bound++;Repairs++;
                }
                // The material array is assigned back only when a slot changed, because
                // sharedMaterials returns a separate array.
                if (changed) renderer.sharedMaterials = materials;
            }
        }
        public void Dispose()
        {
            foreach (Binding binding in bindings.Values)
                if (binding.renderer)
                {
                    Material[] materials = binding.renderer.sharedMaterials;
                    // Restores a slot only if it still holds this copy, so materials that others
                    // placed after binding are left alone.
                    if (binding.slot < materials.Length && materials[binding.slot] == binding.copy)
                    { materials[binding.slot]=binding.original; binding.renderer.sharedMaterials=materials; }
                }
            // Statue copies belong to a single binding and are destroyed here. Shared copies are
            // destroyed from the copies dictionary, and both happen after the slots are restored
            // so no renderer keeps a destroyed material.
            foreach(Binding statue in bindings.Values) if(statue.statue && statue.copy){ if(Application.isPlaying) UnityEngine.Object.Destroy(statue.copy); else UnityEngine.Object.DestroyImmediate(statue.copy); }
            bindings.Clear();statueRenderers.Clear();
            foreach(Material copy in copies.Values) if(copy){ if(Application.isPlaying) UnityEngine.Object.Destroy(copy); else UnityEngine.Object.DestroyImmediate(copy); }
            copies.Clear(); targets.Clear(); root=null;legacy=null; Renderers=Slots=Bound=Pending=Unresolved=Replacements=Repairs=0;
        }
    }
    /// <summary>
    /// Route to one renderer slot: indices[i] is the child index at depth i and names[i] the name
    /// that child must have.
    /// </summary>
    public sealed class Target { public int[] indices; public string[] names; public int slot; }
    public static class TargetManifest {
        public static Target[] Read(Stream stream) {
            if(stream==null) throw new InvalidDataException("Embedded terrain manifest stream is missing.");
            // The reader leaves the stream open because the caller's using statement disposes it.
            using(var reader=new BinaryReader(stream,System.Text.Encoding.UTF8,true)){
                // The layout is an int32 tag and an int32 count, then per target an int32 slot, an
                // int32 length and length pairs of int32 index plus length-prefixed UTF-8 name.
                if(reader.ReadInt32()!=0x50465031) throw new InvalidDataException("Unexpected terrain manifest format.");
                int count=reader.ReadInt32();
                if(count!=2974) throw new InvalidDataException("Expected 2974 terrain targets; got "+count);
                var values=new Target[count];
                for(int n=0;n<count;n++){
                    int slot=reader.ReadInt32(), length=reader.ReadInt32();
                    // The slot must be in 0..15 and the route 2..32 nodes long, since the first
                    // two names are checked below.
                    if(slot<0||slot>15||length<2||length>32) throw new InvalidDataException("Invalid terrain target route.");
                    var target=new Target{slot=slot,indices=new int[length],names=new string[length]};
                    for(int i=0;i<length;i++){
                        target.indices[i]=reader.ReadInt32();
                        target.names[i]=reader.ReadString();
                        if(target.indices[i]<0 || string.IsNullOrEmpty(target.names[i])) throw new InvalidDataException("Invalid target node.");
                    }
                    // Each route must begin FloorRoot/RootsTerrain or
                    // CampfireRoot/RetainedRootsSummit.
                    if((target.names[0]!="FloorRoot"||target.names[1]!="RootsTerrain")&&(target.names[0]!="CampfireRoot"||target.names[1]!="RetainedRootsSummit")) throw new InvalidDataException("Target is outside custom Roots terrain.");
                    values[n]=target;
                }
                // Any byte after the last target rejects the whole manifest.
                if(stream.ReadByte()!=-1) throw new InvalidDataException("Trailing terrain manifest bytes.");
                return values;
            }
        }
    }
}
