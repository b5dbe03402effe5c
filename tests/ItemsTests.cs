using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using LannoBex;
using MilaLio;
using MilaLioLightning;
using MilaLioNativeProps;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The items (003) as the chain loader starts it, with the game's native items and the island's item
// sites (Items.cs).
public class ItemsTests
{
    public ItemsTests() => Session.Start();

    static int Count(string text) => Regex.Matches(Electrical.Log, Regex.Escape(text)).Count;
    static float Glow(Item item, string part) { MaterialPropertyBlock b = new MaterialPropertyBlock(); item.transform.Find("MivanixItemModel/" + part).GetComponent<Renderer>().GetPropertyBlock(b); return b.GetFloat("_StatusGlow"); }
    static GameObject Beams(Character c) => Resources.FindObjectsOfTypeAll<GameObject>().SingleOrDefault(g => g.name == "TF_Owlberry_EyeBeams_" + c.photonView.ViewID);
    static int Sends(Item item) => PhotonHost.Rpcs.Count(r => r.View == item.photonView && r.Method == "SetItemInstanceDataRPC" && r.Target == RpcTarget.Others);

    [Fact]
    public void StartLoadsSettingsModelsAndIconsRegistersThePrefabPrefixAndPatchesTheGame()
    {
        Game game = Session.Start();
        ItemsTrial items = ItemsTrial.Instance;
        Assert.Contains("startup: six items; native item data; Mivanix chest loot enabled=True", game.Log);
        Assert.Equal(new[] { "Shell", "CrystalCore", "LightningArcs", "ChargeLamp1", "ChargeLamp2", "ChargeLamp3", "ChargeLamp4" }, items.Factory.ModelParts(Kind.StormOrb).Select(p => p.name));
        Assert.Equal("TFItem_StormOrb_CrystalCore", items.Factory.ModelParts(Kind.StormOrb)[1].mesh.name);
        Texture2D icon = items.Icons.Get(Kind.Milk, true);
        Assert.Equal(("TFItem_charged-milk-charged-icon.png", 512, 512), (icon.name, icon.width, icon.height));
        Assert.Equal(17, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ItemsTrial.Id)));
        Assert.True(items.GetComponent<RoomDataSync>());
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        Engine.Frames(2);
        Item milk = Items.Spawn(Kind.Milk, Vector3.up);
        Assert.Equal((PrefabFactory.Prefix, ItemData.Id(Kind.Milk), Vector3.up, true), (milk.GetComponent<RoutedNativeItem>().prefix, milk.itemID, milk.transform.position, milk.gameObject.activeInHierarchy));
    }

    [Fact]
    public void TheSixTemplatesAreClonedFromTheNativeItemsWithTheirKindsWiringAndRegisteredAsIds62101To62106()
    {
        Game game = Session.Start();
        Engine.Frames(2);
        Assert.Contains("ready: registered IDs62101..62106", game.Log);
        Transform storage = Items.Template(Kind.Milk).transform.parent;
        Assert.True(storage.name == "Mivanix_ItemTemplates" && !storage.gameObject.activeSelf && storage.gameObject.scene.name == "DontDestroyOnLoad");
        foreach (Kind kind in Enum.GetValues<Kind>())
        {
            Item t = Items.Template(kind);
            Assert.Equal(("TFItems/" + kind, ItemData.Id(kind), storage, false), (t.name, t.itemID, t.transform.parent, t.gameObject.activeSelf));
            Assert.Equal(ItemsTrial.Instance.Factory.ModelParts(kind).Select(p => p.name), t.transform.Find("MivanixItemModel").Cast<Transform>().Select(c => c.name));
            Assert.True(t.GetComponent<ItemModelView>() && t.GetComponent<ItemStateBehaviour>() && t.rig && t.rig == t.GetComponent<Rigidbody>());
            Assert.Equal(kind != Kind.StormOrb && kind != Kind.ColdlightLantern, (bool)t.GetComponent<FoodAction>());
            Assert.Equal(kind == Kind.Owlberry, (bool)t.GetComponent<OwlberryPlant>());
            // The native look gives way to the model, except the lantern's body, tinted cold.
            Assert.Equal(kind == Kind.ColdlightLantern, t.transform.Find("Body").GetComponent<MeshRenderer>().enabled);
            Assert.Same(ItemsTrial.Instance.Icons.Get(kind, false), t.UIData.icon);
        }
        Assert.Equal(new[] { "TFItem_Coldlight_LanternGlass", "TFItem_Coldlight_M_GasLantern" }, Items.Template(Kind.ColdlightLantern).transform.Find("Body").GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
        Assert.Equal(new Color(.6f, .82f, 1f), Items.Template(Kind.ColdlightLantern).GetComponent<Lantern>().lanternLight.color);
        GameObject blast = Items.Template(Kind.StormOrb).GetComponent<ItemCooking>().explosionPrefab;
        AOE aoe = blast.GetComponentInChildren<AOE>(true);
        Assert.Equal(("TFItem_OrbCookExplosion", CharacterAfflictions.STATUSTYPE.Injury, .15f, 0, true, true), (blast.name, aoe.statusType, aoe.statusAmount, aoe.addtlStatus.Length, aoe.ignoreFactor, (bool)blast.GetComponent<ElectricalBlast>()));
        Item takoyaki = Items.Template(Kind.Takoyaki);
        Bounds tray = takoyaki.transform.Find("MivanixItemModel/Tray").GetComponent<MeshFilter>().sharedMesh.bounds;
        Assert.Equal(new Vector3(tray.max.x - .025f, tray.center.y - .07f, tray.center.z - .08f), takoyaki.transform.Find("Hand_R").localPosition);
        Assert.Equal(20f, Resources.FindObjectsOfTypeAll<Peak.GrowOverTime>().Single(g => g.name == "TFItem_AntiSphere_Private").endScale);
    }

    [Fact]
    public void TemplatesWaitForTheirNativeSourcesAndAForeignItemUnderTheirIdsStopsThePlugin()
    {
        ItemDatabase db = ItemDatabase.Instance;
        Item napberry = db.itemLookup[15];
        db.itemLookup.Remove(15);
        Electrical.Run(1.1f);
        Assert.False(ItemsTrial.Instance.Ready);
        Assert.False(db.itemLookup.ContainsKey(62101));
        db.itemLookup[15] = napberry;
        Electrical.Run(1.1f);
        Assert.True(ItemsTrial.Instance.Ready);

        Game game = Session.Start();
        ItemDatabase.Instance.itemLookup[62103] = ItemDatabase.Instance.itemLookup[13];
        Engine.Frames(2);
        Assert.Contains("System.InvalidOperationException: Mivanix item ID collision 62103", game.Log);
        Assert.Equal("LannoBex", SharedWorld.UnhealthyModule());
    }

    [Fact]
    public void TheAuthoritySpawnsEachSiteOnceWithItsDataAndOwnersSyncItToOthersAndNewcomers()
    {
        Items.Climb(online: true);
        ItemSite[] sites = ItemSites.Read(Session.Data("item-sites.bin")).sites;
        Item[] items = Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(ItemData.IsCustom).OrderBy(i => ItemData.Integer(i, ItemData.SiteKey)).ToArray();
        Assert.Equal(sites.Select(s => (s.id, s.kind, s.tree, NativeProps.Frame.TransformPoint(s.position))), items.Select(i => (ItemData.Integer(i, ItemData.SiteKey), ItemData.KindOf(i), ItemData.Integer(i, ItemData.TreeKey), i.transform.position)));
        Assert.All(items, i => Assert.Equal(ItemData.KindOf(i) == Kind.StormFruit || ItemData.KindOf(i) == Kind.Owlberry, i.rig.isKinematic));
        Assert.Equal(46, ((string[])((object[])PhotonNetwork.CurrentRoom.CustomProperties["TF_Sites"])[1]).Count(s => s.StartsWith("items:")));
        Assert.Contains("spawn: Owlberry site=32 position=" + items[32].transform.position, Electrical.Log);
        Assert.All(items, i => Assert.True(Sends(i) > 0));

        int passes = Count("owned=46");
        PhotonHost.AddRemotePlayer(2, "Peer");
        Electrical.Run(1.1f);
        Assert.Equal(passes + 1, Count("owned=46"));
        Electrical.Run(4f);
        Assert.Equal(passes + 2, Count("owned=46"));
        // Ownership moves only after the owner has pushed the item's data.
        int sent = Sends(items[16]);
        items[16].photonView.TransferOwnership(2);
        Assert.Equal(sent + 1, Sends(items[16]));

        // A site already claimed is not spawned again when the sites are read afresh; sites of another
        // seed wait for that seed's map, with one warning.
        RunData.Revision++;
        Electrical.Run(1.1f);
        Assert.Equal(46, Count("spawn: "));
        RunData.Seed++;
        RunData.Revision++;
        Electrical.Run(1.1f);
        Assert.Equal(1, Count("Item sites for seed 20261214 wait for the selected map, seed 20261215."));
    }

    [Fact]
    public void HeldMilkDrawsTheHoldersChargeUntilFullAndStormFruitChargesFromItsTreeAndItsStrikes()
    {
        Character me = Items.Climb(prepare: root =>
        {
            File.WriteAllText(Session.PluginFile(root, "MilaLioElectrical", "MilaLioElectrical.settings.json"), "{\"decayPerSecond\":0.05}");
            File.WriteAllText(Lightning.Settings(root), "{\"firstStrikeDelay\":1,\"minInterval\":3,\"maxInterval\":3,\"warningSeconds\":0.3}");
        });
        ElectricalTrial.AddCharge(me, .8f);
        Item milk = Items.Live(Kind.Milk)[0], other = Items.Live(Kind.Milk)[1];
        milk.SetState(ItemState.Held, me);
        Electrical.Run(.5f);
        Assert.InRange(ItemData.Charge(milk), .1f, .15f);
        Electrical.Run(1f);
        Assert.Equal((.3f, 0f), (ItemData.Charge(milk), ItemData.Charge(other)));
        Assert.InRange(ElectricalTrial.Instance.Model.Charge, .42f, .44f);
        Assert.Contains("fully-charged: Milk capacity=.30", Electrical.Log);
        Assert.Equal(.3f, ItemData.Charge(milk.data));

        Item[] fruit = Items.Live(Kind.StormFruit);
        Assert.All(fruit, f => Assert.Equal(ItemTreeAPI.Charge(ItemData.Integer(f, ItemData.TreeKey)) > 0 ? .3f : 0f, ItemData.Charge(f)));
        Item five = fruit.Single(f => ItemData.Integer(f, ItemData.TreeKey) == 5);
        Assert.Equal(0f, ItemData.Charge(five));
        me.transform.position = Lightning.Tree(5).position + new Vector3(2, .5f, 0);
        for (float end = Time.time + 8; !Electrical.Log.Contains("tree=5 actor=1") && Time.time < end;) Engine.Frame(.05f);
        Assert.Contains("tree-fruit-charged: tree=5 strike=5", Electrical.Log);
        Assert.Equal(.3f, ItemData.Charge(five));
    }

    [Fact]
    public void AThrownFullOrbOpensAFieldWhereItHitsAndItsCookingBlastDosesTheLocalPlayer()
    {
        Character me = Items.Climb(online: true);
        Item orb = Items.Live(Kind.StormOrb)[0], plain = Items.Live(Kind.StormOrb)[1];
        Collider ground = NativeProps.Frame.Find("PF_PoolRaisedGround").GetComponent<Collider>();
        orb.photonView.RPC("RPC_SetThrownData", RpcTarget.All, me.photonView.ViewID, .8f);
        Engine.Collide(orb.gameObject, new Collision(ground, orb.transform.position));
        Assert.True(orb);
        ItemData.SetCharge(orb, .3f);
        Engine.Collide(orb.gameObject, new Collision(me.GetComponentInChildren<Collider>(), orb.transform.position));
        Engine.Frame();
        Assert.True(orb);
        Vector3 point = orb.transform.position + Vector3.down;
        Engine.Collide(orb.gameObject, new Collision(ground, point));
        Engine.Collide(plain.gameObject, new Collision(ground, point));
        Engine.Frame();
        Assert.False(orb);
        Assert.True(plain);
        Assert.Contains("orb-armed: power=0.8 dataPending=False", Electrical.Log);
        Assert.Contains("orb-field: serial=1 position=" + point, Electrical.Log);
        Peak.AntiSphere field = Object.FindObjectsByType<Peak.AntiSphere>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single();
        Assert.True(field.GetComponent<NativeOrbField>() && field.GetComponent<PhotonView>().ViewID > 0 && field.GetComponent<Peak.GrowOverTime>().endScale == 20f);
        Assert.Equal(point, field.transform.position);
        int deletes = PrefabDispatch.Deletes;
        field.Delete();
        Assert.Equal(deletes + 1, PrefabDispatch.Deletes);

        float charge = ElectricalTrial.Instance.Model.Charge;
        Object.Instantiate(plain.GetComponent<ItemCooking>().explosionPrefab, me.Center + Vector3.right, Quaternion.identity);
        Engine.Frame();
        Assert.Contains("orb-cooked-dose: electrical=.35 radius=4", Electrical.Log);
        Assert.Equal(charge + .35f, ElectricalTrial.Instance.Model.Charge, 2);
        Assert.Equal((.15f, 0f), (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot)));
    }

    [Fact]
    public void FoodHasItsKindsEffectsAndOwlberryEyeBeamsShowToEveryPlayerWithShaftsForOthers()
    {
        Character me = Items.Climb(online: true);
        ElectricalTrial.AddCharge(me, .2f);
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, .5f);
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, .5f);
        Item milk = Items.Live(Kind.Milk)[0], owlberry = Items.Live(Kind.Owlberry)[0];
        ItemData.SetCharge(milk, .3f);
        milk.SetState(ItemState.Held, me);
        float charge = ElectricalTrial.Instance.Model.Charge;
        milk.GetComponent<FoodAction>().RunAction();
        milk.GetComponent<FoodAction>().RunAction();
        Assert.Equal((.85f, 0f), (me.data.extraStamina, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot)));
        Assert.Equal(charge + .05f, ElectricalTrial.Instance.Model.Charge, 3);
        Assert.Equal(1, Count("food: Milk cooked=0 full=True uses=1"));

        owlberry.SetState(ItemState.Held, me);
        owlberry.GetComponent<FoodAction>().RunAction();
        Assert.Equal((.4f, .1f), (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger), me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison)));
        Assert.Contains("eye-beams: duration=300", Electrical.Log);
        object[] mine = (object[])PhotonNetwork.LocalPlayer.CustomProperties["TF_ItemEyes1"];
        Assert.Equal(new object[] { me.photonView.ViewID, PhotonNetwork.Time + 300, SharedWorld.Epoch }, mine);

        Character peer = Body.Peer(me.transform.position + Vector3.forward * 5, 2), late = Body.Peer(me.transform.position + Vector3.back * 5, 3);
        PhotonHost.AddRemotePlayer(2, "Peer").SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["TF_ItemEyes1"] = new object[] { peer.photonView.ViewID, PhotonNetwork.Time + 60, SharedWorld.Epoch } });
        PhotonHost.AddRemotePlayer(3, "Late").SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["TF_ItemEyes1"] = new object[] { late.photonView.ViewID, PhotonNetwork.Time + 400, SharedWorld.Epoch } });
        Engine.Frame();
        bool[] Shafts(Character c) => Beams(c).GetComponentsInChildren<EyeBeamShaft>().Select(s => s.GetComponent<Renderer>().enabled).ToArray();
        Assert.Equal(new[] { false, false }, Shafts(me));
        Assert.Equal(new[] { true, true }, Shafts(peer));
        Assert.Null(Beams(late));
        Light eye = Beams(peer).transform.Find("LeftEye").GetComponent<Light>();
        Assert.Equal((LightType.Spot, 65f, 36f), (eye.type, eye.spotAngle, eye.range));
    }

    [Fact]
    public void NamesCookingModelsThePlantedOwlberryAndTheColdlightLanternFollowEachItemsState()
    {
        Character me = Items.Climb();
        Item milk = Items.Live(Kind.Milk)[0], orb = Items.Live(Kind.StormOrb)[0], lantern = Items.Live(Kind.ColdlightLantern)[0], owlberry = Items.Live(Kind.Owlberry)[0];
        Assert.Equal(("Uncharged Milk", "Uncharged Storm Orb", "Coldlight Lantern"), (milk.GetName(), orb.GetName(), lantern.GetName()));
        ItemData.SetCharge(milk, .3f);
        milk.GetData<IntItemData>(DataEntryKey.ItemCookedAmount).Value = 1;
        lantern.GetData<IntItemData>(DataEntryKey.ItemCookedAmount).Value = 1;
        Assert.Equal(("Electric Milk", "Cooked Electric Milk", false, true), (milk.GetName(), milk.GetItemName(null), milk.GetComponent<ItemCooking>().canBeCooked, lantern.GetComponent<ItemCooking>().canBeCooked));
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.SimplifiedChinese;
        try { Assert.Equal(("带电的羊奶", "烹饪的冷光灯"), (milk.GetName(), lantern.GetItemName(lantern.data))); }
        finally { LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English; }

        Assert.Equal((false, 0f), (orb.transform.Find("MivanixItemModel/LightningArcs").gameObject.activeSelf, Glow(orb, "ChargeLamp1")));
        ItemData.SetCharge(orb, .3f);
        Electrical.Run(.2f);
        Assert.Equal((true, 1f, 1f), (orb.transform.Find("MivanixItemModel/LightningArcs").gameObject.activeSelf, Glow(orb, "ChargeLamp4"), Glow(milk, "BoltPiece3")));

        Transform stalk = owlberry.transform.Find("TF_Owlberry_NativeNapberryStalk"), model = owlberry.transform.Find("MivanixItemModel");
        Light self = owlberry.transform.Find("Owlberry_SelfLight").GetComponent<Light>();
        Assert.Equal((true, .92f, true, "native Napberry stalk, fruit hanging"), (stalk.gameObject.activeSelf, model.localPosition.y, self.enabled, owlberry.GetComponent<OwlberryPlant>().Status));
        Assert.Equal(new[] { "TF_OwlberryPlant_M_NapBerry 1", "TF_OwlberryPlant_M_Rock_ice" }, stalk.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
        owlberry.SetState(ItemState.Held, me);
        Electrical.Run(.2f);
        owlberry.SetState(ItemState.Ground, null);
        owlberry.rig.isKinematic = true;
        Electrical.Run(.2f);
        Assert.Equal((false, 0f, false, -1), (stalk.gameObject.activeSelf, model.localPosition.y, self.enabled, ItemData.Integer(owlberry, ItemData.SiteKey)));

        Light light = lantern.GetComponent<Lantern>().lanternLight;
        Assert.Equal((3f, 15f, 1.5f, RenbeBex.ItemLampAPI.ColdColor), (lantern.GetComponent<Lantern>().lightIntensity, light.range, RenbeBex.ItemLampAPI.Multiplier(light), RenbeBex.ItemLampAPI.Tint(light)));
    }

    [Fact]
    public void SlotsShowTheIconAndChargeBarAndOwnedChestsDrawPrivateLootWithTakoyakiUprightAsTheChest()
    {
        // The native luggage as authored for camp loot: the small one draws ordinary items on seven
        // spots that lay items on their side.
        NativeProps.Climb(online: true, arrive: () =>
        {
            foreach (Luggage asset in Resources.FindObjectsOfTypeAll<Luggage>().Where(l => !l.gameObject.scene.IsValid()))
            {
                asset.spawnMode = Spawner.SpawnMode.Campfire;
                if (asset.name != "LuggageSmall") continue;
                asset.spawnPool = SpawnPool.Items;
                for (int i = 0; i < 6; i++) asset.spawnSpots.Add(World.Node("Spot", asset.transform).transform);
                asset.spawnSpots.ForEach(s => s.localRotation = Quaternion.Euler(0, 0, 90));
            }
        });
        InventoryItemUI ui = Items.Slot();
        ItemInstanceData data = new ItemInstanceData();
        ui.SetItem(new ItemSlot { prefab = Items.Template(Kind.Milk), data = data });
        data.data[ItemData.ChargeKey] = new FloatItemData { Value = .15f };
        Engine.Frame();
        UnityEngine.UI.Image fill = ui.transform.Find("Mivanix_ChargeBar/Charge").GetComponent<UnityEngine.UI.Image>();
        Assert.Equal((ItemsTrial.Instance.Icons.Get(Kind.Milk, false), .5f), (ui.icon.texture, fill.fillAmount));
        ((FloatItemData)data.data[ItemData.ChargeKey]).Value = .3f;
        Engine.Frame();
        Assert.Equal((ItemsTrial.Instance.Icons.Get(Kind.Milk, true), 1f), (ui.icon.texture, fill.fillAmount));
        ui.SetItem(new ItemSlot { prefab = Items.Template(Kind.Owlberry), data = data });
        Assert.Equal((ItemsTrial.Instance.Icons.Get(Kind.Owlberry, false), false), (ui.icon.texture, fill.transform.parent.gameObject.activeSelf));

        Luggage chest = OwnedNativeProp.All.Select(o => o.GetComponent<Luggage>()).First(l => l && l.name == "LuggageSmall(Clone)");
        Item[] drawn = chest.SpawnItems(chest.spawnSpots).Select(v => v.GetComponent<Item>()).ToArray();
        Assert.Equal(new ushort[] { 11, 13, 15, 62101, 62102, 62104, 62106 }, drawn.Select(i => i.itemID).OrderBy(i => i));
        Item takoyaki = drawn.Single(i => i.itemID == 62106), drink = drawn.Single(i => i.itemID == 11);
        // A transform keeps the rotation it is given normalized.
        Assert.Equal((chest.transform.rotation.normalized, chest.transform.rotation.normalized, chest.spawnSpots[0].rotation.normalized), (takoyaki.transform.rotation, takoyaki.rig.rotation, drink.transform.rotation));
        Assert.Contains("chest-loot: site=" + chest.GetComponent<OwnedNativeProp>().site + " epic=False count=7 ids=", Electrical.Log);
        Assert.Contains("chest-selection: chest=LuggageSmall(Clone) nativeRan=False owned=True mode=Campfire pool=Items selected=7", Electrical.Log);
        Assert.Equal(new[] { (11, 10), (13, 10), (15, 10), (62101, 15), (62102, 20), (62104, 20), (62106, 15) }, LootData.AllSpawnWeightData[ChestLoot.Ordinary].OrderBy(p => p.Key).Select(p => ((int)p.Key, p.Value)));
        Assert.Equal(new[] { (14, 5), (62102, 20) }, LootData.AllSpawnWeightData[ChestLoot.Epic].OrderBy(p => p.Key).Select(p => ((int)p.Key, p.Value)));
    }

    [Theory]
    [InlineData("{\"modelSha256\":\"00\",\"chestLootEnabled\":true}", "InvalidDataException: Item model/settings mismatch")]
    [InlineData(null, "FileNotFoundException")]
    public void AStartWithoutMatchingSettingsAndModelsStopsThePluginAndAMenuDoesNotRecoverIt(string settings, string error)
    {
        Game game = Session.Start(root =>
        {
            if (settings == null) File.Delete(Session.PluginFile(root, "MilaLioItems", "mivanix-item-models.bin"));
            else File.WriteAllText(Session.PluginFile(root, "MilaLioItems", "MilaLioItems.settings.json"), settings);
        });
        game.Load("Title", 2);
        Assert.Contains(error, game.Log);
        Assert.DoesNotContain("startup:", game.Log);
        Assert.DoesNotContain("recovered:", game.Log);
        Assert.False(ItemDatabase.Instance.itemLookup.ContainsKey(62101));
        Assert.Equal(0, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ItemsTrial.Id)));
        Assert.Equal("LannoBex", SharedWorld.UnhealthyModule());
    }

    [Fact]
    public void ARuntimeFailureIsReportedAndRecoveredOnTheTitleAndDiagnosticsDescribeTheItems()
    {
        string folder = Path.Combine(Session.Root, "AppData", "Mivanix", "Items");
        Session.Diagnosed(() =>
        {
            Game game = Session.Start();
            ItemCooking lantern = ItemDatabase.Instance.itemLookup[Natives.Lantern].GetComponent<ItemCooking>();
            GameObject blast = lantern.explosionPrefab;
            lantern.explosionPrefab = null;
            Engine.Frames(2);
            Assert.Contains("System.InvalidOperationException: Native Lantern cooking explosion missing", game.Log);
            Assert.Contains("\"failed\": true", File.ReadAllText(Path.Combine(folder, "items-state.json")));
            lantern.explosionPrefab = blast;
            game.Load("Title", 2);
            Assert.Contains("recovered: after a runtime failure, on loading Title", game.Log);
            game.Load("Airport", 2);
            PhotonNetwork.CreateRoom("room");
            game.Load("WilIsland", 1);
            World.BuildIsland();
            Electrical.Run(4.1f);
            string state = File.ReadAllText(Path.Combine(folder, "items-state.json"));
            foreach (string field in new[] { "\"ready\": true", "\"failed\": false", "\"version\": \"1.0.1\"", "\"seed\": 20261214", "\"sites\": 46", "\"spawned\": 46", "\"liveItems\": 46", "\"naturalOwlberrySites\": 8", "\"hangingOwlberries\": 8", "\"chestLootEnabled\": true" })
                Assert.Contains(field, state);
            Assert.Equal(state, File.ReadAllText(Path.Combine(folder, "items-last-active.json")));
            string events = File.ReadAllText(Path.Combine(folder, "events.tsv"));
            Assert.Contains("\trecovered\tafter a runtime failure, on loading Title\n", events);
            Assert.Matches("\tspawn\tOwlberry site=32 position=", events);
        });
    }
}
