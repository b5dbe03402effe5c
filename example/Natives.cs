// The game's part at start: the assets the game loads (prefabs outside every scene) that the parts
// copy. The native items (in the item database and PUN's pool, with their loot weights), the lantern's
// cooking blast, the anti-gravity sphere, the item materials and the Napberry bush's stalk the items
// look up by name; and the native props: the spore mushroom, the luggage, the campfire, the camp food
// bush, the respawn chest, the backpack spawner and the amulet statues, with the items they spawn.
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Natives
{
    public const ushort Lantern = 14, Cookies = 12;
    static Material Material(string name) => new Material(World.Shader("W/Peak_Item", "_BaseColor", "_VertexColorAmount", "_StatusGlow")) { name = name };
    static Material Stone(string name) => new Material(World.Shader("W/Peak_RockTop", "_TopColor")) { name = name };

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
    static T Pooled<T>(string pool, string name) where T : Component
    {
        GameObject item = Asset(name, typeof(PhotonView), typeof(T));
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["0_Items/" + pool] = item;
        return item.GetComponent<T>();
    }

    // Called by Game.Start, once the chain loader has run.
    public static void Load()
    {
        Items();
        Props();
    }

    static Item Native(ItemDatabase db, ushort id, string name, params string[] anchors)
    {
        GameObject go = Asset(name, typeof(PhotonView), typeof(BoxCollider), typeof(ItemCooking), typeof(LootData), typeof(Item));
        World.Node("Body", go.transform).AddComponent<MeshRenderer>().sharedMaterial = Material("M_" + name);
        foreach (string anchor in anchors) World.Node(anchor, go.transform);
        go.GetComponent<LootData>().weights[SpawnPool.Items] = 10;
        Item item = go.GetComponent<Item>();
        item.itemID = id; item.UIData.itemName = name;
        db.itemLookup[id] = item;
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["0_Items/" + name] = go;
        return item;
    }

    static void Items()
    {
        ItemDatabase db = new ItemDatabase();
        foreach (string name in new[] { "Jug Glass", "LanternGlass", "M_Scout_Star_Antizooka", "M_Apple" }) Material(name);
        Native(db, 11, "Sports Drink");
        Native(db, Cookies, "ScoutCookies", "Hand_L", "Hand_R");
        Native(db, 13, "Snowball");
        Native(db, 15, "Napberry", "Hand_L", "Hand_R");
        Item lantern = Native(db, Lantern, "Lantern");
        lantern.GetComponent<LootData>().weights[SpawnPool.LuggageItems] = 5;
        global::Lantern l = lantern.gameObject.AddComponent<global::Lantern>();
        l.lanternLight = World.Node("Light", lantern.transform).AddComponent<Light>();
        l.lightIntensity = 2f;
        l.fireParticle = World.Node("Fire", lantern.transform).AddComponent<ParticleSystem>();
        lantern.GetComponentInChildren<MeshRenderer>().sharedMaterials = new[] { Material("LanternGlass"), Material("M_GasLantern") };
        GameObject blast = Asset("LanternExplosion");
        AOE aoe = World.Node("AOE", blast.transform).AddComponent<AOE>();
        aoe.range = 4; aoe.statusType = CharacterAfflictions.STATUSTYPE.Hot; aoe.statusAmount = .3f; aoe.addtlStatus = new[] { CharacterAfflictions.STATUSTYPE.Injury };
        lantern.GetComponent<ItemCooking>().explosionPrefab = blast;
        Asset("AntiSphere_Projectile", typeof(PhotonView), typeof(Peak.AntiSphere), typeof(Peak.GrowOverTime));
        Mesh stalk = new Mesh { name = "LineGen.002", vertices = new Vector3[400], subMeshCount = 2 };
        stalk.bounds = new Bounds(new Vector3(.09708458f, .2946489f, 3.449919f), Vector3.one);
        GameObject bush = Asset("NapberryBush", typeof(MeshFilter), typeof(MeshRenderer));
        bush.GetComponent<MeshFilter>().sharedMesh = stalk;
        bush.GetComponent<MeshRenderer>().sharedMaterials = new[] { Material("M_NapBerry 1"), Material("M_Rock_ice") };
    }

    static void Props()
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
        string[] luggage = { "LuggageSmall", "LuggageBig", "LuggageEpic", "LuggageAncient" };
        for (int i = 0; i < 4; i++)
        {
            Luggage l = (props[4 + i] = Asset(luggage[i], typeof(PhotonView), typeof(Luggage))).GetComponent<Luggage>();
            l.spawnPool = SpawnPool.LuggageItems;
            l.spawnSpots.Add(Child(l.gameObject, "Spot").transform);
        }
        Asset("PropSpawner_Jungle", typeof(PropSpawner)).GetComponent<PropSpawner>().props = props;
        Asset("BackpackSpawner", typeof(SingleItemSpawner)).GetComponent<SingleItemSpawner>().prefab = Pooled<Item>("Backpack", "Backpack").gameObject;
        Pooled<Item>("Items", "Berry"); Pooled<Item>("Stove", "Skewer");
        GameObject[] statues = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            statues[i] = Asset("ScoutStatue_" + i);
            Child(statues[i], "Amulet", typeof(FakeItem)).GetComponent<FakeItem>().realItemPrefab = Pooled<AmuletBase>("Amulet" + i, "Amulet" + i).gameObject;
            statues[i].GetComponentInChildren<FakeItem>(true).realItemPrefab.GetComponent<AmuletBase>().amuletIndex = i;
        }
        Asset("ScoutStatueSpawner_Alpine", typeof(PropSpawner_AmuletStatues)).GetComponent<PropSpawner_AmuletStatues>().props = statues;
    }
}
