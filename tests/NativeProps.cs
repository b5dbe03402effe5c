// Climbs for the native props (001), and where they stand: the biome's terrain frame and camp.
using System;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;

static class NativeProps
{
    public static Transform Frame => Lightning.Biome.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");
    public static Transform Camp => Lightning.Biome.Find("CampfireRoot");

    // A climb: solo, or an online room hosted here (the only player) run until the shared world is
    // committed. The island is built before the map is assembled; arrive runs between loading the
    // island scene and building it, biome once built.
    public static Game Climb(bool online = false, Action arrive = null, Action<Transform> biome = null)
    {
        Game game = Session.Start();
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = !online;
        PhotonNetwork.CreateRoom(online ? "room" : "solo");
        game.Load("WilIsland", 1);
        arrive?.Invoke();
        Transform built = World.BuildIsland();
        biome?.Invoke(built);
        Engine.Frames(30);
        for (int i = 0; i < 100 && !SharedWorld.Ready; i++) Engine.Frames(5);
        return game;
    }
}
