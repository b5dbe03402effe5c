// The game's part for the lightning (014): the biome's twisted trees as the bundle authors them for
// the storm (a trunk child whose mesh name ends in the variant, a foliage canopy), the camp trees
// with the same meshes, the particle shader, and climbs with players beside the trees.
using System.IO;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;

static class Lightning
{
    public static string Settings(string root) => Session.PluginFile(root, "MilaLioLightning", "MilaLioLightning.settings.json");
    public static Transform Biome;
    public static Transform Tree(int i) => Biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees/PF_TwistedFan_" + i.ToString("D3"));

    // Called by World.BuildIsland: each tree gets a trunk and a foliage canopy (a renderer with the
    // leaves, no mesh of its own), and each camp tree the same meshes.
    public static void Forest(Transform biome)
    {
        Biome = biome;
        foreach (Transform tree in biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees"))
        {
            World.Node("TwistedTrunk", tree).AddComponent<MeshFilter>().sharedMesh = World.Quad("TwistedTrunk_" + int.Parse(tree.name.Substring(14)) % 12);
            World.Node("FoliageCanopy", tree).AddComponent<MeshRenderer>().sharedMaterial = tree.GetComponent<MeshRenderer>().sharedMaterials[1];
        }
        foreach (Transform camp in biome.Find("CampfireRoot/PF_CampTrees")) World.Node("TwistedTrunk", camp).AddComponent<MeshFilter>();
    }

    // A climb with the given lightning settings (null: as shipped): solo, or an online room hosted
    // here once the shared world is committed, run until the lightning has polled for the forest. The
    // biome may be changed before the map is assembled.
    public static Game Climb(string settings, bool online = false, System.Action<Transform> biome = null)
    {
        Game game = Session.Start(root => { if (settings != null) File.WriteAllText(Settings(root), settings); });
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = !online;
        PhotonNetwork.CreateRoom(online ? "room" : "solo");
        game.Load("WilIsland", 1);
        Transform built = World.BuildIsland();
        World.Shader("FirstRidge/CampfireParticle", "_BaseColor");
        biome?.Invoke(built);
        Engine.Frames(20);
        for (int i = 0; i < 100 && !SharedWorld.Ready; i++) Engine.Frames(5);
        Electrical.Run(1.1f);
        return game;
    }

    // A player standing beside a tree, inside its transfer field.
    public static Character Player(string name, int tree, int owner = 0) => Body.Character(name, Tree(tree).position + new Vector3(2, .5f, 0), owner);
}
