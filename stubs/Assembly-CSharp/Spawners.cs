// Stand-in for the game's item and prop spawners: a spawner makes one room item per spawn spot (the
// item of its pool, a PUN prefab named after the pool; a single-item spawner its prefab) on the master,
// when the room holds enough players; prop spawners list their props, and their modifiers set what
// their names say on a spawned object.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public interface ISpawner { List<PhotonView> TrySpawnItems(); }

public enum SpawnPool { Items, LuggageItems, Stove, StoveAncient }

public class Spawner : MonoBehaviour, ISpawner
{
    public enum SpawnPointMode { SpawnPoints, Weighted }
    public enum SpawnMode { Random, Campfire }
    public class WeightedSpawnPointEntry { public List<Transform> spawnSpots = new List<Transform>(); public float weight; }
    public SpawnPointMode spawnPointMode;
    public List<Transform> spawnSpots = new List<Transform>();
    public List<WeightedSpawnPointEntry> weightedSpawnSpots = new List<WeightedSpawnPointEntry>();
    public SpawnMode spawnMode;
    public SpawnPool spawnPool;
    public int playersInRoomRequirement;

    // Weighted spawners use the heaviest entry's spots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> views = new List<PhotonView>();
        if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom.PlayerCount < playersInRoomRequirement) return views;
        List<Transform> spots = spawnPointMode == SpawnPointMode.SpawnPoints ? spawnSpots : weightedSpawnSpots.OrderByDescending(e => e.weight).FirstOrDefault()?.spawnSpots;
        foreach (Transform spot in spots ?? new List<Transform>())
        {
            GameObject item = PhotonNetwork.InstantiateRoomObject("0_Items/" + spawnPool, spot.position, spot.rotation);
            if (item) views.Add(item.GetComponent<PhotonView>());
        }
        return views;
    }

    public GameObject fallbackSpawn;
    public float spawnOffset;
    [MethodImpl(MethodImplOptions.NoInlining)] public List<GameObject> GetObjectsToSpawn(int spawnCount, bool canRepeatSpawns) => LootData.GetRandomItems(spawnPool, spawnCount, canRepeatSpawns, fallbackSpawn);
    // One item per spot drawn from the pool's loot table, made a room item at the spot and lifted off it.
    [MethodImpl(MethodImplOptions.NoInlining)] public List<PhotonView> SpawnItems(List<Transform> spots)
    {
        List<PhotonView> views = new List<PhotonView>();
        List<GameObject> objects = GetObjectsToSpawn(spots.Count, false);
        for (int i = 0; i < objects.Count && i < spots.Count; i++)
        {
            GameObject go = PhotonNetwork.InstantiateItemRoom(objects[i].name, spots[i].position, spots[i].rotation, false);
            if (!go) continue;
            OffsetSpawn(go.GetComponent<Item>());
            views.Add(go.GetComponent<PhotonView>());
        }
        return views;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OffsetSpawn(Item item) => item.transform.position += transform.up * spawnOffset;
}

public class Luggage : Spawner { }

public class BerryBush : Spawner { public Vector2 possibleBerries = Vector2.one; }

public class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    public bool isKinematic;
    public int playersInRoomRequirement, belowAscentRequirement;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> views = new List<PhotonView>();
        if (!PhotonNetwork.IsMasterClient || !prefab || PhotonNetwork.CurrentRoom.PlayerCount < playersInRoomRequirement) return views;
        GameObject item = PhotonNetwork.InstantiateRoomObject("0_Items/" + prefab.name, transform.position, transform.rotation);
        if (item) views.Add(item.GetComponent<PhotonView>());
        return views;
    }
}

public class PropSpawner : MonoBehaviour
{
    public class SpawnData { public int spawnCount; }
    public GameObject[] props;
}

// The statue spawner shows the prop at its statue index.
public class PropSpawner_AmuletStatues : PropSpawner
{
    public int statueIndex;
    GameObject GetPropToSpawn() => props[statueIndex % props.Length];
}

// One of the spawned set per player: the nth object needs n + 1 players in the room.
public class PSM_SetSpawnerPlayerCountRequirement
{
    public bool onePerPlayer;
    public void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        if (onePerPlayer) foreach (Spawner s in spawned.GetComponentsInChildren<Spawner>(true)) s.playersInRoomRequirement = spawnData.spawnCount + 1;
    }
}

public class PSM_SetMaterial
{
    public Material mat;
    public void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Renderer r = spawned.GetComponent<Renderer>();
        if (r) r.sharedMaterial = mat;
    }
}
