/*
 * Adjusts the game's orb fog and day/night cycle when the current map segment holds a custom scene
 * root. Harmony hooks on the fog handler call Ensure, which finds that root through
 * MivanixSceneScope and rewrites the fog's start height and forward thresholds from two anchors in
 * it. Once per new root or segment index, it also resets wait and movement state on the host.
 * Static fields shared by all hooks track the handler, the initialized root and id, and counters
 * that Describe reports. A separate prefix on profile blending swaps one named profile for a
 * darkened copy, built once and cached until Reset.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace MilaLioSolo;

public static class MivanixMist
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static OrbFogHandler handler;
    private static Transform initializedRoot;
    private static Transform cachedParent, cachedRoot;
    private static int initCalls, initializations, updateCalls, starts;
    private static float nextFind;

    private static object Get(OrbFogHandler h, string field) => AccessTools.Field(typeof(OrbFogHandler), field).GetValue(h);
    private static void Set(OrbFogHandler h, string field, object value) => AccessTools.Field(typeof(OrbFogHandler), field).SetValue(h, value);

    /// <summary>
    /// Re-runs the scene search whenever the segment parent changes. While no root is found it
    /// retries at most every 0.25 seconds of unscaled time, and a found root is reused until the
    /// parent changes.
    /// </summary>
    public static Transform CurrentRoot
    {
        get
        {
            MapHandler mapHandler = Singleton<MapHandler>.Instance;
            MapHandler.MapSegment segment = mapHandler ? MapHandler.CurrentMapSegment : null;
            Transform parent = segment != null && segment.segmentParent ? segment.segmentParent.transform : null;
            if (parent != cachedParent || (!cachedRoot && Time.unscaledTime >= nextFind))
            {
                cachedParent = parent;
                cachedRoot = MivanixSceneScope.Find(parent);
                nextFind = Time.unscaledTime + .25f;
            }
            return cachedRoot;
        }
    }
    public static bool Active
    {
        get => CurrentRoot && CurrentRoot.Find("FloorRoot") && CurrentRoot.Find("FloorRoot").gameObject.activeInHierarchy;
    }

    private static readonly FieldInfo originField = AccessTools.Field(typeof(OrbFogHandler), "origins");

    /// <summary>
    /// Returns the root only when the handler's currentID equals the current segment's index in
    /// map.segments and the origins array holds a live origin at that index; otherwise it returns
    /// null and origin stays null.
    /// </summary>
    private static Transform Scope(OrbFogHandler h, out FogSphereOrigin origin)
    {
        origin = null;
        MapHandler map = Singleton<MapHandler>.Instance;
        if (!h || !map) return null;
        MapHandler.MapSegment segment = MapHandler.CurrentMapSegment;
        Transform root = CurrentRoot;
        if (segment == null || !root || map.segments == null) return null;
        int id = Array.IndexOf(map.segments, segment);
        if (id < 0 || h.currentID != id) return null;
        if (!(originField.GetValue(h) is FogSphereOrigin[] origins) || h.currentID < 0 || h.currentID >= origins.Length || !origins[h.currentID]) return null;
        origin = origins[h.currentID];
        return root;
    }

    public static void Ensure(OrbFogHandler h, string hook)
    {
        // Hooks other than the per-frame Update clear the retry delay, so the root lookup runs
        // again at once.
        if (hook != "Update") nextFind = 0;
        Transform scope = Scope(h, out FogSphereOrigin origin);
        if (!scope) return;
        Transform begin = scope.Find("RuntimeMarkers/FogBeginAnchor");
        Transform summit = scope.Find("CampfireRoot");
        if (!begin || !summit) return;

        // initializedId starts at -1, so the first successful call always counts as a change.
        bool change = handler != h || initializedRoot != scope || initializedId != h.currentID;
        handler = h;
        // The thresholds are rewritten on every call, before the change check, putting the fog
        // start 35% of the way from the begin anchor to the campfire on both the height and
        // forward axes.
        Set(h, "currentStartHeight", MistTiming.Threshold(begin.position.y, summit.position.y));
        Set(h, "currentStartForward", MistTiming.Threshold(begin.position.z, summit.position.z));
        if (!change) return;

        initializedRoot = scope;
        initializedId = h.currentID;
        initializations++;
        lastHook = hook;
        lastStart = "waiting for climb progress";

        // The InitNewSphere hook resets state even on non-master clients; other hooks reset only
        // on the master or when offline.
        bool host = PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode || hook == "InitNewSphere";
        if (host)
        {
            Set(h, "currentWaitTime", 0f);
            Set(h, "isMoving", false);
            Set(h, "hasArrived", false);
            Set(h, "currentSize", origin.size);
            if (Get(h, "sphere") is FogSphere sphere && sphere)
            {
                sphere.fogPoint = origin.transform.position;
                sphere.currentSize = origin.size;
                sphere.ENABLE = 0f;
                sphere.REVEAL_AMOUNT = 0f;
            }
        }
        Debug.Log("Mivanix mist scope initialized: native origin=" + origin.name +
                  " index=" + h.currentID + " hook=" + hook + " stateReset=" + host +
                  " height=" + Get(h, "currentStartHeight") + " forward=" + Get(h, "currentStartForward") + " wait=" + Get(h, "currentWaitTime"));
    }

    [HarmonyPatch(typeof(OrbFogHandler), "InitNewSphere", new[] { typeof(FogSphereOrigin) })]
    private static class InitHook
    {
        [HarmonyPostfix] private static void Postfix(OrbFogHandler __instance) { initCalls++; Ensure(__instance, "InitNewSphere"); }
    }

    [HarmonyPatch(typeof(OrbFogHandler), "Update", new Type[0])]
    private static class UpdateHook
    {
        [HarmonyPrefix] private static void Prefix(OrbFogHandler __instance) { updateCalls++; Ensure(__instance, "Update"); }
    }

    [HarmonyPatch(typeof(OrbFogHandler), "PlayersHaveMovedOn", new Type[0])]
    private static class ProgressHook
    {
        [HarmonyPrefix] private static void Prefix(OrbFogHandler __instance) => Ensure(__instance, "PlayersHaveMovedOn");
    }

    [HarmonyPatch(typeof(OrbFogHandler), "TimeToMove", new Type[0])]
    private static class TimeoutHook
    {
        [HarmonyPrefix] private static void Prefix(OrbFogHandler __instance) => Ensure(__instance, "TimeToMove");
    }

    [HarmonyPatch(typeof(OrbFogHandler), "StartMovingRPC", new Type[0])]
    private static class StartHook
    {
        [HarmonyPrefix]
        private static void Prefix(OrbFogHandler __instance)
        {
            if (!Scope(__instance, out FogSphereOrigin origin)) return;
            handler = __instance;
            starts++;
            // A wait time above the native maximum is reported as a timeout; any other start is
            // put down to players crossing the thresholds.
            lastStart = (float)Get(__instance, "currentWaitTime") > (float)Get(__instance, "maxWaitTime") ? "native maximum wait" : "all living players crossed progress thresholds";
            Debug.Log("Mivanix mist native start: " + Describe());
        }
    }

    private static int initializedId = -1;

    private static string lastStart = "not started";
    private static string lastHook = "not initialized";
    public static string Describe()
    {
        // Falls back to the singleton when no handler has been seen yet, then lists the named
        // private fields read by reflection.
        OrbFogHandler h = handler ? handler : Singleton<OrbFogHandler>.Instance;
        if (!h) return "No native fog handler; initCalls=" + initCalls + " initializations=" + initializations;
        Transform scope = Scope(h, out FogSphereOrigin origin);
        string[] names = { "isMoving", "currentWaitTime", "maxWaitTime", "currentStartHeight", "currentStartForward" };
        return "nativeAscent=" + Ascents.currentAscent + " nativeFogEnabled=" + Ascents.fogEnabled +
               " customScope=" + (bool)scope + " origin=" + (origin ? origin.name : "other/unknown") + " index=" + h.currentID +
               " hook=" + lastHook + " initCalls=" + initCalls + " initialized=" + initializations +
               " updates=" + updateCalls + " starts=" + starts + " startReason=" + lastStart + "; " +
               string.Join("; ", System.Linq.Enumerable.Select(names, name => name + "=" + Get(h, name)));
    }
}

public static class MivanixSceneScope
{
    public static Transform Find(Transform parent)
    {
        // Accepts the parent itself when it already has the terrain and campfire children.
        // Otherwise it searches all descendants, inactive ones included, for a PF_HybridTerrain
        // under RootsTerrain, then walks up its ancestors to the first one that also has the fog
        // begin anchor.
        if (!parent) return null;
        if (parent.Find("FloorRoot/RootsTerrain/PF_HybridTerrain") && parent.Find("CampfireRoot")) return parent;
        Transform terrain = System.Linq.Enumerable.FirstOrDefault(parent.GetComponentsInChildren<Transform>(true),
            t => t.name == "PF_HybridTerrain" && t.parent && t.parent.name == "RootsTerrain");
        for (Transform t = terrain; t; t = t.parent)
            if (t.Find("FloorRoot/RootsTerrain/PF_HybridTerrain") && t.Find("CampfireRoot") &&
                t.Find("RuntimeMarkers/FogBeginAnchor")) return t;
        return null;
    }
}

[HarmonyPatch(typeof(DayNightManager), "BlendProfiles", new[] { typeof(DayNightProfile) })]
public static class MivanixDayNightPatch
{
    [HarmonyPrefix]
    private static void Prefix(DayNightManager __instance, ref DayNightProfile __0)
    {
        // Select hands back the same profile for anything else, so the replacement and the log
        // happen only for the matching profile.
        DayNightProfile selected = MivanixDayNight.Select(__0, __instance.currentProfile);
        if (selected != __0)
        {
            __0 = selected;
            Debug.Log("Mivanix overcast day/night cycle selected: day=" + __instance.dayCount +
                      " hour=" + __instance.timeOfDay + "; original neutral day palette, darker night sky, no clock write");
        }
    }
}

public static class MivanixDayNight
{
    private static DayNightProfile cycle;

    public static void Reset()
    {
        // Destroy is used while playing and DestroyImmediate outside play mode; clearing the field
        // makes the next Select build a fresh copy.
        if (cycle) { if (Application.isPlaying) UnityEngine.Object.Destroy(cycle); else UnityEngine.Object.DestroyImmediate(cycle); }
        cycle = null;
    }

    public static float Daylight(float hour)
    {
        hour = Mathf.Repeat(hour, 24f);
        // Dark before 5 and from 21, full from 7 to 19, with smooth ramps between: hour 6 gives
        // SmoothStep at 0.5, which is 0.5, and hour 26 wraps to 2 and gives 0.
        if (hour < 5f || hour >= 21f) return 0f;
        if (hour < 7f) return Mathf.SmoothStep(0f, 1f, (hour - 5f) / 2f);
        if (hour > 19f) return Mathf.SmoothStep(1f, 0f, (hour - 19f) / 2f);
        return 1f;
    }

    // Darken the original sky colour for the night part of the cycle.
    private static Gradient Sky(Gradient original, float night)
    {
        // Samples the original gradient at its midpoint only. It then builds keys darkened by the
        // night factor from 0 to 5/24 and from 21/24 to 1, and at full colour from 7/24 to 19/24,
        // matching the hours used in Daylight.
        Color source = original.Evaluate(.5f);
        Color sleep = new Color(source.r * night, source.g * night, source.b * night, source.a);
        Gradient result = new Gradient();
        result.SetKeys(new[] { new GradientColorKey(sleep, 0), new GradientColorKey(sleep, .20833333f),
                               new GradientColorKey(source, .29166666f), new GradientColorKey(source, .7916667f),
                               new GradientColorKey(sleep, .875f), new GradientColorKey(sleep, 1) },
                       new[] { new GradientAlphaKey(source.a, 0), new GradientAlphaKey(source.a, 1) });
        return result;
    }

    public static DayNightProfile Select(DayNightProfile incoming, DayNightProfile previous)
    {
        // Only profiles whose name starts with the first-ridge prefix are replaced. The copy is
        // built once from the first matching profile and then reused, and HideAndDontSave keeps it
        // hidden and unsaved.
        if (!incoming || !incoming.name.StartsWith("first-ridgeDayNightProfile", StringComparison.Ordinal)) return incoming;
        if (!cycle)
        {
            cycle = UnityEngine.Object.Instantiate(incoming);
            cycle.name = "Mivanix_OvercastDayNightCycle";
            cycle.hideFlags = HideFlags.HideAndDontSave;
            cycle.skyTopGradient = Sky(incoming.skyTopGradient, .12f);
            cycle.skyMidGradient = Sky(incoming.skyMidGradient, .16f);
            cycle.skyBottomGradient = Sky(incoming.skyBottomGradient, .20f);
            // The sun keeps a white colour, but its alpha is zero over the same night span and
            // ramps in and out over the same hours as the sky.
            Gradient sun = new Gradient();
            sun.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0f, .20833333f),
                                new GradientAlphaKey(1f, .29166666f), new GradientAlphaKey(1f, .7916667f),
                                new GradientAlphaKey(0f, .875f), new GradientAlphaKey(0f, 1f) });
            cycle.sunGradient = sun;
        }
        return cycle;
    }
}
