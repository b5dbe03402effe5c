/*
 * Holds a locally owned character in place after a resume spawn on the island scene, then checks
 * where it arrived and warps it to a supported, clear spot when needed. ResumeArrival starts the
 * guard after SpawnMyPlayerCharacter, reading static flags that HostResumeScope and
 * ExactResumeScope set only while the host spawn or the specific-position spawn runs.
 * ResumePlacement keeps every child rigidbody kinematic each physics and late frame, while
 * ResumeNativeKinematics records the game's own kinematic changes so Finish restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace MilaLioSolo;

public sealed class ResumePlacement : MonoBehaviour
{
    private Character character;
    private Transform root;
    private Rigidbody[] bodies;
    /// <summary>
    /// Parallel to bodies: the kinematic state to restore on Finish, taken before the hold and
    /// updated by the game's own toggles.
    /// </summary>
    private bool[] kinematic;
    /// <summary>
    /// checkpoint is true for non-exact spawns, which are checked against camp or generated ground
    /// even when unblocked; exact spawns move only when blocked.
    /// </summary>
    private bool checkpoint, finished;
    private Vector3 requested;
    private int readyFrames;
    private int targetSegment = -1;
    private const float HoldLimit = 60f;
    /// <summary>
    /// Negative until the first LateUpdate; unscaled time keeps the 60-second limit running even
    /// when the time scale is changed.
    /// </summary>
    private float holdStarted = -1;
    public static int Holds, Corrections;
    public static string Last = "not used";
    internal static int ExactDepth;
    internal static bool HostContinue;

    public static void Begin(Character c, bool exact, int destination = -1)
    {
        // The root captured now may be null; LateUpdate fills it in later and ends the hold if a
        // different root appears afterwards.
        Transform generation = MivanixMist.CurrentRoot;
        // Only the owning client guards its character, and only once: a call while a guard already
        // exists does nothing.
        if (!c || !c.photonView || !c.photonView.IsMine || c.GetComponent<ResumePlacement>()) return;
        ResumePlacement r = c.gameObject.AddComponent<ResumePlacement>();
        r.character = c;
        r.targetSegment = destination;
        r.root = generation;
        r.requested = c.transform.position;
        r.checkpoint = !exact;
        r.bodies = c.GetComponentsInChildren<Rigidbody>(true);
        r.kinematic = r.bodies.Select(b => b.isKinematic).ToArray();
        Holds++;
        Last = "waiting for collision; exact=" + exact + " requested=" + r.requested;
        r.Hold();
    }
    private void Hold()
    {
        if (bodies == null) return;
        foreach (Rigidbody b in bodies) if (b) b.isKinematic = true;
    }
    /// <summary>
    /// Instead of letting the game's toggle take effect, stores the new value to restore later and
    /// re-applies the hold; rigidbodies not captured at Begin are ignored.
    /// </summary>
    public void NativeKinematics(IEnumerable<Rigidbody> changed, bool value)
    {
        if (finished || bodies == null) return;
        foreach (Rigidbody b in changed)
        {
            int i = Array.IndexOf(bodies, b);
            if (i >= 0) kinematic[i] = value;
        }
        Hold();
    }
    private void FixedUpdate() { if (!finished) Hold(); }
    private static int CurrentSegment()
    {
        MapHandler map = Singleton<MapHandler>.Instance; MapHandler.MapSegment s = MapHandler.CurrentMapSegment;
        return map && map.segments != null && s != null ? Array.IndexOf(map.segments, s) : -1;
    }
    private static bool ForeignSegment()
    {
        MapHandler.MapSegment segment = MapHandler.CurrentMapSegment;
        // Foreign means an initialized segment whose parent lies outside Mivanix scope and is
        // not the first ridge; the guard then yields to the game's own placement.
        return MapHandler.ExistsAndInitialized && segment != null && segment.segmentParent &&
            MivanixSceneScope.Find(segment.segmentParent.transform) == null && !segment.segmentParent.name.Contains("first-ridge");
    }

    /// <summary>
    /// Accepts only colliders without an attached rigidbody under the generated floor terrain or
    /// the retained summit of the current root.
    /// </summary>
    static bool OwnGround(Collider c)
    {
        Transform generation = MivanixMist.CurrentRoot;
        if (!generation || !c || c.attachedRigidbody) return false;
        Transform floor = generation.Find("FloorRoot/RootsTerrain/PF_HybridTerrain"), summit = generation.Find("CampfireRoot/RetainedHybridSummit");
        return floor != null && c.transform.IsChildOf(floor) || summit != null && c.transform.IsChildOf(summit);
    }
    /// <summary>
    /// Casts down from four points 0.4 units to each side of the foot, from 0.6 above to 0.6 below,
    /// on layer 20 only; every ray must hit support with normal y above 0.65 within 0.5 of the
    /// foot's height.
    /// </summary>
    static bool Footprint(Vector3 foot, Func<Collider, bool> support)
    {
        foreach (float[] o in new[] { new float[] { .4f, 0 }, new float[] { 0, .4f }, new float[] { -.4f, 0 }, new float[] { 0, -.4f } })
        {
            Vector3 p = foot + new Vector3(o[0], .6f, o[1]);
            if (!Physics.RaycastAll(p, Vector3.down, 1.2f, 1 << 20, QueryTriggerInteraction.Ignore)
                .Any(h => support(h.collider) && h.normal.y > .65f && Mathf.Abs(h.point.y - foot.y) < .5f))
                return false;
        }
        return true;
    }
    public static bool SafeCampPoint(Vector3 requested, Campfire camp, out Vector3 result)
    {
        int previous = CurrentSegment() - 1;
        GameObject campRoot = previous >= 0 ? MapHandler.GetCampfireRoot(previous) : null;
        if (!camp || !campRoot) { result = default; return false; }
        Vector3 center = camp.transform.position;
        // Support is limited to static colliders of the previous segment's camp root that reach
        // within 24 units of the fire, and points farther than 12 units are rejected.
        if (Vector3.Distance(requested, center) > 24f) requested = center + Vector3.up * 2f;
        return FindSafePoint(requested, c => c && !c.attachedRigidbody && c.transform.IsChildOf(campRoot.transform) &&
            Vector3.Distance(c.bounds.ClosestPoint(center), center) < 24f, out result, p => Vector3.Distance(p, center) < 12f);
    }
    public static bool SafePoint(Vector3 requested, out Vector3 result)
    {
        return FindSafePoint(requested, OwnGround, out result);
    }
    /// <summary>
    /// Ring 0 tries one column; rings 1 to 4 try eight columns at 45-degree steps with radius equal
    /// to the ring, 33 in all, so ring 2 part 1 is offset about 1.41 on x and z. Each column casts
    /// from 3 above down 16 units and tries hits closest in height to the request first.
    /// </summary>
    static bool FindSafePoint(Vector3 requested, Func<Collider, bool> support, out Vector3 result, Func<Vector3, bool> accept = null)
    {
        // Prefer the requested point; then walk outward in complete-footprint candidates.
        for (int ring = 0; ring < 5; ring++)
        for (int part = 0; part < (ring == 0 ? 1 : 8); part++)
        {
            float angle = part * Mathf.PI / 4f;
            Vector3 center = requested + new Vector3(Mathf.Cos(angle) * ring, 0, Mathf.Sin(angle) * ring);
            IOrderedEnumerable<RaycastHit> hits = Physics.RaycastAll(center + Vector3.up * 3f, Vector3.down, 16f, 1 << 20, QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > .7f && support(h.collider)).OrderBy(h => Mathf.Abs(h.point.y - requested.y));
            foreach (RaycastHit hit in hits)
            {
                Vector3 p = hit.point + Vector3.up * 1.5f;
                if (!Blocked(p) && Footprint(hit.point, support) && (accept == null || accept(p)))
                {
                    result = p;
                    return true;
                }
            }
        }
        result = default;
        return false;
    }
    /// <summary>
    /// A capsule of radius 0.3 between 0.15 and 0.9 above p on layer 20; colliders belonging to any
    /// character or item do not count as blocking.
    /// </summary>
    public static bool Blocked(Vector3 p) => Physics.OverlapCapsule(
        p + Vector3.up * .15f, p + Vector3.up * .9f, .3f, 1 << 20, QueryTriggerInteraction.Ignore).Any(c => c &&
            !c.GetComponentInParent<Character>() && !c.GetComponentInParent<Item>());
    private void LateUpdate()
    {
        if (finished) return;
        if (!character || !character.photonView || !character.photonView.IsMine || character.data == null || character.data.dead) { Finish(); return; }
        if (holdStarted < 0) holdStarted = Time.unscaledTime;
        if (Time.unscaledTime - holdStarted >= HoldLimit)
        {
            Last = "released after " + HoldLimit + "s; last state: " + Last;
            Debug.LogWarning("Mivanix resume placement: " + Last);
            Finish(); return;
        }
        Hold();
        // With a saved host destination, the hold waits here until the game reaches that segment.
        if (targetSegment >= 0 && CurrentSegment() != targetSegment) { Last = "waiting for native saved destination: " + CurrentSegment() + " -> " + targetSegment; return; }
        if (ForeignSegment()) { Last = "released at native destination outside Mivanix"; Finish(); return; }
        Transform current = MivanixMist.CurrentRoot;
        if (!root)
        {
            root = current;
            // With no Mivanix root once the map is ready and no run data is pending, this area
            // is not in use and the hold is released.
            if (!root) { if (SoloGenerationPlugin.LocalMapReady && !RunData.Pending) Finish(); return; }
        }
        if (current && current != root) { Finish(); return; }
        if (!SoloGenerationPlugin.LocalMapReady || RunData.Pending) { readyFrames = 0; return; }
        // Placement needs three consecutive ready frames, and SyncTransforms lets the raycasts
        // below see transforms moved since the last physics step.
        if (++readyFrames < 3) return;
        Physics.SyncTransforms();
        Vector3 point = requested; bool correct = false;
        if (checkpoint)
        {
            Campfire c = MapHandler.PreviousCampfire;
            // Past segment 0 a missing campfire is waited for rather than replaced by generated
            // ground.
            if (!c && MapHandler.ExistsAndInitialized && CurrentSegment() > 0) { Last = "waiting for native camp checkpoint creation"; return; }
            if (c)
            {
                if (!SafeCampPoint(requested, c, out point) &&
                    !SafeCampPoint(c.transform.position + c.transform.forward * 3f + Vector3.up * 2f, c, out point))
                { Last = "waiting for supported native camp checkpoint"; return; }
            }
            else
            {
                if (!SafePoint(requested, out point))
                {
                    Transform player = root.Find("RuntimeMarkers/PlayerFormationRoot");
                    if (!player) throw new InvalidOperationException("Mivanix resume anchor missing");
                    // A throw leaves finished false, so Unity calls LateUpdate again next frame
                    // and placement retries until the 60-second limit releases the hold.
                    if (!SafePoint(player.position + Vector3.up * 2f, out point)) throw new InvalidOperationException("Mivanix resume anchor has no supported clearance");
                }
            }
            // A shift under 0.1 units (squared 0.01) counts as the requested point and skips the
            // warp.
            correct = (point - requested).sqrMagnitude > .01f;
        }
        else if (Blocked(requested))
        {
            Transform player = root.Find("RuntimeMarkers/PlayerFormationRoot");
            if (!player || !SafePoint(player.position + Vector3.up * 2f, out point)) throw new InvalidOperationException("Mivanix reconnect recovery anchor unavailable");
            correct = true;
        }
        // Finish restores the saved kinematic states before the warp RPC goes to all clients.
        Finish();
        if (correct)
        {
            Corrections++;
            Last = "corrected arrival " + requested + " -> " + point;
            character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, point, false);
        }
        else Last = "restored supported/valid arrival " + requested;
        Debug.Log("Mivanix resume placement: " + Last);
    }
    private void Finish()
    {
        if (finished) return; finished = true;
        // Dynamic bodies lose their velocity, so they do not restart with motion from before the
        // hold.
        if (bodies != null) for (int i = 0; i < bodies.Length; i++) if (bodies[i])
        {
            bodies[i].isKinematic = kinematic[i];
            if (!kinematic[i]) { bodies[i].linearVelocity = Vector3.zero; bodies[i].angularVelocity = Vector3.zero; }
        }
        // Destroy triggers OnDisable, which then finds finished already set and leaves Last alone.
        Destroy(this);
    }
    private void OnDisable() { if (!finished) Last = "arrival guard cancelled because character was disabled"; Finish(); }
}

[HarmonyPatch(typeof(CharacterRagdoll), nameof(CharacterRagdoll.ToggleKinematic), typeof(bool))]
internal static class ResumeNativeKinematics
{
    /// <summary>
    /// __0 is the new kinematic value, recorded when a guard sits on the ragdoll or one of its
    /// parents.
    /// </summary>
    private static void Postfix(CharacterRagdoll __instance, bool __0, List<Rigidbody> ___rigidbodies)
    {
        ResumePlacement r = __instance.GetComponentInParent<ResumePlacement>(); if (r) r.NativeKinematics(___rigidbodies, __0);
    }
}

[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnMyPlayerCharacter),
 typeof(CharacterSpawner.SpawnFlavor), typeof(Transform), typeof(Vector3), typeof(bool))]
internal static class ResumeArrival
{
    /// <summary>
    /// __3 is the fourth argument; when true no guard starts. A host continue passes the saved host
    /// map segment as destination, and a spawn inside SpawnSelfAtSpecificPosition is treated as
    /// exact.
    /// </summary>
    private static void Postfix(Character __result, bool __3)
    {
        if (!__3 && __result && SceneManager.GetSceneByName("WilIsland").isLoaded &&
            (ResumePlacement.HostContinue || Peak.Quicksave.ShouldUseSaveData || RunData.Pending || ResumePlacement.ExactDepth > 0))
            ResumePlacement.Begin(__result, ResumePlacement.ExactDepth > 0, ResumePlacement.HostContinue
                ? (int)Peak.Quicksave.SavedHostState.mapSegment : -1);
    }
}

[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnHostCharacter), new Type[0])]
internal static class HostResumeScope
{
    /// <summary>
    /// Sets HostContinue only while SpawnHostCharacter runs; the Finalizer restores the previous
    /// value even when the call throws and passes the exception on unchanged.
    /// </summary>
    private static void Prefix(out bool __state) { __state = ResumePlacement.HostContinue; ResumePlacement.HostContinue = Peak.Quicksave.ShouldUseSaveData; }
    private static Exception Finalizer(Exception __exception, bool __state) { ResumePlacement.HostContinue = __state; return __exception; }
}

[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnSelfAtSpecificPosition),
 typeof(CharacterSpawner.SpawnFlavor), typeof(Vector3), typeof(bool))]
internal static class ExactResumeScope
{
    /// <summary>
    /// A depth counter rather than a flag, so nested calls keep ExactDepth above zero until the
    /// outermost one returns, after an exception too.
    /// </summary>
    private static void Prefix(out int __state) { __state = ResumePlacement.ExactDepth; ResumePlacement.ExactDepth++; }
    private static Exception Finalizer(Exception __exception, int __state) { ResumePlacement.ExactDepth = __state; return __exception; }
}
