// The players for the tests: the game's player, spawned by the island's CharacterSpawner
// (World.Spawn) and moved, and other peers' characters (or bots) from the same prefab.
using Photon.Pun;
using UnityEngine;

static class Body
{
    // The local player, spawned as the game spawns it, then moved to stand at feet.
    public static Character Player(Vector3 feet)
    {
        Character c = World.Spawn();
        c.transform.position = feet;
        return c;
    }

    // Another peer's character (or a bot) from the spawner's player prefab, owned by that peer.
    public static Character Peer(Vector3 feet, int owner, bool bot = false)
    {
        GameObject go = Object.Instantiate(Object.FindObjectsByType<CharacterSpawner>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)[0].characterPrefab, feet, Quaternion.identity);
        PhotonView view = go.GetComponent<PhotonView>();
        PhotonNetwork.AllocateViewID(view);
        view.TransferOwnership(owner);
        go.GetComponent<Character>().isBot = bot;
        go.SetActive(true);
        return go.GetComponent<Character>();
    }

    // A point of the island's terrain frame (PF_HybridTerrain) in world space.
    public static Vector3 Frame(float x, float y, float z) => World.Origin + new Vector3(x, y, z);
}
