// Climbs for the lightning (014), with players beside the biome's twisted trees.
using System.IO;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;

static class Lightning
{
    public static string Settings(string root) => Session.PluginFile(root, "MilaLioLightning", "MilaLioLightning.settings.json");
    public static Transform Biome => MapHandler.Instance.segments[World.Segment].segmentParent.transform;
    public static Transform Tree(int i) => Biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees/PF_TwistedFan_" + i.ToString("D3"));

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
        biome?.Invoke(built);
        Engine.Frames(20);
        for (int i = 0; i < 100 && !SharedWorld.Ready; i++) Engine.Frames(5);
        Electrical.Run(1.1f);
        return game;
    }

    // A point beside a tree, inside its transfer field.
    public static Vector3 Beside(int tree) => Tree(tree).position + new Vector3(2, .5f, 0);
}
