// Stand-in for the game's world: map segments with their camps, the fog orb that closes in behind the
// players, the day/night cycle and the ascent settings.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T instance;
        public static T Instance => instance;
        protected virtual void Awake() => instance = (T)this;
    }
}

public class MapHandler : Singleton<MapHandler>
{
    public class MapSegment
    {
        public GameObject segmentParent;
        public GameObject segmentCampfire;
    }
    public MapSegment[] segments;
    public int currentSegment;

    public static MapSegment CurrentMapSegment => Instance && Instance.segments != null && Instance.currentSegment >= 0 && Instance.currentSegment < Instance.segments.Length ? Instance.segments[Instance.currentSegment] : null;
    public static bool ExistsAndInitialized => Instance && Instance.segments != null;
    public static Campfire PreviousCampfire { get { GameObject root = GetCampfireRoot(Instance ? Instance.currentSegment - 1 : -1); return root ? root.GetComponentInChildren<Campfire>(true) : null; } }
    public static GameObject GetCampfireRoot(int segment) => Instance && Instance.segments != null && segment >= 0 && segment < Instance.segments.Length ? Instance.segments[segment].segmentCampfire : null;

    // The trackers of the spawners whose items the map spawns; a camp's pass spawns the items of its
    // tracked spawners.
    public static System.Collections.Generic.List<Peak.SpawnedItemTracker> SpawnTrackers { get; } = new System.Collections.Generic.List<Peak.SpawnedItemTracker>();
    static void SpawnCampfireItems(GameObject campfire, bool respawn)
    {
        foreach (Peak.SpawnedItemTracker t in SpawnTrackers.Where(t => t && t.spawner != null && t.transform.IsChildOf(campfire.transform)).ToList()) t.spawner.TrySpawnItems();
    }
}

public class Campfire : MonoBehaviour
{
    public Segment advanceToSegment;
    public Transform logRoot;
    public ParticleSystem fireParticles, smokeParticlesOff, smokeParticlesLit;
    public GameObject enableWhenLit, disableWhenLit;
    public float endSize, endRot, burnsFor, cookTime, moraleBoostRadius, moraleBoostBaseline, moraleBoostPerAdditionalScout, injuryReduction, startRot;
    public AudioClip fireStart, extinguish, moraleBoost;
    public AudioSource loop;
    public MeshRenderer mainRenderer;
    public Vector2 startSize;
    public bool Lit { get; set; }
}

public class FogSphereOrigin : MonoBehaviour
{
    public float size = 600f;
}

public class FogSphere : MonoBehaviour
{
    public Vector3 fogPoint;
    public float currentSize, ENABLE, REVEAL_AMOUNT;
}

// The fog waits at each segment's origin until every living player has climbed past the start
// thresholds or the wait runs out, then moves and shrinks.
public class OrbFogHandler : Singleton<OrbFogHandler>
{
    public int currentID;
    float currentStartHeight, currentStartForward, currentWaitTime, maxWaitTime = 500f, currentSize;
    bool isMoving, hasArrived;
    FogSphereOrigin[] origins;
    FogSphere sphere;

    protected override void Awake()
    {
        base.Awake();
        origins = GetComponentsInChildren<FogSphereOrigin>(true);
        sphere = GetComponentInChildren<FogSphere>(true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void InitNewSphere(FogSphereOrigin origin)
    {
        currentID = System.Array.IndexOf(origins, origin);
        currentSize = origin.size;
        currentWaitTime = 0f;
        isMoving = hasArrived = false;
        if (sphere) { sphere.fogPoint = origin.transform.position; sphere.currentSize = currentSize; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void Update()
    {
        if (hasArrived) return;
        if (!isMoving)
        {
            currentWaitTime += Time.deltaTime;
            if (PhotonNetwork.IsMasterClient && (PlayersHaveMovedOn() || TimeToMove())) photonView().RPC("StartMovingRPC", RpcTarget.All);
            return;
        }
        currentSize = Mathf.Max(0f, currentSize - Time.deltaTime);
        if (sphere) sphere.currentSize = currentSize;
        if (currentSize <= 0f) hasArrived = true;
    }
    PhotonView photonView() => GetComponent<PhotonView>();
    [MethodImpl(MethodImplOptions.NoInlining)] bool PlayersHaveMovedOn() => Character.AllCharacters.Where(c => c && !c.data.dead).All(c => c.transform.position.y > currentStartHeight || c.transform.position.z > currentStartForward);
    [MethodImpl(MethodImplOptions.NoInlining)] bool TimeToMove() => currentWaitTime > maxWaitTime;
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)] void StartMovingRPC() => isMoving = true;
}

public class DayNightProfile : ScriptableObject
{
    public Gradient skyTopGradient = new Gradient(), skyMidGradient = new Gradient(), skyBottomGradient = new Gradient(), sunGradient = new Gradient();
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public float timeOfDay = 9f;
    public int dayCount = 1;
    public DayNightProfile currentProfile;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void BlendProfiles(DayNightProfile profile) => currentProfile = profile;

    public Light sun, moon;
}

public static class Ascents
{
    public static int currentAscent;
    public static bool fogEnabled = true;
}
