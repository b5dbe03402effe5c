/*
 * Places one native amulet statue on the custom map and ties its collectible into the fake-item
 * manager. EnsurePublished waits for the map flag and a single custom root, reads a 48-byte site
 * record from generated data, captures the four native statue prefabs, then Ensure clones the
 * prefab the native selector picks and Register gives its FakeItem the fixed StableIndex. Harmony
 * calls this from a prefix on RefreshList, re-registers every marker in the postfix, and publishes
 * on demand when TryGetFakeItem asks for StableIndex. The variants array and Status string are
 * shared by these entry points, and Ensure returns the existing clone on repeat calls.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Peak;
using MilaLioGeneration;
using MilaLioSolo;
using UnityEngine;

namespace MilaLioNativeProps;

/// <summary>
/// Holds one statue placement decoded from a fixed 48-byte little-endian record.
/// </summary>
public sealed class AmuletStatueSite
{
    public int seed, index; public Vector3 position, normal; public float yaw, radius;
    public static AmuletStatueSite Read(byte[] bytes)
    {
        using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes));
        // The record is twelve 4-byte fields: a signature, a second header word that must equal 1,
        // seed, index, three position floats, three normal floats, yaw and radius, so 12 × 4 = 48.
        // The length test runs first, so input that is too short or too long fails with
        // InvalidDataException rather than an end-of-stream error.
        if (bytes.Length != 48 || r.ReadInt32() != 0x53414654 || r.ReadInt32() != 1) throw new System.IO.InvalidDataException("Amulet statue catalog signature");
        var s = new AmuletStatueSite { seed = r.ReadInt32(), index = r.ReadInt32(), position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), normal = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), yaw = r.ReadSingle(), radius = r.ReadSingle() };
        // Only index 2 is accepted. Every float must be finite, and radius must lie in 0.5–3. The
        // normal's squared length must be within 0.01 of 1, with y at least 0.8. For example,
        // (0.6, 0.8, 0) passes, while (0.7, 0.7, 0) fails both the y bound and, at squared length
        // 0.98, the length tolerance.
        if (s.index != 2 || !Finite(s.position) || !Finite(s.normal) || !PropCatalog.Finite(s.yaw) || !PropCatalog.Finite(s.radius) || s.radius < .5f || s.radius > 3f || s.normal.y < .8f || Mathf.Abs(s.normal.sqrMagnitude - 1) > .01f) throw new System.IO.InvalidDataException("Invalid amulet statue site");
        return s;
    }
    static bool Finite(Vector3 p) => PropCatalog.Finite(p.x) && PropCatalog.Finite(p.y) && PropCatalog.Finite(p.z);
}

/// <summary>
/// Tags the placed clone with its site seed, route index, resolved amulet type and FakeItem. Ensure
/// compares the seed against the site it is given, and Register uses the item.
/// </summary>
public sealed class MivanixAmuletStatue : MonoBehaviour
{
    public int seed, routeIndex, amuletType;
    public FakeItem item;
}

[HarmonyPatch(typeof(FakeItemManager), nameof(FakeItemManager.RefreshList), new Type[0])]
public static class AmuletStatue
{
    /// <summary>
    /// Register rejects any other item already holding this index and checks it against the saved
    /// hidden-item list.
    /// </summary>
    public const int StableIndex = 62100;
    const string Name = "TF_NativeAmuletStatue";
    static readonly MethodInfo Select = AccessTools.Method(typeof(PropSpawner_AmuletStatues), "GetPropToSpawn", Type.EmptyTypes);
    /// <summary>
    /// EnsurePublished overwrites this while waiting, and Register sets it once the collectible is
    /// in the manager's list.
    /// </summary>
    public static string Status = "waiting for published custom root";
    /// <summary>
    /// Stays null until a matching native spawner is found, and keeps its previous value when a
    /// later search finds none.
    /// </summary>
    static GameObject[] variants;
    public static string Describe() => string.Join(";", UnityEngine.Object.FindObjectsByType<MivanixAmuletStatue>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(s => "seed=" + s.seed + " route=" + s.routeIndex + " type=" + s.amuletType + " fakeIndex=" + (s.item ? s.item.index : -1) + " active=" + s.gameObject.activeInHierarchy + " picked=" + (s.item && s.item.pickedUp)));
    /// <summary>
    /// Walks from t up through its ancestors and succeeds once an ancestor named Global has a
    /// parent named Map.
    /// </summary>
    static bool UnderGlobal(Transform t) { for (Transform x = t; x; x = x.parent) if (x.name == "Global" && x.parent && x.parent.name == "Map") return true; return false; }
    public static void CaptureNativeVariants()
    {
        // Accepts only spawners with exactly four non-null props that are assets rather than scene
        // objects. Sorting descending on the name test puts ScoutStatueSpawner_Alpine first when
        // present, because true orders after false.
        var native = Resources.FindObjectsOfTypeAll<PropSpawner_AmuletStatues>().Where(s => s && s.props != null && s.props.Length == 4 && s.props.All(p => p && !p.scene.IsValid())).OrderByDescending(s => s.name == "ScoutStatueSpawner_Alpine").FirstOrDefault();
        if (native) variants = native.props.ToArray();
    }
    public static void Prefix(){ CaptureNativeVariants(); EnsurePublished(); }
    public static void EnsurePublished()
    {
        if (!SoloGenerationPlugin.LocalMapReady) { Status = "waiting for selected Mivanix map"; return; }
        // Finds PF_HybridTerrain objects in the WilIsland scene that sit directly under
        // RootsTerrain and inside Map/Global. Each one's great-grandparent goes to
        // MivanixSceneScope.Find, null results are dropped, and Distinct collapses terrains that
        // share one root.
        var roots = Resources.FindObjectsOfTypeAll<Transform>().Where(t => t && t.gameObject.scene.IsValid() && t.gameObject.scene.name == "WilIsland" && t.name == "PF_HybridTerrain" && UnderGlobal(t) && t.parent && t.parent.name == "RootsTerrain").Select(t => MivanixSceneScope.Find(t.parent.parent.parent)).Where(t => t).Distinct().ToArray();
        if (roots.Length == 0) { Status = "waiting for published custom root"; return; }
        // More than one distinct root throws instead of picking one.
        if (roots.Length != 1) throw new InvalidOperationException("Ambiguous Mivanix amulet root");
        var site = AmuletStatueSite.Read(GeneratedData.Read("scout-statue.bin"));
        // Captured again here in case the prefix ran before the native spawner existed.
        CaptureNativeVariants();
        if (variants == null || variants.Any(p => !p)) throw new InvalidOperationException("Original native amulet variants unavailable");
        var statue = Ensure(roots[0], site, variants);
        Register(statue.GetComponent<MivanixAmuletStatue>());
    }
    public static void Register(MivanixAmuletStatue marker)
    {
        var manager = FakeItemManager.Instance;
        if (!manager || !marker || !marker.item) return;
        // Reads the manager's private item list by reflection and edits that list in place.
        var all = (System.Collections.Generic.List<FakeItem>)AccessTools.Field(typeof(FakeItemManager), "allFakeItems").GetValue(manager);
        // Only another live item holding StableIndex counts as a collision. The statue's own item
        // may already hold it, which lets Register run many times.
        if (all.Any(i => i && i != marker.item && i.index == StableIndex)) throw new InvalidOperationException("Mivanix statue collectible ID collision");
        marker.item.index = StableIndex;
        // Contains keeps repeated registrations from adding the item twice.
        if (!all.Contains(marker.item)) all.Add(marker.item);
        // A recorded pickup stays hidden after a reload.
        var data = AccessTools.Field(typeof(FakeItemManager), "fakeItemData").GetValue(manager);
        var hidden = (System.Collections.Generic.List<int>)AccessTools.Field(data.GetType(), "hiddenItems").GetValue(data);
        // A null hiddenItems list leaves the pickup state unchanged.
        if (hidden != null && hidden.Contains(StableIndex)) { marker.item.pickedUp = true; marker.item.gameObject.SetActive(false); }
        Status = "registered native collectible " + StableIndex;
    }
    /// <summary>
    /// Re-registers every marker after RefreshList, inactive ones included, so the stable index and
    /// hidden state are reapplied after each refresh.
    /// </summary>
    public static void Postfix() { foreach (var s in UnityEngine.Object.FindObjectsByType<MivanixAmuletStatue>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Register(s); }

    public static GameObject Ensure(Transform root, AmuletStatueSite site, PropSpawner_AmuletStatues source) => Ensure(root, site, source.props);
    static GameObject Ensure(Transform root, AmuletStatueSite site, GameObject[] props)
    {
        var existing = root.Find("FloorRoot/TF_NativeAmuletStatue");
        if (existing)
        {
            var existingMarker = existing.GetComponent<MivanixAmuletStatue>();
            // An existing clone must carry a marker with the same seed. A clone from another
            // catalog seed throws rather than being reused.
            if (!existingMarker || existingMarker.seed != site.seed) throw new InvalidOperationException("Mixed amulet statue catalog");
            return existing.gameObject;
        }
        // Maps each prop to the AmuletBase on the real item behind its FakeItem. Any null step
        // yields null, which the next check rejects.
        var native = props.Select(p => p ? p.GetComponentInChildren<FakeItem>(true) : null).Select(i => i && i.realItemPrefab ? i.realItemPrefab.GetComponent<AmuletBase>() : null).ToArray();
        // Requires exactly four distinct amuletIndex values, so both a missing variant and two
        // props of one amulet type fail.
        if (native.Any(t => !t) || native.Select(t => t.amuletIndex).Distinct().Count() != 4) throw new InvalidOperationException("Native amulet variants are incomplete or duplicated");
        // Keep this private selector inactive until selection has returned,
        // then clone only the source prefab it chose.
        var selectorObject = new GameObject("TF_PrivateAmuletSelector");
        selectorObject.SetActive(false);
        GameObject prefab;
        // The finally block removes the selector even when the invoke throws; Unity destroys it at
        // the end of the frame.
        try
        {
            var selector = selectorObject.AddComponent<PropSpawner_AmuletStatues>();
            selector.props = props; selector.statueIndex = site.index;
            // Calls the native GetPropToSpawn on the private spawner, so the choice for site.index
            // follows the native selection rule.
            prefab = (GameObject)Select.Invoke(selector, null);
        }
        finally { UnityEngine.Object.Destroy(selectorObject); }
        // Rejects a null result or a scene object, so the clone below is always made from an asset
        // prefab.
        if (!prefab || prefab.scene.IsValid()) throw new InvalidOperationException("Amulet selector must return an immutable native prefab");
        var ground = root.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");
        var go = UnityEngine.Object.Instantiate(prefab, root.Find("FloorRoot"));
        go.name = Name;
        // The site position and normal are in the terrain's local space. The rotation turns by yaw
        // about the local up axis, tilts that up onto the site normal, then applies the terrain's
        // rotation.
        go.transform.SetPositionAndRotation(ground.TransformPoint(site.position), ground.rotation * Quaternion.FromToRotation(Vector3.up, site.normal) * Quaternion.Euler(0, site.yaw, 0));
        var marker = go.AddComponent<MivanixAmuletStatue>(); marker.seed = site.seed; marker.routeIndex = site.index;
        // amuletType is read from the clone's own FakeItem, recording which of the four variants
        // the selector chose.
        marker.item = go.GetComponentInChildren<FakeItem>(true); marker.amuletType = marker.item.realItemPrefab.GetComponent<AmuletBase>().amuletIndex;
        go.SetActive(true);
        UnityEngine.Debug.Log("Mivanix native amulet statue: seed=" + site.seed + " route=" + site.index + " type=" + marker.amuletType + " position=" + go.transform.position);
        return go;
    }
}

[HarmonyPatch]
internal static class AmuletStatueLookup
{
    /// <summary>
    /// Targets the bool-returning TryGetFakeItem overload that takes an int and a by-ref FakeItem,
    /// resolved through NativeCompatibility.Require.
    /// </summary>
    static MethodBase TargetMethod() => MilaLioSolo.NativeCompatibility.Require(typeof(FakeItemManager), "TryGetFakeItem", typeof(bool), new[] { typeof(int), typeof(FakeItem).MakeByRefType() });
    /// <summary>
    /// __0 is the requested index. Asking for StableIndex places and registers the statue before
    /// the original lookup runs.
    /// </summary>
    static void Prefix(int __0) { if (__0 == AmuletStatue.StableIndex) AmuletStatue.EnsurePublished(); }
}
