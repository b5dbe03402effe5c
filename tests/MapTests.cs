using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MilaLioSolo;
using Photon.Pun;
using Photon.Realtime;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class MapTests
{
    [Fact]
    public void SoloClimbTakesTheDayPickAmongTheBaselineAndTheValidVariants()
    {
        string variant = null;
        Game game = Session.Solo(prepare: root =>
        {
            variant = Rooms.Variant("Ridge B", 1);
            File.AppendAllText(Path.Combine(Rooms.Variant("Broken", 2), "groundcover-catalog.bin"), "!");
        });
        string variantHash = Rooms.Hash(File.ReadAllBytes(Path.Combine(variant, "manifest.pfm")));
        string[] hashes = new[] { Rooms.Baseline, variantHash }.OrderBy(h => h, StringComparer.Ordinal).ToArray();
        byte[] day = SHA256.HashData(Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        string pick = hashes[((uint)day[0] << 24 | (uint)day[1] << 16 | (uint)day[2] << 8 | day[3]) % 2];
        bool varied = pick == variantHash;
        Assert.Contains("Mivanix map ignored (Broken): Mixed generated biome data: groundcover-catalog.bin", game.Log);
        Assert.Contains("Selected Mivanix map: " + (varied ? "Ridge B" : "Bundled Mivanix") + " [" + pick + "]", game.Log);
        Assert.Contains("Mivanix ready — seed 20261214; 76 trees, 3 pools", game.Log);
        Assert.Equal(varied ? variant : Rooms.Data, RunData.Folder);
    }

    [Fact]
    public void HostLaunchesARunThenChoosesAMapEveryPeerHolds()
    {
        Game game = Session.Start();
        Player peer = Rooms.Host(game);
        Room room = PhotonNetwork.CurrentRoom;
        string run = room.CustomProperties["TF_MapRun2"] as string;
        Assert.Matches("^N:[0-9a-f]{32}$", run);
        Assert.Null(room.CustomProperties["TF_MapChoice2"]);
        Assert.Equal(new[] { run, Rooms.Baseline }, PhotonNetwork.LocalPlayer.CustomProperties["TF_MapInventory2"]);
        Assert.Equal("Waiting for Mivanix map inventory from Peer.", MapRotation.Status);
        peer.SetCustomProperties(new Hashtable { ["TF_MapInventory2"] = new[] { run, new string('A', 64) } });
        Session.Frames(2);
        Assert.Equal("The lobby has no matching Mivanix maps.", Rooms.Notice);
        peer.SetCustomProperties(new Hashtable { ["TF_MapInventory2"] = new[] { run, new string('A', 64), Rooms.Baseline } });
        Session.Frames(30);
        Assert.Equal(new[] { run, Rooms.Baseline, "Bundled Mivanix" }, room.CustomProperties["TF_MapChoice2"]);
        Assert.Contains("Mivanix map inventory received: run=" + run + " actor=2 maps=1", game.Log);
        Assert.Contains("Mivanix ready — seed 20261214", game.Log);
        Assert.Null(Rooms.Notice);
    }

    [Fact]
    public void GuestRetiresTheLastClimbsChoiceAtDepartureAndTakesTheHostsNewOne()
    {
        Game game = Session.Start();
        Rooms.Guest(game);
        Room room = PhotonNetwork.CurrentRoom;
        string run = "N:" + Guid.NewGuid().ToString("N");
        Assert.Equal("Waiting for the host to publish this Mivanix run.", Rooms.Notice);
        room.SetCustomProperties(new Hashtable { ["TF_MapRun2"] = run, ["TF_MapChoice2"] = null });
        Session.Frames(2);
        Assert.Equal("Waiting for the host to select Mivanix.", MapRotation.Status);
        Assert.Equal(new[] { run, Rooms.Baseline }, PhotonNetwork.LocalPlayer.CustomProperties["TF_MapInventory2"]);
        room.SetCustomProperties(new Hashtable { ["TF_MapChoice2"] = new[] { run, new string('A', 64), "Ridge B" } });
        Session.Frames(2);
        Assert.Equal("Mivanix map required: Ridge B [AAAAAAAAAAAA]. Install it and rejoin.", Rooms.Notice);
        room.SetCustomProperties(new Hashtable { ["TF_MapChoice2"] = new[] { run, Rooms.Baseline, "Bundled Mivanix" } });
        Session.Frames(30);
        Assert.Equal(run, MapRotation.SelectedRun);
        Assert.Contains("Mivanix ready — seed 20261214", game.Log);
    }
}
