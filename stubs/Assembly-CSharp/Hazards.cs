// Stand-in for the game's triggered hazards: a relay's children are hazards whose trigger, called over
// the network by child index, spawns what each hazard holds at its place.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class TriggerRelay : MonoBehaviourPun
{
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Trigger(int index)
    {
        if (index >= 0 && index < transform.childCount && transform.GetChild(index).TryGetComponent(out TriggerEvent e)) e.Trigger();
    }
}

public class TriggerEvent : MonoBehaviour
{
    public void Trigger() { foreach (SpawnGameObject s in GetComponentsInChildren<SpawnGameObject>(true)) if (s.gameObject == gameObject) s.Spawn(); }
}

public class SpawnGameObject : MonoBehaviour
{
    public GameObject objectToSpawn;
    public void Spawn() { if (objectToSpawn) Instantiate(objectToSpawn, transform.position, transform.rotation); }
}
