// The game's part for the native props (001): the native prefabs the part copies (loaded assets,
// outside every scene) with the items their spawners make, the camp clearing as the biome bundle
// authors it (a campfire, the retained summit wall and its cap), and climbs with both.
using System;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

static class NativeProps
{
    public static Transform Frame => Lightning.Biome.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");
    public static Transform Camp => Lightning.Biome.Find("CampfireRoot");
    public static Material Stone(string name) => new Material(World.Shader("W/Peak_RockTop", "_TopColor")) { name = name };

    // A loaded asset: a prefab outside every scene.
    public static GameObject Asset(string name, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        SceneManager.RemoveRoot(go);
        go.sceneValue = default;
        return go;
    }
    static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
    static T Item<T>(string pool, string name) where T : Component
    {
        GameObject item = Asset(name, typeof(PhotonView), typeof(T));
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["0_Items/" + pool] = item;
        return item.GetComponent<T>();
    }

    // The native prefabs: the spore mushroom (its trigger spawns a spore cloud), the four luggage
    // sizes, the campfire with its visual parts, the camp food bush, the respawn chest with its
    // statue stone, the backpack spawner and the four amulet statues; and the items they spawn.
    public static void Assets()
    {
        GameObject mushroom = Asset("Jungle_SporeMushroom", typeof(TriggerEvent), typeof(SpawnGameObject));
        mushroom.GetComponent<SpawnGameObject>().objectToSpawn = Asset("SporeCloud");
        GameObject fire = Asset("Campfire", typeof(Campfire));
        Campfire c = fire.GetComponent<Campfire>();
        c.logRoot = Child(fire, "Logs", typeof(MeshRenderer)).transform;
        c.fireParticles = Child(fire, "Fire", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        c.smokeParticlesOff = Child(fire, "SmokeOff", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        c.smokeParticlesLit = Child(fire, "SmokeLit", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        c.enableWhenLit = Child(fire, "Lit");
        c.loop = fire.AddComponent<AudioSource>();
        c.burnsFor = 180;
        GameObject food = Asset("CampfireFoodSpawner", typeof(BerryBush));
        GameObject chest = Asset("RespawnChest", typeof(PhotonView));
        Child(chest, "Statue", typeof(RespawnChest), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = Stone("M_RockStatue");
        Child(chest, "Fake Ground Plane", typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = new Material(World.Shader("W/Ground")) { name = "M_Ground" };
        GameObject[] props = { mushroom, fire, food, chest, null, null, null, null };
        for (int i = 0; i < 4; i++)
        {
            GameObject luggage = props[4 + i] = Asset(NativePropsName(2 + i), typeof(PhotonView), typeof(Luggage));
            Luggage l = luggage.GetComponent<Luggage>();
            l.spawnPool = SpawnPool.LuggageItems;
            l.spawnSpots.Add(Child(luggage, "Spot").transform);
        }
        Asset("PropSpawner_Jungle", typeof(PropSpawner)).GetComponent<PropSpawner>().props = props;
        Asset("BackpackSpawner", typeof(SingleItemSpawner)).GetComponent<SingleItemSpawner>().prefab = Item<Item>("Backpack", "Backpack").gameObject;
        Item<Item>("Items", "Berry"); Item<Item>("Stove", "Skewer");
        GameObject[] statues = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            statues[i] = Asset("ScoutStatue_" + i);
            Child(statues[i], "Amulet", typeof(FakeItem)).GetComponent<FakeItem>().realItemPrefab = Item<AmuletBase>("Amulet" + i, "Amulet" + i).gameObject;
            statues[i].GetComponentInChildren<FakeItem>(true).realItemPrefab.GetComponent<AmuletBase>().amuletIndex = i;
        }
        Asset("ScoutStatueSpawner_Alpine", typeof(PropSpawner_AmuletStatues)).GetComponent<PropSpawner_AmuletStatues>().props = statues;
    }
    static string NativePropsName(int kind) => new[] { "", "", "LuggageSmall", "LuggageBig", "LuggageEpic", "LuggageAncient" }[kind];

    // The biome's camp clearing: the campfire as a child of CampfireRoot, and under the retained
    // summit the wall (a top-coloured rock) and its cap.
    public static void Clearing(Transform biome)
    {
        Transform camp = biome.Find("CampfireRoot");
        UnityEngine.Object.DestroyImmediate(camp.GetComponent<Campfire>());
        World.Node("Campfire", camp).AddComponent<Campfire>();
        Transform summit = camp.Find("RetainedHybridSummit");
        GameObject wall = World.Node("PF_RetainedSummitWall", summit);
        wall.AddComponent<MeshRenderer>().sharedMaterial = Stone("M_RockSummit");
        wall.AddComponent<BoxCollider>();
        World.Node("PF_Summit_WallTop_0", summit);
    }

    // A climb with the native prefabs loaded: solo, or an online room hosted here (the only player)
    // run until the shared world is committed. The island is built, with its clearing, before the map
    // is assembled; arrive runs between loading the island scene and building it, biome once built.
    public static Game Climb(bool online = false, Action arrive = null, Action<Transform> biome = null)
    {
        Game game = Session.Start();
        Assets();
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = !online;
        PhotonNetwork.CreateRoom(online ? "room" : "solo");
        game.Load("WilIsland", 1);
        arrive?.Invoke();
        Transform built = World.BuildIsland();
        Clearing(built);
        biome?.Invoke(built);
        Engine.Frames(30);
        for (int i = 0; i < 100 && !SharedWorld.Ready; i++) Engine.Frames(5);
        return game;
    }
}
