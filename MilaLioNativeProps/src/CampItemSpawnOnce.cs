/*
 * Lets a spawner carrying CampItemSpawnGuard spawn successfully only once. The postfix stores the
 * first non-empty result, and later calls skip the original TrySpawnItems and return that stored
 * list instead. The Spawner and SingleItemSpawner patches share this logic.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MilaLioNativeProps;

public sealed class CampItemSpawnGuard : MonoBehaviour
{
    public bool completed;
    public System.Collections.Generic.List<PhotonView> result;
}

[HarmonyPatch(typeof(Spawner), nameof(Spawner.TrySpawnItems), new System.Type[0])]
public static class CampFoodOnce
{
    // A single attempt prevents a timing race from spawning the same native
    // PhotonView twice.
    public static bool Prefix(Component __instance, ref System.Collections.Generic.List<PhotonView> __result)
    {
        var guard = __instance.GetComponent<CampItemSpawnGuard>();
        // With no guard, or before a non-empty result has been stored, the original runs, so an
        // empty attempt can be retried.
        if (!guard || !guard.completed) return true;
        // Views destroyed since the first spawn are dropped, and a null stored list yields an
        // empty list.
        __result = guard.result?.Where(x => x).ToList() ?? new System.Collections.Generic.List<PhotonView>();
        return false;
    }

    public static void Postfix(Component __instance, System.Collections.Generic.List<PhotonView> __result)
    {
        var guard = __instance.GetComponent<CampItemSpawnGuard>();
        if (guard && !guard.completed && __result != null && __result.Count > 0)
        { guard.completed = true; guard.result = __result; }
    }
}

[HarmonyPatch(typeof(SingleItemSpawner), nameof(SingleItemSpawner.TrySpawnItems), new System.Type[0])]
public static class CampBackpackOnce
{
    public static bool Prefix(Component __instance, ref System.Collections.Generic.List<PhotonView> __result) => CampFoodOnce.Prefix(__instance, ref __result);
    public static void Postfix(Component __instance, System.Collections.Generic.List<PhotonView> __result) => CampFoodOnce.Postfix(__instance, __result);
}
