/*
 * Attaches native camp spawning to custom camp objects through MapHandler's static SpawnTrackers
 * property and SpawnCampfireItems method, both found by reflection. Food and Backpack configure a
 * node and add the spawn-once guard. Track gives every ISpawner under a root a tracker in the
 * shared registry, and Populate runs the native pass on a camp. Track only sees spawners present
 * when it runs, so nodes configured afterwards need another call.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MilaLioNativeProps;

public static class NativeCampSetup
{
    const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    static readonly PropertyInfo Trackers = typeof(MapHandler).GetProperty("SpawnTrackers", Flags);
    static readonly MethodInfo SpawnPass = typeof(MapHandler).GetMethod("SpawnCampfireItems", Flags);
    public static System.Collections.Generic.List<Peak.SpawnedItemTracker> Registry() => (System.Collections.Generic.List<Peak.SpawnedItemTracker>)Trackers.GetValue(null, null);

    public static void Track(GameObject root, System.Collections.Generic.List<Peak.SpawnedItemTracker> registry)
    {
        // ToArray takes a snapshot of the spawners before any trackers are added to their objects.
        foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c is ISpawner).ToArray())
        {
            var tracker = component.GetComponent<Peak.SpawnedItemTracker>();
            // Init runs only on a newly added tracker. Contains keeps repeated Track calls from
            // listing a tracker twice.
            if (!tracker) { tracker = component.gameObject.AddComponent<Peak.SpawnedItemTracker>(); tracker.Init(); }
            if (!registry.Contains(tracker)) registry.Add(tracker);
        }
    }

    public static void Food(GameObject node, int slot)
    {
        var bush = node.GetComponent<BerryBush>();
        if (!bush) throw new System.Exception("Native camp food behavior missing");
        var quantity = new PSM_SetSpawnerPlayerCountRequirement { onePerPlayer = true };
        // The slot is passed as a zero-based spawnCount, so slot 3 sends 2.
        quantity.ModifyObject(node, new PropSpawner.SpawnData { spawnCount = slot - 1 });
        var anchor = new GameObject("NativeFoodAnchor").transform;
        anchor.SetParent(node.transform, false);
        anchor.localPosition = Vector3.up * 0.12f;
        bush.spawnPointMode = Spawner.SpawnPointMode.SpawnPoints;
        bush.spawnSpots = new System.Collections.Generic.List<Transform> { anchor };
        // Throws unless the bush's possibleBerries is exactly (1, 1).
        if (bush.possibleBerries != Vector2.one) throw new System.Exception("Native camp food quantity changed; review required");
        node.AddComponent<CampItemSpawnGuard>();
    }

    public static void Backpack(GameObject node, SingleItemSpawner source)
    {
        var spawner = node.AddComponent<SingleItemSpawner>();
        spawner.prefab = source.prefab; spawner.isKinematic = source.isKinematic;
        spawner.playersInRoomRequirement = source.playersInRoomRequirement; spawner.belowAscentRequirement = source.belowAscentRequirement;
        node.AddComponent<CampItemSpawnGuard>();
    }

    public static void Populate(GameObject camp)
    {
        SpawnPass.Invoke(null, new object[] { camp, false });
    }
}
