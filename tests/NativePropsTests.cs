using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MilaLio;
using MilaLioNativeProps;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

// The native props (001) as the chain loader starts them, on climbs with the game's native prefabs.
public class NativePropsTests
{
    static PropCatalog Catalog => PropCatalog.Read(Session.Data("native-props.bin"));
    static Transform Frame => NativeProps.Frame;
    static Transform Grass => Frame.Find("PF_GeneratedNativeProps");
    static ElectricalModel Model => ElectricalTrial.Instance.Model;
    static GameObject Make(string id) => PhotonNetwork.InstantiateRoomObject(id, Vector3.zero, Quaternion.identity);
    static bool Shown(string ribbon) => Grass.Cast<Transform>().Any(t => t.name == ribbon && t.gameObject.activeSelf);

    [Fact]
    public void NetworkPrefabsAreMadeAndRemovedByTheirFactoriesAndEarlyCampSitesWaitForTheMap()
    {
        GameObject early = null;
        Game game = NativeProps.Climb(arrive: () => early = PhotonNetwork.InstantiateRoomObject("PFNativeProps/Camp/10/2/LuggageBig", new Vector3(1, 2, 3), Quaternion.identity));
        Assert.Contains("Mivanix camp site 10 (LuggageBig) arrived before the map was ready", game.Log);
        Assert.Contains("Set up 1 camp sites that arrived before the map was ready.", game.Log);
        Assert.True(early.activeInHierarchy && early.transform.parent == NativeProps.Camp && early.name == "PF_Camp_3_10");
        Assert.Equal(new Vector3(1, 2, 3), early.transform.position);
        int creates = PrefabDispatch.Creates, deletes = PrefabDispatch.Deletes;

        GameObject chest = PhotonNetwork.InstantiateRoomObject("PFNativeProps/World/7/LuggageEpic", Frame.TransformPoint(Vector3.one), Quaternion.identity);
        Assert.True(chest.activeInHierarchy && chest.GetComponent<PhotonView>().ViewID > 0 && chest.transform.parent == Frame);
        Assert.Equal(("world:7", ""), (chest.GetComponent<OwnedNativeProp>().site, chest.GetComponent<OwnedNativeProp>().epoch));
        Assert.Equal("Unknown native prop alias", Assert.Throws<Exception>(() => Make("PFNativeProps/World/7/Campfire")).Message);
        Assert.Equal("Invalid camp site identity", Assert.Throws<Exception>(() => Make("PFNativeProps/Camp/10/LuggageBig")).Message);

        Assert.Throws<ArgumentException>(() => PrefabDispatch.RegisterExtension("0_Items/Rope", null));
        GameObject backpack = Make("0_Items/Backpack");
        Assert.True(backpack.activeSelf && !backpack.GetComponent<RoutedNativeItem>() && !backpack.GetComponent<OwnedNativeProp>());
        PhotonNetwork.Destroy(chest);
        PhotonNetwork.Destroy(backpack);
        Engine.Frames(1);
        Assert.False(chest || backpack);
        Assert.Equal((creates + 1, deletes + 1), (PrefabDispatch.Creates, PrefabDispatch.Deletes));
    }

    [Fact]
    public void ChargedGrassStrikesAPlayerInReachWithItsDoseAndARibbon()
    {
        NativeProps.Climb();
        Assert.Equal(37, Grass.Cast<Transform>().Count(t => t.name.StartsWith("PF_ChargedGrass_")));
        Transform plant = Grass.GetChild(0);
        Assert.Equal(Frame.TransformPoint(new Vector3(Catalog.sites[0].x, Catalog.sites[0].y, Catalog.sites[0].z)), plant.position);
        Assert.Equal("PF_ArcSedge_" + (Catalog.sites[0].zone == 2 ? "Cave" : "Outdoor"), plant.GetComponent<MeshRenderer>().sharedMaterial.name);
        Character me = Body.Player(plant.position + new Vector3(1.5f, 0, 0));
        for (float end = Time.time + 6; !Shown("PF_GrassPlayerStrike") && Time.time < end;) Engine.Frame(.05f);
        Assert.True(Shown("PF_GrassPlayerStrike") && Shown("PF_GrassCore"));
        float before = Model.Charge;
        Electrical.Run(.25f);
        Assert.Equal(before + .02f, Model.Charge, 3);

        // Out of reach nothing strikes and the arcs go quiet.
        me.transform.position += new Vector3(25, 0, 0);
        Electrical.Run(.3f);
        before = Model.Charge;
        Electrical.Run(6);
        Assert.False(Shown("PF_GrassPlayerStrike") || Shown("PF_GrassCore"));
        Assert.InRange(Model.Charge, before - .013f, before);
    }

    [Fact]
    public void OnlineTheAuthoritySendsGrassDosesAndEveryPeerReplaysTheMastersStrikes()
    {
        Game game = Session.Start();
        Photon.Realtime.Player peer = Rooms.Chosen(game);
        Engine.Frames(10, .1f);
        object[] own = PhotonNetwork.LocalPlayer.CustomProperties["TF_Peer1"] as object[];
        peer.SetCustomProperties(new Hashtable { ["TF_Peer1"] = new object[] { own[0], own[1], true, own[3] } });
        Engine.Frames(15, .1f);
        Assert.True(SharedWorld.Ready);
        Transform plant = Grass.GetChild(0);
        Character me = Body.Player(plant.position + new Vector3(1.5f, 0, 0));
        peer.SetCustomProperties(new Hashtable { ["PF_ETrial"] = PhotonNetwork.LocalPlayer.CustomProperties["PF_ETrial"] });
        PhotonHost.Sent.Clear();
        Func<object[]> dose = () => PhotonHost.Sent.Select(e => (object[])e.Content).FirstOrDefault(e => e[2] as string == "charge");
        for (float end = Time.time + 6; dose() == null && Time.time < end;) Engine.Frame(.05f);
        object[] charge = (object[])dose()[4];
        Assert.Equal(new object[] { me.photonView.ViewID, .02f }, charge.Skip(1).Take(2));
        Assert.Equal(PhotonNetwork.Time + .18, (double)charge[3], 1);
        Assert.True(Shown("PF_GrassPlayerStrike"));
        Electrical.Run(.25f);
        Assert.Equal(.02f, Model.Charge, 3);

        PhotonHost.SetMaster(peer);
        Electrical.Run(1);
        PhotonHost.Sent.Clear();
        int index = int.Parse(((string)charge[0]).Substring(6)) == 0 ? 1 : 0;
        PhotonHost.Deliver(2, 180, new object[] { "MivanixMP1", SharedWorld.Epoch, "charge", "2:1", new object[] { "grass:" + index, me.photonView.ViewID, .02f, PhotonNetwork.Time, 1L } });
        Electrical.Run(.1f);
        Assert.True(Shown("PF_GrassPlayerStrike"));
        Electrical.Run(8);
        Assert.DoesNotContain(PhotonHost.Sent, e => ((object[])e.Content)[2] as string == "charge");
    }

    static Transform[] Named(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(t => t.name == name).ToArray();
    static void Trigger(GameObject relay, int index) => PhotonHost.SendRpc(relay.GetComponent<PhotonView>(), "RPCA_Trigger", RpcTarget.All, new object[] { index }, PhotonNetwork.LocalPlayer);

    [Fact]
    public void TheMasterSpawnsLuggageAndMushroomGroupsOncePerRunAndTriggersWaitForTheGroupsHazards()
    {
        NativeProps.Climb(online: true);
        PropSite[] sites = Catalog.sites;
        OwnedNativeProp[] luggage = OwnedNativeProp.All.Where(o => o.site.StartsWith("world:")).OrderBy(o => int.Parse(o.site.Substring(6))).ToArray();
        Assert.Equal(Enumerable.Range(0, sites.Length).Where(i => sites[i].kind >= 2).Select(i => "world:" + i), luggage.Select(o => o.site));
        Assert.All(luggage, o => Assert.True(o.epoch == SharedWorld.Epoch && o.transform.parent == Frame && o.name == NativePropsTrial.PrefabName(sites[int.Parse(o.site.Substring(6))].kind) + "(Clone)"));
        PropSite first = sites[int.Parse(luggage[0].site.Substring(6))];
        Assert.Equal(Frame.TransformPoint(new Vector3(first.x, first.y, first.z)), luggage[0].transform.position);
        GameObject relay = Frame.Find("PF_NativeBombRelay").gameObject;
        Assert.Equal(sites.Count(s => s.kind == 1), relay.transform.childCount);
        Assert.Contains("bombs", (string[])((object[])PhotonNetwork.CurrentRoom.CustomProperties["TF_Sites"])[1]);
        Engine.Frames(30);
        Assert.Equal(luggage.Length + 1, OwnedNativeProp.All.Count(o => o.site.StartsWith("world:") || o.site == "bombs"));

        Trigger(relay, 2);
        Trigger(relay, 6);
        Assert.Equal(relay.transform.GetChild(2).position, Named("SporeCloud(Clone)").Single().position);
        GameObject late = Make("PFNativeProps/Bombs/" + SharedWorld.Epoch), foreign = Make("PFNativeProps/Bombs/N:" + Guid.NewGuid().ToString("N"));
        Trigger(late, 1);
        Assert.Single(Named("SporeCloud(Clone)"));
        Engine.Frames(2);
        Assert.False(foreign);
        Assert.Equal(late.transform.GetChild(1).position, Named("SporeCloud(Clone)").Last().position);
        Assert.Throws<InvalidDataException>(() => Make("PFNativeProps/Bombs"));
        Assert.Throws<InvalidDataException>(() => Make("PFNativeProps/Bombs/X:" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public void TheCampClearingGetsTheNativeFireFoodBackpackChestAndStatueAndKeepsItsSummitWall()
    {
        Game game = NativeProps.Climb();
        Transform camp = NativeProps.Camp;
        Assert.Contains("Mivanix native camp progress: 9 sites; complete", game.Log);
        Assert.Equal(new[] { "PF_Camp_1_5", "PF_Camp_2_9", "PF_Camp_3_10", "PF_Camp_4_11" }, camp.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("PF_Camp_")).OrderBy(n => n));
        CampSite site = Catalog.camp[9];
        Transform statue = camp.Find("PF_Camp_2_9");
        Assert.Equal(Frame.TransformPoint(new Vector3(site.x, site.y, site.z)), statue.position);
        Assert.Equal((Segment)World.Segment, statue.GetComponentInChildren<RespawnChest>().SegmentNumber);
        Assert.All(statue.GetComponentsInChildren<MeshRenderer>(), r => Assert.Equal(("Mivanix camp stone (owned)", new Color(.62f, .40f, .76f, 1)), (r.sharedMaterial.name, r.sharedMaterial.GetColor("_TopColor"))));
        Assert.Equal("Backpack", camp.Find("PF_Camp_4_11").GetComponent<SingleItemSpawner>().prefab.name);
        Assert.Equal(camp.Find("PF_Camp_1_5/NativeFoodAnchor").position, Named("Berry(Clone)").Single().position);
        Assert.Equal(new[] { 1, 1 }, new[] { "Backpack(Clone)", "Skewer(Clone)" }.Select(n => Named(n).Length));

        Campfire fire = camp.Find("Campfire").GetComponent<Campfire>();
        Transform visuals = fire.transform.Find("PF_NativeCampfireVisuals");
        Assert.True(visuals.gameObject.activeSelf && fire.fireParticles.transform.parent == visuals && !fire.enableWhenLit.activeSelf);
        Assert.Equal((visuals.Find("Logs"), visuals.Find("Logs").GetComponent<MeshRenderer>(), 180f, 10f), (fire.logRoot, fire.mainRenderer, fire.burnsFor, fire.startRot));

        Transform wall = camp.Find("RetainedHybridSummit/PF_RetainedSummitWall"), cap = camp.Find("RetainedHybridSummit/PF_Summit_WallTop_0");
        Assert.True(!wall.gameObject.activeSelf && cap.gameObject.activeSelf);
        Frame.parent.parent.gameObject.SetActive(false);
        Engine.Frames(2);
        Assert.True(wall.gameObject.activeSelf && !cap.gameObject.activeSelf && wall.GetComponent<Collider>().enabled);
        Assert.Contains("Mivanix retained summit wall revealed after floor unload", game.Log);
    }

    [Fact]
    public void CampFoodAndBackpackSpawnOnceAndChestsTakeTheStoveLoot()
    {
        NativeProps.Climb();
        Transform camp = NativeProps.Camp;
        BerryBush food = camp.Find("PF_Camp_1_5").GetComponent<BerryBush>();
        SingleItemSpawner pack = camp.Find("PF_Camp_4_11").GetComponent<SingleItemSpawner>();
        PhotonView berry = food.TrySpawnItems().Single(), backpack = pack.TrySpawnItems().Single();
        Assert.Equal(("Berry(Clone)", "Backpack(Clone)"), (berry.name, backpack.name));
        Assert.Same(berry, food.TrySpawnItems().Single());
        Assert.Same(backpack, pack.TrySpawnItems().Single());
        PhotonNetwork.Destroy(berry.gameObject);
        Engine.Frames(1);
        Assert.Empty(food.TrySpawnItems());
        Assert.Empty(Named("Berry(Clone)"));

        Assert.Equal(new[] { "PF_Camp_3_10:Stove:Campfire:1" }, camp.GetComponent<CampfireSiteRuntime>().LootConfiguration);
        Luggage[] world = OwnedNativeProp.All.Where(o => o.site.StartsWith("world:")).Select(o => o.GetComponent<Luggage>()).ToArray();
        Assert.All(world, l => Assert.Equal((l.name == "LuggageAncient(Clone)" ? SpawnPool.StoveAncient : SpawnPool.Stove, Spawner.SpawnMode.Campfire), (l.spawnPool, l.spawnMode)));
        Assert.Contains(world, l => l.spawnPool == SpawnPool.StoveAncient);
        Assert.False(ChestLootPolicy.Configure(world[0], "LuggageAncient"));
        world[0].spawnPointMode = Spawner.SpawnPointMode.Weighted;
        world[0].weightedSpawnSpots = new List<Spawner.WeightedSpawnPointEntry> { new Spawner.WeightedSpawnPointEntry { spawnSpots = { null, null, null } }, new Spawner.WeightedSpawnPointEntry { spawnSpots = { null, null }, weight = 1 } };
        Assert.Equal(2, ChestLootPolicy.SpotCount(world[0]));
    }

    [Fact]
    public void TheAmuletStatueIsANativeCollectibleThatStaysPickedUp()
    {
        FakeItemManager manager = null;
        NativeProps.Climb(arrive: () =>
        {
            manager = new GameObject("FakeItemManager").AddComponent<FakeItemManager>();
            manager.RefreshList();
            Assert.Equal("waiting for selected Mivanix map", AmuletStatue.Status);
        });
        manager.RefreshList();
        Transform statue = Lightning.Biome.Find("FloorRoot/TF_NativeAmuletStatue");
        AmuletStatueSite site = AmuletStatueSite.Read(Session.Data("scout-statue.bin"));
        Assert.Equal(Frame.TransformPoint(site.position), statue.position);
        MivanixAmuletStatue marker = statue.GetComponent<MivanixAmuletStatue>();
        Assert.Equal((20261214, 2, 2), (marker.seed, marker.routeIndex, marker.amuletType));
        Assert.True(manager.TryGetFakeItem(AmuletStatue.StableIndex, out FakeItem item) && item == marker.item && item.index == 62100);
        Assert.Equal("registered native collectible 62100", AmuletStatue.Status);
        manager.fakeItemData.hiddenItems.Add(62100);
        manager.RefreshList();
        Assert.True(item.pickedUp && !item.gameObject.activeInHierarchy);
        World.Node("Stray", statue.parent).AddComponent<FakeItem>().index = 62100;
        Assert.Equal("Mivanix statue collectible ID collision", Assert.Throws<InvalidOperationException>(() => manager.RefreshList()).Message);
    }

    [Fact]
    public void DisabledPropsLeaveTheRoomAndTheStateIsWrittenForDiagnosis()
    {
        Session.Diagnosed(() =>
        {
            NativeProps.Climb();
            Engine.Frames(1, 2f);
            string folder = Path.Combine(Session.Root, "AppData", "MivanixProps"), state = File.ReadAllText(Path.Combine(folder, "native-props-state.json"));
            foreach (string line in new[] { "\"plants\": 37", "\"bombs\": 6", "\"chests\": 8", "\"campBuiltSites\": 9", "\"campReady\": true", "\"routingReady\": true", "\"message\": \"Generated props active\"", "PF_Camp_3_10:Stove:Campfire:1" })
                Assert.Contains(line, state);
            Assert.Equal(state, File.ReadAllText(Path.Combine(folder, "native-props-last-active.json")));
        });
        GameObject chest = OwnedNativeProp.All.First(o => o.site.StartsWith("world:")).gameObject;
        int deletes = PrefabDispatch.Deletes;
        chest.SetActive(false);
        Engine.Frames(1);
        Assert.False(chest);
        Assert.Equal(deletes + 1, PrefabDispatch.Deletes);
    }

    [Fact]
    public void AStartupFailureIsReportedAndTheSharedWorldWaitsForTheProps()
    {
        Session.Diagnosed(() =>
        {
            Game game = Session.Start(root => File.Delete(Session.PluginFile(root, "MilaLioNativeProps", "pf-chargedgrass")));
            Assert.Contains("Mivanix native props failed: System.Exception: Charged-grass model bundle missing", game.Log);
            Assert.Contains("\"message\": \"Native props stopped; see diagnostic log\"", File.ReadAllText(Path.Combine(game.Root, "AppData", "MivanixProps", "native-props-state.json")));
            game.Load("Title", 2);
            game.Load("Airport", 2);
            Assert.Equal("Mivanix native props could not start. See BepInEx/LogOutput.log.", Rooms.Notice);
            PhotonNetwork.CreateRoom("room");
            game.Load("WilIsland", 1);
            World.BuildIsland();
            Engine.Frames(20, .1f);
            Assert.Equal("Waiting for Mivanix native props", SharedWorld.Status);
            Assert.Null(PrefabDispatch.Handler);
        });
    }

    [Fact]
    public void ARuntimeFailureStopsThePropsUntilTheTitleLoads()
    {
        Material bare = new Material(World.Shader("W/Peak_Moss")) { name = "M_Moss" };
        Game game = NativeProps.Climb(biome: b => { foreach (MeshRenderer r in b.Find("CampfireRoot/RetainedHybridSummit").GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = bare; });
        Assert.Contains("Mivanix native props failed: System.Exception: Native summit rock material unavailable", game.Log);
        Assert.False(Grass);
        Assert.Equal("Mivanix Hazards and Luggage", SharedWorld.UnhealthyModule());
        game.Load("Title", 2);
        Assert.Contains("Native props recovered after a runtime failure, on loading Title.", game.Log);
        Assert.Null(SharedWorld.UnhealthyModule());
    }

    [Fact]
    public void PropCatalogsThatDoNotHoldTogetherAreRefused()
    {
        byte[] good = Session.Data("native-props.bin");
        int camp = good.Length - 8 - 12 * 44;
        void Refused(string message, int at, int value)
        {
            byte[] b = (byte[])good.Clone();
            BitConverter.GetBytes(value).CopyTo(b, at);
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => PropCatalog.Read(b)).Message);
        }
        Refused("Native prop catalog version", 4, 6);
        Refused("Grass interval range", 28, BitConverter.SingleToInt32Bits(1f));
        Refused("Invalid native prop site 0", 44, -1);
        Refused("Invalid surface normal 0", 72, BitConverter.SingleToInt32Bits(.5f));
        Refused("Camp site count", camp + 4, 11);
        Refused("Duplicate food slot", camp + 8 + 6 * 44 + 8, 1);
        Assert.Equal("Trailing native prop data", Assert.Throws<InvalidDataException>(() => PropCatalog.Read(good.Concat(new byte[1]).ToArray())).Message);
    }
}
