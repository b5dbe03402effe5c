// For the items (003): climbs with the island's item sites spawned, the HUD's inventory slot, and the
// part's items as the island spawns them.
using System.Linq;
using LannoBex;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

static class Items
{
    // A climb, solo or in an online room hosted here, once the shared world is committed and the
    // island's item sites are spawned, with the local player; the layout may be changed first.
    public static Character Climb(bool online = false, System.Action<string> prepare = null)
    {
        Game game = Session.Start(prepare);
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = !online;
        PhotonNetwork.CreateRoom(online ? "room" : "solo");
        game.Load("WilIsland", 1);
        World.BuildIsland();
        for (int i = 0; i < 100 && !MilaLioSolo.SharedWorld.Ready; i++) Engine.Frames(5);
        Character c = World.Spawn();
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
