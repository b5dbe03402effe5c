// Stand-in for the game's camp pieces: the segment a campfire advances to (set by its prop-spawner
// modifier), the respawn chest of a segment, and the tracker that keeps a spawner's items for the map.
using UnityEngine;

public enum Segment { Beach, Tropics, Ridge, Volcano, Nadir }

public class Campfire_Set_Segment
{
    public Segment Segment;
    public void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Campfire c = spawned.GetComponent<Campfire>();
        if (c) c.advanceToSegment = Segment;
    }
}

public class RespawnChest : MonoBehaviour
{
    public Segment SegmentNumber { get; set; }
}

namespace Peak
{
    public class SpawnedItemTracker : MonoBehaviour
    {
        public ISpawner spawner;
        public void Init() => spawner = GetComponent<ISpawner>();
    }
}
