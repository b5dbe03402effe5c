using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using MilaLioLightning;
using MilaLioSolo;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// The lightning (014) as the chain loader starts it, on the island's authored forest (Lightning.cs).
public class LightningTests
{
    // The part's types come from the plug-in the chain loader loads, so a game is started before a test names them.
    public LightningTests() => Session.Start();

    static string Catalog { get { using Stream s = typeof(StormTrial).Assembly.GetManifestResourceStream("MilaLioLightning.TreeCatalog.bin"); using MemoryStream m = new MemoryStream(); s.CopyTo(m); return StormTrial.Sha(m.ToArray()); } }
    static object Mine(string key) => PhotonNetwork.LocalPlayer.CustomProperties[key];
    static float[] Charges => Enumerable.Range(0, 76).Select(ItemTreeAPI.Charge).ToArray();
    static int Lit => Array.FindIndex(Charges, q => q > 0);
    // Runs frames until the log holds the text (within the limit in seconds).
    static void Until(string text, float limit = 5)
    {
        for (float end = Time.time + limit; !Electrical.Log.Contains(text) && Time.time < end;) Engine.Frame(.05f);
        Assert.Contains(text, Electrical.Log);
    }
    static int Rejections => Electrical.Log.Split("snapshot-rejected: Lightning protocol/catalog/epoch/owner mismatch").Length;
    static object[][] Offers => PhotonHost.Sent.Select(e => (object[])e.Content).Where(c => c[2] as string == "tree-discharge").Select(c => (object[])c[4]).ToArray();

    [Fact]
    public void StartLoadsTheSettingsAndTheTreeCatalogAndAdvertisesTheProtocolBuiltFromBoth()
    {
        Game game = Lightning.Climb(null);
        Assert.Contains("catalog-loaded: 76 source templates; 12 variants; binary=" + Catalog, game.Log);
        Assert.Contains("started: Independent lightning; first=12s intervals=25..45s; tree=0.5 cap=1 burst=0.1 every=8s radius=8; no rain dependency.", game.Log);
        string settings = StormTrial.Sha(Encoding.UTF8.GetBytes(JsonUtility.ToJson(new StormTrial.Settings())));
        Assert.Equal("0.3.3:" + settings[..12] + ":" + Catalog[..12], Mine("PF_LProtocol"));
    }

    [Theory]
    [InlineData("{\"maxInterval\":20}", "Invalid lightning settings.")]
    [InlineData(null, "FileNotFoundException")]
    public void SettingsOutOfTheirRangesOrMissingStopThePlugin(string settings, string error)
    {
        Game game = Session.Start(root => { if (settings == null) File.Delete(Lightning.Settings(root)); else File.WriteAllText(Lightning.Settings(root), settings); });
        Assert.Contains(error, game.Log);
        Assert.DoesNotContain("started: Independent lightning", game.Log);
        Assert.Equal("Mivanix Lightning", SharedWorld.UnhealthyModule());
    }

    [Fact]
    public void EveryActivePlayerMustAdvertiseTheProtocolAndTheMasterClearsTheStateOutsideARun()
    {
        Game game = Lightning.Climb(null, online: true);
        Room room = PhotonNetwork.CurrentRoom;
        string state = room.CustomProperties["PF_LState"] as string;
        Assert.StartsWith("PFL2:", state);
        Player peer = PhotonHost.AddRemotePlayer(2, "Peer");
        peer.SetCustomProperties(new Hashtable { { "PF_LProtocol", "0.3.3:000000000000:000000000000" } });
        Electrical.Run(2.5f);
        Assert.Equal(state, room.CustomProperties["PF_LState"]);
        PhotonHost.RemovePlayer(peer, inactive: true);
        Electrical.Run(2.5f);
        Assert.NotEqual(state, state = room.CustomProperties["PF_LState"] as string);
        Player other = PhotonHost.AddRemotePlayer(3, "Other");
        other.SetCustomProperties(new Hashtable { { "PF_LProtocol", Mine("PF_LProtocol") } });
        Electrical.Run(2.5f);
        Assert.NotEqual(state, room.CustomProperties["PF_LState"]);
        game.Load("Airport", 2);
        Assert.Null(room.CustomProperties["PF_LState"]);
    }

    [Fact]
    public void AuthoredForestIsFoundUnderTheBiomeAndATrunkOfAnotherVariantStopsThePlugin()
    {
        Game game = Lightning.Climb(null);
        Assert.Contains("trees-found: 76 stable authored trees; catalog=" + Catalog, game.Log);
        Assert.Null(SharedWorld.UnhealthyModule());
        game = Lightning.Climb(null, biome: b => Lightning.Tree(7).Find("TwistedTrunk").GetComponent<MeshFilter>().sharedMesh.name = "TwistedTrunk_8");
        Assert.Contains("Tree geometry/catalog mismatch.", game.Log);
        Assert.DoesNotContain("trees-found", game.Log);
        Assert.Equal("Mivanix Lightning", SharedWorld.UnhealthyModule());
    }

    [Fact]
    public void MasterSeedsChargesThenWarnsAndStrikesTheTreeNearestAPlayerStillOnTheBiome()
    {
        Lightning.Climb("{\"firstStrikeDelay\":1,\"minInterval\":3,\"maxInterval\":3,\"warningSeconds\":0.3}");
        float[] seeded = StormModel.InitialCharges(76, RunData.Seed, .1f, .5f);
        Assert.Equal(seeded, Charges);
        Assert.Equal(8, seeded.Count(q => q > 0));
        Assert.Equal(0f, seeded[5]);
        List<int> struck = new List<int>();
        Action<int> listen = struck.Add;
        ItemTreeAPI.Struck += listen;
        try
        {
            Character me = Body.Player(Lightning.Beside(5));
            Until("warning: actor=1 nearestTree=5 distance=");
            me.transform.position += Vector3.down * 300;
            Electrical.Run(1f);
            Assert.Empty(struck);
            me.transform.position += Vector3.up * 300;
            Until("strike: serial=1 tree=5 actor=1", 2);
            Assert.Equal(new[] { 5 }, struck);
            Assert.Equal(.5f, ItemTreeAPI.Charge(5));
            Transform bolt = Lightning.Biome.Find("PF_LightningStrike_1");
            Assert.Equal(new[] { "VioletBolt", "WhiteCore" }.Concat(Enumerable.Range(0, 7).Select(i => "Fork_" + i)).Concat(new[] { "CrownImpactLight", "ThunderAudio" }), bolt.Cast<Transform>().Select(t => t.name));
            Assert.Equal(1, bolt.Find("ThunderAudio").GetComponent<AudioSource>().oneShots);
            Assert.True(bolt.GetComponentsInChildren<ElectricRibbon>().All(r => r.positionCount > 1) && bolt.GetComponentInChildren<Light>().intensity > 1);
            Electrical.Run(3.5f);
            Assert.False(bolt);
        }
        finally { ItemTreeAPI.Struck -= listen; }
    }

    [Fact]
    public void ChargedTreeDischargesIntoElectricallyReadyPlayersInItsFieldOverTheSharedBus()
    {
        Lightning.Climb("{\"firstStrikeDelay\":300,\"transferInterval\":0.3}", online: true);
        int tree = Lit;
        Character me = Body.Player(Lightning.Beside(tree)), other = Body.Peer(Lightning.Beside(tree), 2);
        Player peer = PhotonHost.AddRemotePlayer(2, "Peer");
        peer.SetCustomProperties(new Hashtable { { "PF_LProtocol", Mine("PF_LProtocol") }, { "PF_ETrial", Mine("PF_ETrial") }, { "PF_EView", 0 } });
        Until("grant-acknowledged: epoch=" + SharedWorld.Epoch + " seq=1 actor=1 used=0.1000");
        Assert.Equal(new object[] { 1, tree, 1, me.photonView.ViewID, .1f }, Offers[0].Take(5));
        Assert.All(Offers, o => Assert.Equal(1, o[2]));
        Assert.InRange(MilaLio.ElectricalTrial.Instance.Model.Charge, .09f, .1f);
        Assert.True(Mine("PF_LAck") is object[] ack && ack[0] as string == SharedWorld.Epoch && ack[2] is float used && used == .1f);
        Assert.True(Lightning.Biome.Find("PF_TreeToPlayerZap_1"));

        me.transform.position += Vector3.down * 300;
        peer.SetCustomProperties(new Hashtable { { "PF_EView", other.photonView.ViewID } });
        Until("tree-discharge: seq=2 tree=" + tree + " actor=2", 1);
        object[] offer = Offers.Last();
        Assert.Equal(new object[] { 2, tree, 2, other.photonView.ViewID, .1f }, offer.Take(5));
        Until("offer-retry: epoch=" + SharedWorld.Epoch + " seq=2 actor=2", 2);
        peer.SetCustomProperties(new Hashtable { { "PF_LAck", new object[] { SharedWorld.Epoch, 2, .05f } } });
        Until("grant-acknowledged: epoch=" + SharedWorld.Epoch + " seq=2 actor=2 used=0.0500", 1);
    }

    [Fact]
    public void ClientAdoptsNewerSnapshotsFromTheRoomAndTheLightningMessageAndShowsTheirStrikes()
    {
        Lightning.Climb("{\"firstStrikeDelay\":300}");
        Player host = PhotonHost.AddRemotePlayer(2, "Host");
        host.SetCustomProperties(new Hashtable { { "PF_LProtocol", Mine("PF_LProtocol") } });
        PhotonHost.SetMaster(host);
        SharedState s = new SharedState { epoch = "host-run", protocol = Mine("PF_LProtocol") as string, catalog = Catalog, owner = 2, snapshotSerial = 1, snapshotAt = PhotonNetwork.Time, charges = new float[76], transferRemaining = Enumerable.Repeat(8f, 76).ToArray(), transferOccupied = new bool[76] };
        byte[] Encode(float charge) { s.charges[3] = charge; return LightningSnapshot.Encode(s, 76, 1, 8); }
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "PF_LState", LightningSnapshot.Room(Encode(.7f)) } });
        Electrical.Run(.1f);
        Assert.Equal(.7f, ItemTreeAPI.Charge(3));

        s.snapshotSerial = 2; s.serial = 1; s.lastTree = 3; s.lastActor = 2; s.lastStrikeAt = PhotonNetwork.Time;
        SharedWorld.Emit("lightning", new object[] { Encode(1f), s.snapshotAt });
        Electrical.Run(.05f);
        Assert.Equal(1f, ItemTreeAPI.Charge(3));
        Assert.True(Lightning.Biome.Find("PF_LightningStrike_1"));

        s.snapshotSerial = 1;
        SharedWorld.Emit("lightning", new object[] { Encode(.2f), s.snapshotAt });
        int rejected = Rejections;
        s.snapshotSerial = 3; s.catalog = "another catalog";
        SharedWorld.Emit("lightning", new object[] { Encode(.2f), s.snapshotAt });
        Electrical.Run(.1f);
        Assert.Equal(1f, ItemTreeAPI.Charge(3));
        Assert.Equal(rejected + 1, Rejections);
    }

    [Fact]
    public void ChargedTreesNearThePlayerArcSparkCrackleAndTintUntilTheirChargeIsGone()
    {
        Lightning.Climb("{\"firstStrikeDelay\":300,\"transferAmount\":1,\"transferInterval\":2}");
        int tree = Lit;
        Character me = Body.Player(Lightning.Beside(tree));
        // Every tree is in view: the main camera is off.
        Camera.main.enabled = false;
        Electrical.Run(1f);
        Transform fx = Lightning.Biome.Find("PF_ChargedTree_" + tree);
        ElectricRibbon[] arcs = fx.GetComponentsInChildren<ElectricRibbon>();
        Assert.Equal(Enumerable.Range(0, 10).Select(i => (i < 8 ? "BarkArc_" : "CrownArc_") + i), arcs.Select(a => a.name));
        Assert.True(arcs[0].enabled && arcs[1].enabled && arcs[8].enabled && arcs.All(a => a.positionCount == 11));
        Assert.True(fx.Find("CoronaSparks").GetComponent<ParticleSystem>().particleCount > 0 && fx.Find("TreeCrackleAudio").GetComponent<AudioSource>().oneShots > 0);
        Renderer foliage = Lightning.Tree(tree).Find("FoliageCanopy").GetComponent<Renderer>();
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foliage.GetPropertyBlock(block);
        Assert.True(block.GetColor("_BaseColor") == Color.Lerp(foliage.sharedMaterial.GetColor("_BaseColor"), new Color(.4f, .32f, .62f, 1), .85f));
        for (int i = 0; i < 76; i++)
            Assert.Equal(ItemTreeAPI.Charge(i) > 0 && (Lightning.Tree(i).position - me.Center).magnitude < 60, (bool)Lightning.Biome.Find("PF_ChargedTree_" + i));
        Assert.Equal(new[] { .5f, 0f, 0f }, new[] { ItemTreeAPI.Charge(tree), ItemTreeAPI.Charge(-1), ItemTreeAPI.Charge(76) });

        Until("grant-acknowledged: epoch=", 3);
        Electrical.Run(.1f);
        Assert.Equal(0f, ItemTreeAPI.Charge(tree));
        Assert.False(fx);
        foliage.GetPropertyBlock(block);
        Assert.True(block.isEmpty);
    }

    [Fact]
    public void FailureAndARunAreWrittenToTheDiagnosticFiles()
    {
        string folder = Path.Combine(Session.Root, "AppData", "MilaLioLightning");
        Session.Diagnosed(() =>
        {
            Session.Start(root => File.WriteAllText(Lightning.Settings(root), "{\"warningSeconds\":9}"));
            string failed = File.ReadAllText(Path.Combine(folder, "lightning-state.json"));
            Assert.Contains("\"ready\": false", failed);
            Assert.Contains("Invalid lightning settings.", failed);
            Lightning.Climb("{\"firstStrikeDelay\":1,\"warningSeconds\":0.3}");
            Body.Player(Lightning.Beside(5));
            Until("strike: serial=1 tree=5");
            Electrical.Run(1.1f);
            string[] events = File.ReadAllLines(Path.Combine(folder, "events.tsv")).Select(l => l.Split('\t')[1]).Distinct().ToArray();
            Assert.Equal(new[] { "catalog-loaded", "started", "trees-found", "warning", "strike" }, events.Where(e => e != "transfer-area"));
            Assert.Contains("transfer-area", events);
            string active = File.ReadAllText(Path.Combine(folder, "lightning-last-active.json"));
            Assert.Contains("\"strikes\": 1", active);
            Assert.Contains("\"trees\": 76", active);
            Assert.Contains("\"inside\": true", File.ReadAllText(Path.Combine(folder, "lightning-state.json")));
        });
    }

    [Fact]
    public void CatalogReaderAcceptsOnlyTheAcceptedBundleAndNoTrailingBytes()
    {
        using Stream s = typeof(StormTrial).Assembly.GetManifestResourceStream("MilaLioLightning.TreeCatalog.bin");
        byte[] good = new byte[s.Length];
        s.ReadExactly(good);
        TreeCatalogData c = TreeCatalogData.Read(good);
        Assert.True(c.treeCount == 76 && c.variants.Length == 12 && c.variants.All(v => v.anchors.Length == 260));
        byte[] other = (byte[])good.Clone();
        other[4 + 4 + 22 + 1] ^= 1;
        Assert.Equal("Catalog does not match accepted biome", Assert.Throws<InvalidDataException>(() => TreeCatalogData.Read(other)).Message);
        Assert.Equal("Trailing catalog data", Assert.Throws<InvalidDataException>(() => TreeCatalogData.Read(good.Append((byte)0).ToArray())).Message);
    }
}
