// The game's part for the items (003): the item database with the native items the part copies
// (loaded assets outside every scene, also in PUN's pool, with their loot weights), the lantern's
// cooking blast, the anti-gravity sphere, the item materials and the Napberry bush's stalk the part
// looks up by name; the HUD's inventory slot; and the part's items as the island spawns them.
using System.Linq;
using LannoBex;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

static class Items
{
    public const ushort Lantern = 14, Cookies = 12;
    public static Material Material(string name) => new Material(World.Shader("W/Peak_Item", "_BaseColor", "_VertexColorAmount", "_StatusGlow")) { name = name };

    static Item Native(ItemDatabase db, ushort id, string name, params string[] anchors)
    {
        GameObject go = NativeProps.Asset(name, typeof(PhotonView), typeof(BoxCollider), typeof(ItemCooking), typeof(LootData), typeof(Item));
        World.Node("Body", go.transform).AddComponent<MeshRenderer>().sharedMaterial = Material("M_" + name);
        foreach (string anchor in anchors) World.Node(anchor, go.transform);
        go.GetComponent<LootData>().weights[SpawnPool.Items] = 10;
        Item item = go.GetComponent<Item>();
        item.itemID = id; item.UIData.itemName = name;
        db.itemLookup[id] = item;
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["0_Items/" + name] = go;
        return item;
    }

    // Called by Session.Start: the assets the game loads at start.
    public static void Natives()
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
        GameObject blast = NativeProps.Asset("LanternExplosion");
        AOE aoe = World.Node("AOE", blast.transform).AddComponent<AOE>();
        aoe.range = 4; aoe.statusType = CharacterAfflictions.STATUSTYPE.Hot; aoe.statusAmount = .3f; aoe.addtlStatus = new[] { CharacterAfflictions.STATUSTYPE.Injury };
        lantern.GetComponent<ItemCooking>().explosionPrefab = blast;
        NativeProps.Asset("AntiSphere_Projectile", typeof(PhotonView), typeof(Peak.AntiSphere), typeof(Peak.GrowOverTime));
        Mesh stalk = new Mesh { name = "LineGen.002", vertices = new Vector3[400], subMeshCount = 2 };
        stalk.bounds = new Bounds(new Vector3(.09708458f, .2946489f, 3.449919f), Vector3.one);
        GameObject bush = NativeProps.Asset("NapberryBush", typeof(MeshFilter), typeof(MeshRenderer));
        bush.GetComponent<MeshFilter>().sharedMesh = stalk;
        bush.GetComponent<MeshRenderer>().sharedMaterials = new[] { Material("M_NapBerry 1"), Material("M_Rock_ice") };
    }

    // A climb, solo or in an online room hosted here, once the shared world is committed and the
    // island's item sites are spawned, with the local player (Electrical.Player, or Body.Character with
    // its afflictions when bodyparts are wanted); the layout may be changed first.
    public static Character Climb(bool online = false, System.Action<string> prepare = null, bool bodyparts = false)
    {
        Game game = Session.Start(prepare);
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = !online;
        PhotonNetwork.CreateRoom(online ? "room" : "solo");
        game.Load("WilIsland", 1);
        World.BuildIsland();
        for (int i = 0; i < 100 && !MilaLioSolo.SharedWorld.Ready; i++) Engine.Frames(5);
        Vector3 at = World.Origin + new Vector3(0, 3, 160);
        Character c = bodyparts ? Body.Character("Scout", at) : Electrical.Player("Scout", at);
        if (bodyparts) c.refs.afflictions = c.gameObject.AddComponent<CharacterAfflictions>();
        Electrical.Run(1.1f);
        return c;
    }

    public static Item Template(Kind kind) => ItemDatabase.Instance.itemLookup[ItemData.Id(kind)];
    // The part's items in the scene (spawned at the island's sites or by a test).
    public static Item[] Live(Kind kind) => Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(i => ItemData.IsCustom(i) && ItemData.KindOf(i) == kind).ToArray();
    public static Item Spawn(Kind kind, Vector3 position) => PhotonNetwork.InstantiateRoomObject(PrefabFactory.Prefix + kind, position, Quaternion.identity).GetComponent<Item>();

    // The HUD's inventory slot: the icon and the fuel bar with its fill.
    public static InventoryItemUI Slot()
    {
        GameObject hud = new GameObject("Slot", typeof(RectTransform));
        InventoryItemUI ui = hud.AddComponent<InventoryItemUI>();
        ui.icon = World.Node("Icon", hud.transform).AddComponent<RawImage>();
        ui.fuelBar = new GameObject("FuelBar", typeof(RectTransform));
        ui.fuelBar.transform.SetParent(hud.transform, false);
        ui.fuelBarFill = World.Node("Fill", ui.fuelBar.transform).AddComponent<Image>();
        return ui;
    }
}
