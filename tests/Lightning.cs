// The game's part for the lightning (014): the biome's twisted trees as the bundle authors them for
// the storm (a trunk child whose mesh name ends in the variant, a foliage canopy), the camp trees
// with the same hierarchy, the particle shader, and climbs with players rigged for the electrical
// status.
using System.IO;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;

static class Lightning
{
    public static string Settings(string root) => Path.Combine(root, "BepInEx", "plugins", "Mivanix", "MilaLioLightning", "MilaLioLightning.settings.json");
    public static Transform Biome;
    public static Transform Tree(int i) => Biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees/PF_TwistedFan_" + i.ToString("D3"));

    // Gives each tree of World.BuildIsland's biome a trunk and a canopy, and each camp tree the same
    // children, before the map is assembled.
    public static Transform Forest(Transform biome)
    {
        Material leaves = new Material(World.Shader("MilaLio/TwistedTreeLit", "_NoiseTex", "_DetailTex", "_BaseColor")) { name = "TwistedLeaves" };
        leaves.SetColor("_BaseColor", new Color(.2f, .5f, .2f, 1));
        foreach (Transform tree in biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees"))
        {
            World.Node("TwistedTrunk", tree).AddComponent<MeshFilter>().sharedMesh = World.Quad("TwistedTrunk_" + int.Parse(tree.name.Substring(14)) % 12);
            GameObject crown = World.Node("FoliageCanopy", tree, new Vector3(0, 9, 0));
            crown.AddComponent<MeshFilter>().sharedMesh = World.Quad("FoliageCanopy", 3);
            crown.AddComponent<MeshRenderer>().sharedMaterial = leaves;
        }
        foreach (Transform camp in biome.Find("CampfireRoot/PF_CampTrees"))
            foreach (string part in new[] { "TwistedTrunk", "FoliageCanopy" }) World.Node(part, camp).AddComponent<MeshFilter>();
        World.Shader("FirstRidge/CampfireParticle", "_BaseColor");
        return Biome = biome;
    }

    // A climb with the given lightning settings (null: as shipped): solo, or an online room hosted
    // here once the shared world is committed (part 001's native props reported by the host, as in
    // Electrical.Online), run until the lightning has polled for the forest. The biome may be changed
    // before the map is assembled.
    public static Game Climb(string settings, bool online = false, System.Action<Transform> biome = null)
    {
        Game game = Session.Start(root => { if (settings != null) File.WriteAllText(Settings(root), settings); });
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = !online;
        PhotonNetwork.CreateRoom(online ? "room" : "solo");
        game.Load("WilIsland", 1);
        Transform built = Forest(World.BuildIsland());
        biome?.Invoke(built);
        Engine.Frames(20);
        for (int i = 0; i < 100 && !SharedWorld.Ready; i++) { SharedWorld.ModuleReady("nativeprops", true); Engine.Frames(5); }
        Electrical.Run(1.1f);
        return game;
    }

    // A player standing beside a tree, inside its transfer field.
    public static Character Player(string name, int tree, int owner = 0) => Body.Character(name, Tree(tree).position + new Vector3(2, .5f, 0), owner);
}
