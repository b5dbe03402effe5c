/*
 * Scatters cosmetic grass and fern clumps from a prebuilt catalog over one terrain object in a
 * loaded scene, merging them into a few mesh chunks. Update polls once a second for the terrain
 * and copies four loaded foliage materials. It then starts a coroutine that casts a ray down
 * through each catalog plant onto the terrain's own colliders, rejects steep or off-height spots,
 * and appends transformed mesh copies into grid-cell batches, pausing whenever a 4 ms frame budget
 * runs out. After that, chunk renderers are toggled by camera distance and the group follows the
 * terrain's transform. Clear tears down every created object and counter; it runs on run changes,
 * terrain changes, failure and destruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace MilaLioGroundcover
{
    /// <summary>
    /// Cosmetic spore grass and fern clumps as bounded mesh batches. They copy
    /// the native foliage materials, use seeded clusters, add no colliders,
    /// and are batched across construction and culled by camera distance.
    /// </summary>
    [BepInPlugin("local.peak.milalio.groundcover", "Mivanix Groundcover", Version)]
    [BepInDependency("local.peak.milalio.solo", "0.6.0")]
    public sealed class GroundcoverPlugin : BaseUnityPlugin
    {
        public const string Version = "1.0.0";
        /// <summary>
        /// Snapshot serialized by JsonUtility in Report; its public field names become the JSON
        /// keys, so renaming one changes the written file.
        /// </summary>
        [Serializable] private sealed class State { public string version = Version, utc, error, message, root; public bool ready, active, terrainChanged = false; public bool complete; public int planned, processed, placed, grass, ferns, batches, activeBatches, colliders; public int rejectedSupport, rejectedSlope, rejectedHeight; public double buildSeconds; public string[] missingMaterials, nativeMaterials; }

        /// <summary>
        /// Starts at -1 so the first Update reloads the catalog and clears, unless RunData.Revision
        /// is itself -1.
        /// </summary>
        private int dataRevision = -1;
        private string message = "Waiting for MilaLio";
        private CoverCatalog data;
        private Transform terrain, group;
        /// <summary>
        /// Meshes made by CreateBatch; Clear destroys them one by one because destroying the group
        /// GameObject does not destroy mesh objects.
        /// </summary>
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// Four runtime copies indexed by plant kind: 0 and 3 are grass, 1 and 2 are fern;
        /// CreateBatch and Cull both rely on this order.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        /// <summary>
        /// Non-trigger colliders under the terrain; ray hits on any other collider in the
        /// groundMask layers are ignored.
        /// </summary>
        private readonly HashSet<Collider> supports = new HashSet<Collider>();
        /// <summary>
        /// Shared by Support and ColumnSupport; a hit count equal to its length of 256 is treated
        /// as possibly truncated, and the spot is rejected.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[256];
        private string[] missingMaterials = new string[0];
        private Coroutine worker;
        private bool ready, complete;
        private string folder, error;
        /// <summary>
        /// Unscaled-time deadlines for the 1 s terrain scan, the 2 s report and the 0.35 s cull.
        /// </summary>
        private float nextScan, nextReport, nextCull;
        /// <summary>
        /// World-space ray span, 2 units above and below the combined bounds of the support
        /// colliders.
        /// </summary>
        private float rayTop, rayBottom;
        private int groundMask, processed, placed, grass, ferns, rejectedSupport, rejectedSlope, rejectedHeight, activeBatches;
        private double buildSeconds;
        private readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

        private double ElapsedMs() { return timer.Elapsed.TotalMilliseconds; }

        /// <summary>
        /// Mesh data for one grid cell and plant kind; vertices are relative to origin, which
        /// becomes the chunk's local position.
        /// </summary>
        private sealed class Batch
        {
            public int kind;
            public Vector3 origin;
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<Vector3> normals = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<Color> colors = new List<Color>();
            public readonly List<int> triangles = new List<int>();
        }

        /// <summary>
        /// If the catalog cannot be read, Fail runs and ready stays false, so Update does nothing.
        /// </summary>
        private void Awake()
        {
            folder = Path.Combine(Application.persistentDataPath, "MilaLioGroundcover");
            Directory.CreateDirectory(folder);
            try { data = CoverCatalog.Read(MilaLioGeneration.GeneratedData.Read("groundcover-catalog.bin")); ready = true;
                Logger.LogInfo("Groundcover ready: " + data.plants.Length + " seeded cosmetic grass/fern candidates; time-sliced batches; no colliders or new hotkeys."); }
            catch (Exception e) { Fail(e); }
        }
        private static string Sha(byte[] bytes)
        { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        /// <summary>
        /// Unity's overloaded bool check makes a destroyed terrain count as absent.
        /// </summary>
        private bool Active { get { return terrain && terrain.gameObject.activeInHierarchy; } }

        /// <summary>
        /// Walks from the WilIsland root Map to Global, then to the first child whose name contains
        /// first-ridge and has a PF_HybridTerrain, active or not, directly under RootsTerrain; any
        /// missing step gives null.
        /// </summary>
        private Transform FindTerrain()
        {
            Scene s = SceneManager.GetSceneByName("WilIsland");
            if (!s.IsValid() || !s.isLoaded) return null;
            GameObject map = s.GetRootGameObjects().FirstOrDefault(g => g.name == "Map");
            if (!map) return null;
            Transform global = map.transform.Find("Global");
            if (!global) return null;
            foreach (Transform child in global)
            {
                if (!child.name.Contains("first-ridge")) continue;
                Transform candidate = child.GetComponentsInChildren<Transform>(true).FirstOrDefault(n => n.name == "PF_HybridTerrain" && n.parent && n.parent.name == "RootsTerrain");
                if (candidate) return candidate;
            }
            return null;
        }

        private void Update()
        {
            if (!ready) return;
            try
            {
                // While a run is pending, everything built is torn down and the rest of the frame
                // is skipped.
                if (MilaLioSolo.RunData.Pending) { if (group || worker != null) Clear(); return; }
                // A new revision reloads the catalog and forces a terrain scan on this same frame.
                if (dataRevision != MilaLioSolo.RunData.Revision) { Clear(); data = CoverCatalog.Read(MilaLioGeneration.GeneratedData.Read("groundcover-catalog.bin")); dataRevision = MilaLioSolo.RunData.Revision; nextScan = 0f; }
                if (Time.unscaledTime >= nextScan)
                {
                    // A build starts only when the terrain is active, no group or worker exists,
                    // and all four materials were found; otherwise the message lists the missing
                    // names until a later scan succeeds.
                    nextScan = Time.unscaledTime + 1f; Transform candidate = FindTerrain();
                    if (candidate != terrain) { Clear(); terrain = candidate; }
                    if (!Active) { if (group || worker != null) Clear(); message = "Waiting for MilaLio"; }
                    else if (!group && worker == null) { if (PrepareMaterials()) worker = StartCoroutine(SafeBuild()); else message = "Waiting for native foliage materials: " + string.Join(", ", missingMaterials); }
                }
                // The group shares the terrain's parent, so copying the local transform keeps
                // terrain-local plant positions aligned if the terrain moves.
                if (group && terrain) { group.localPosition = terrain.localPosition; group.localRotation = terrain.localRotation; group.localScale = terrain.localScale; }
                if (renderers.Count > 0 && Time.unscaledTime >= nextCull) { nextCull = Time.unscaledTime + 0.35f; Cull(); }
                Report(false);
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Returns true at once when the copies exist; otherwise it looks up loaded materials by
        /// name with a supported shader, and creates nothing if any is missing. Index 3 reuses the
        /// grass source and gets a purple tint.
        /// </summary>
        private bool PrepareMaterials()
        {
            if (materials.Count == 4) return true;
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            string[] names = { "M_Grass_GD 1", "Fern", "Fern Dark purple", "M_Grass_GD 1" };
            List<string> missing = new List<string>(); Material[] sources = new Material[4];
            for (int i = 0; i < 4; i++) { sources[i] = all.FirstOrDefault(m => m && m.name == names[i] && m.shader && m.shader.isSupported); if (!sources[i]) missing.Add(names[i]); }
            missingMaterials = missing.Distinct().ToArray();
            if (missing.Count > 0) return false;
            for (int i = 0; i < 4; i++)
            {
                Material m = new Material(sources[i]); m.name = "PF_Groundcover_" + i + "_" + sources[i].name;
                // Zeroes dithering, player-squish and push settings on the copies; each property
                // is checked first because the shader may lack it.
                m.DisableKeyword("_USECLOSEDITHER_ON"); m.DisableKeyword("_USEPLAYERSQUISH_ON");
                if (m.HasProperty("_UseCloseDither")) m.SetFloat("_UseCloseDither", 0f);
                if (m.HasProperty("_UsePlayerSquish")) m.SetFloat("_UsePlayerSquish", 0f);
                if (m.HasProperty("_PlayerPushAmount")) m.SetFloat("_PlayerPushAmount", 0f);
                if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                // Grass uses the native GD shader; disable its wind amount.
                if (i == 0 || i == 3) foreach (string key in new[] { "_VertexWindAmount", "_WindAmount" }) if (m.HasProperty(key)) { Vector4 wind = m.GetVector(key); wind.y = 0f; m.SetVector(key, wind); }
                if (i == 3) { SetColor(m, "_TopColor", new Color(.38f, .29f, .45f)); SetColor(m, "_TopColorSecondary", new Color(.48f, .35f, .55f)); }
                materials.Add(m); Logger.LogInfo("Groundcover native material: " + sources[i].name + " / " + m.shader.name);
            }
            return true;
        }

        /// <summary>
        /// Only RGB comes from value; the material's existing alpha is kept.
        /// </summary>
        private static void SetColor(Material m, string key, Color value) { if (!m.HasProperty(key)) return; value.a = m.GetColor(key).a; m.SetColor(key, value); }

        /// <summary>
        /// C# forbids yield return inside a try block that has a catch, so this steps Build by hand
        /// and catches each MoveNext; any exception goes to Fail, which clears the partial build.
        /// </summary>
        private IEnumerator SafeBuild()
        {
            IEnumerator build = Build();
            for (;;) { bool more; try { more = build.MoveNext(); } catch (Exception e) { Fail(e); yield break; } if (!more) break; yield return build.Current; }
            // Reset only on normal completion; while the group exists, Update will not start
            // another build.
            worker = null;
        }

        private IEnumerator Build()
        {
            // After the delay Active is checked again, since the terrain may be gone.
            yield return new WaitForSeconds(0.6f);
            if (!Active) yield break;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            GameObject root = new GameObject("PF_Groundcover"); root.layer = 2;
            group = root.transform; group.SetParent(terrain.parent, false); group.localPosition = terrain.localPosition; group.localRotation = terrain.localRotation; group.localScale = terrain.localScale;
            // hasBounds means no collider has been seen yet; the first accepted collider replaces
            // the bounds, and later ones extend them.
            supports.Clear(); Bounds bounds = new Bounds(terrain.position, Vector3.zero); bool hasBounds = true; groundMask = 0;
            Collider[] all = terrain.GetComponentsInChildren<Collider>(false);
            for (int i = 0; i < all.Length; i++)
            {
                Collider c = all[i]; if (c.isTrigger) continue;
                // groundMask gets one bit per layer used by a support collider; layers 0 and 9,
                // for example, give 1 | 512 = 513.
                supports.Add(c); groundMask |= 1 << c.gameObject.layer;
                if (hasBounds) { bounds = c.bounds; hasBounds = false; } else bounds.Encapsulate(c.bounds);
            }
            if (hasBounds) throw new Exception("No accepted terrain collision for groundcover support");
            rayTop = bounds.max.y + 2f; rayBottom = bounds.min.y - 2f;
            Batch current = null; string currentCell = null;
            // Aggregate construction work spans coroutine frames.
            timer.Restart();
            // Each slice runs until 4 ms have passed since the last Resume, then yields one frame.
            // The timer keeps running across yields, so buildSeconds includes the frames in
            // between.
            WorkBudget budget = new WorkBudget(ElapsedMs, 4.0);
            message = "Placing ground vegetation";
            for (int planted = 0; planted < data.plants.Length; planted++)
            {
                // Stops quietly if the terrain deactivates or Clear destroyed the group mid-build.
                if (!Active || !group) yield break;
                Plant p = data.plants[planted]; processed++;
                Vector3 position, normal;
                if (Support(p, out position, out normal))
                {
                    // Key is grid cell plus kind; x 30, z -5, kind 1 gives floor(30/28)=1 and
                    // floor(-5/28)=-1, so "1:-1:1", with batch origin x (1+.5)*28=42 and z
                    // (-1+.5)*28=-14.
                    string cell = Mathf.FloorToInt(p.x / 28f) + ":" + Mathf.FloorToInt(p.z / 28f) + ":" + p.kind;
                    // Only consecutive plants with the same key share a batch, so catalog order
                    // decides how many chunks form; origin y comes from the first supported plant.
                    if (currentCell != cell) { if (current != null) CreateBatch(current); current = new Batch { kind = p.kind, origin = new Vector3((Mathf.FloorToInt(p.x / 28f) + .5f) * 28f, position.y, (Mathf.FloorToInt(p.z / 28f) + .5f) * 28f) }; currentCell = cell; }
                    // Append fails only when grass heights cannot be fitted, and that is counted
                    // as rejectedSupport.
                    if (Append(current, p, position, normal)) { placed++; if (p.Fern) ferns++; else grass++; }
                }
                if (budget.Expired) { yield return null; budget.Resume(); }
            }
            // Flushes the last open batch; CreateBatch skips empty ones.
            if (current != null && group) CreateBatch(current);
            timer.Stop(); buildSeconds = timer.Elapsed.TotalSeconds; complete = true; message = "Clustered grass and Roots ferns ready";
            Logger.LogInfo("Groundcover built: " + grass + " grass clumps, " + ferns + " ferns / " + renderers.Count + " batches in " + buildSeconds.ToString("F2") + "s (spread over frames). No new collision or shelter.");
            Cull(); Report(true);
        }

        /// <summary>
        /// Casts one ray straight down through the plant's x and z from rayTop, keeps the nearest
        /// hit on a support collider, and returns it in terrain-local space.
        /// </summary>
        private bool Support(Plant p, out Vector3 position, out Vector3 normal)
        {
            position = Vector3.zero; normal = Vector3.up;
            Vector3 above = terrain.TransformPoint(new Vector3(p.x, p.y, p.z));
            Vector3 origin = new Vector3(above.x, rayTop, above.z);
            int numHits = Physics.RaycastNonAlloc(origin, Vector3.down, hits, rayTop - rayBottom, groundMask, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc does not sort hits, so a full buffer cannot guarantee that the
            // nearest support was kept.
            if (numHits >= hits.Length) { rejectedSupport++; return false; }
            float best = float.PositiveInfinity; int bestIndex = -1;
            for (int i = 0; i < numHits; i++) if (supports.Contains(hits[i].collider) && hits[i].distance < best) { best = hits[i].distance; bestIndex = i; }
            if (bestIndex < 0) { rejectedSupport++; return false; }
            RaycastHit hit = hits[bestIndex]; position = terrain.InverseTransformPoint(hit.point); normal = terrain.InverseTransformDirection(hit.normal).normalized;
            // 0.82 is roughly cos 35°, so ground steeper than about 35 degrees is rejected.
            if (normal.y < .82f) { rejectedSlope++; return false; }
            // Tolerance is 3 units in zone 0 and 7 elsewhere; a catalog y of 10 with a hit at 14
            // differs by 4, which is rejected in zone 0 and accepted in other zones.
            if (Mathf.Abs(position.y - p.y) > (p.zone == 0 ? 3f : 7f)) { rejectedHeight++; return false; }
            position.y += p.Fern ? .04f : GroundFit.Clearance;
            return true;
        }

        private bool Append(Batch b, Plant p, Vector3 position, Vector3 normal)
        {
            PlantMesh m = data.meshes[p.Fern ? 1 : 0];
            // Ferns tilt halfway toward the ground normal; grass stays upright and gets its vertex
            // heights from GroundFit instead.
            Quaternion seat = p.Fern ? Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), .5f) : Quaternion.identity;
            Quaternion rotation = seat * Quaternion.Euler(0f, p.yaw, 0f); Vector3 scale = new Vector3(p.sx, p.sy, p.sz);
            int count = m.positions.Length / 3; Vector3[] local = new Vector3[count];
            float[] radialHeights = null;
            if (!p.Fern)
            {
                // GroundFit.Grass samples terrain heights through ColumnSupport using
                // terrain-local x and z, and must return one y per mesh vertex; null rejects the
                // plant.
                radialHeights = GroundFit.Grass(m, p, position.x, position.y, position.z, (x, z) => { Vector3 point; return ColumnSupport(new Vector3(x, position.y, z), out point) ? (float?)point.y : null; });
                if (radialHeights == null) { rejectedSupport++; return false; }
            }
            for (int i = 0; i < count; i++) {
                Vector3 scaled = new Vector3(m.positions[i * 3], m.positions[i * 3 + 1], m.positions[i * 3 + 2]);
                Vector3 world = position + rotation * Vector3.Scale(scaled, scale);
                if (!p.Fern) world.y = radialHeights[i];
                // Stored relative to the batch origin, which CreateBatch uses as the chunk
                // position.
                local[i] = world - b.origin;
            }
            // Index base for this plant's vertices within the shared batch arrays.
            int offset = b.vertices.Count;
            for (int i = 0; i < count; i++)
            {
                // Dividing by each scale axis applies the inverse-transpose of the scale; with
                // sx=2 and sy=1, normal (1,1,0) becomes (0.5,1,0) before rotation and normalizing.
                Vector3 n = new Vector3(m.normals[i * 3], m.normals[i * 3 + 1], m.normals[i * 3 + 2]);
                b.vertices.Add(local[i]);
                // Unequal grass scales make stored vertex normals wrong for
                // non-uniform transforms.
                b.normals.Add((rotation * new Vector3(n.x / p.sx, n.y / p.sy, n.z / p.sz)).normalized);
                b.uv.Add(new Vector2(m.uv[i * 2], m.uv[i * 2 + 1]));
                b.colors.Add(new Color(m.colors[i * 4], m.colors[i * 4 + 1], m.colors[i * 4 + 2], m.colors[i * 4 + 3]));
            }
            foreach (int t in m.triangles) b.triangles.Add(offset + t);
            return true;
        }

        /// <summary>
        /// Same nearest-support raycast as Support, without the slope or height checks.
        /// </summary>
        private bool ColumnSupport(Vector3 local, out Vector3 point)
        {
            point = Vector3.zero; Vector3 above = terrain.TransformPoint(local);
            int n = Physics.RaycastNonAlloc(new Vector3(above.x, rayTop, above.z), Vector3.down, hits, rayTop - rayBottom, groundMask, QueryTriggerInteraction.Ignore);
            if (n >= hits.Length) return false;
            float best = float.PositiveInfinity; int index = -1;
            for (int i = 0; i < n; i++) if (supports.Contains(hits[i].collider) && hits[i].distance < best) { best = hits[i].distance; index = i; }
            if (index < 0) return false;
            point = terrain.InverseTransformPoint(hits[index].point); return true;
        }

        private void CreateBatch(Batch b)
        {
            if (b.vertices.Count == 0) return;
            GameObject go = new GameObject("PF_GroundcoverChunk_" + renderers.Count.ToString("D3") + "_" + b.kind);
            go.layer = 2; go.transform.SetParent(group, false); go.transform.localPosition = b.origin;
            // More than 65535 vertices would overflow 16-bit indices, so 32-bit indices are used.
            Mesh mesh = new Mesh { name = go.name }; mesh.indexFormat = b.vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16; ownedMeshes.Add(mesh);
            // The same UVs are written to channels 0 and 1.
            mesh.SetVertices(b.vertices); mesh.SetNormals(b.normals); mesh.SetColors(b.colors); mesh.SetUVs(0, b.uv); mesh.SetUVs(1, b.uv); mesh.SetTriangles(b.triangles, 0); mesh.RecalculateBounds();
            // No collider is added; the chunk receives shadows but casts none.
            go.AddComponent<MeshFilter>().sharedMesh = mesh; MeshRenderer renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = materials[b.kind]; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = true;
            renderers.Add(renderer);
        }

        /// <summary>
        /// Measures from the camera to the nearest point of each renderer's bounds; with the camera
        /// 90 units away, grass is hidden (8100 ≥ 6400) and fern is shown (8100 &lt; 14400).
        /// </summary>
        private void Cull()
        {
            Camera camera = Camera.main; if (!camera) return;
            activeBatches = 0;
            foreach (MeshRenderer renderer in renderers)
            {
                if (!renderer) continue;
                // Fern materials 1 and 2 stay visible to 120 units; grass kinds to 80.
                float distance = renderer.sharedMaterial == materials[1] || renderer.sharedMaterial == materials[2] ? 120f : 80f;
                renderer.enabled = (renderer.bounds.ClosestPoint(camera.transform.position) - camera.transform.position).sqrMagnitude < distance * distance;
                if (renderer.enabled) activeBatches++;
            }
        }

        /// <summary>
        /// Also destroys the material copies, so PrepareMaterials makes new ones before the next
        /// build.
        /// </summary>
        private void Clear()
        {
            if (worker != null) { StopCoroutine(worker); worker = null; }
            // Stop the worker before destroying, so partial build work
            // cannot leak after reload or scene exit.
            if (group) Destroy(group.gameObject); group = null;
            foreach (Mesh m in ownedMeshes) if (m) Destroy(m); ownedMeshes.Clear();
            renderers.Clear(); foreach (Material m in materials) if (m) Destroy(m); materials.Clear(); supports.Clear();
            placed = grass = ferns = processed = rejectedSupport = rejectedSlope = rejectedHeight = activeBatches = 0; complete = false; buildSeconds = 0;
        }

        /// <summary>
        /// ready is set to true only in Awake, so after a failure Update returns at once for the
        /// rest of this component's life.
        /// </summary>
        private void Fail(Exception e) { error = e.ToString(); ready = false; Logger.LogError(error); Clear(); Report(true); }
        /// <summary>
        /// Writes nothing unless periodic snapshots are enabled; unforced calls are limited to one
        /// every 2 s.
        /// </summary>
        private void Report(bool force = false)
        {
            if (!MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots) return;
            if (!force && Time.unscaledTime < nextReport) return; nextReport = Time.unscaledTime + 2f;
            // A failed write is logged only as a warning and does not go through Fail.
            try { File.WriteAllText(Path.Combine(folder, "groundcover-runtime-state.json"), JsonUtility.ToJson(new State { utc = DateTime.UtcNow.ToString("O"), error = error, message = message, root = terrain ? terrain.name : null, ready = ready, active = Active, complete = complete, planned = data?.plants.Length ?? 0, processed = processed, placed = placed, grass = grass, ferns = ferns, batches = renderers.Count, activeBatches = activeBatches, colliders = group ? group.GetComponentsInChildren<Collider>().Length : 0, rejectedSupport = rejectedSupport, rejectedSlope = rejectedSlope, rejectedHeight = rejectedHeight, buildSeconds = buildSeconds, missingMaterials = missingMaterials, nativeMaterials = materials.Where(m => m).Select(m => m.name + " / " + m.shader.name).ToArray() }, true)); }
            catch (Exception e) { Logger.LogWarning(e.Message); }
        }
        /// <summary>
        /// Setting ready to false first keeps Update from restarting anything during teardown.
        /// </summary>
        private void OnDestroy() { ready = false; Clear(); }
    }

    /// <summary>
    /// Frame-slice timer: Expired turns true once the clock has advanced at least the given
    /// milliseconds since construction or the last Resume.
    /// </summary>
    public sealed class WorkBudget
    {
        private readonly Func<double> clock; private readonly double milliseconds; private double start;
        public WorkBudget(Func<double> clock, double milliseconds) { this.clock = clock; this.milliseconds = milliseconds; Resume(); }
        public bool Expired { get { return clock() - start >= milliseconds; } }
        public void Resume() { start = clock(); }
    }
}
