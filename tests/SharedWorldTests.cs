using System.Collections.Generic;
using System.Linq;
using MilaLioSolo;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class SharedWorldTests
{
    // The hosted room once the map is built: the world identity is published and this PC is admitted
    // once the native props (001) report ready; the peer then reports the same build, run and placement.
    static (Room room, object[] world) Admitting(Game game, out Player peer)
    {
        peer = Rooms.Chosen(game);
        Engine.Frames(20);
        return (PhotonNetwork.CurrentRoom, PhotonNetwork.CurrentRoom.CustomProperties["TF_World1"] as object[]);
    }

    static object[] Own => PhotonNetwork.LocalPlayer.CustomProperties["TF_Peer1"] as object[];

    static void Commit(Player peer)
    {
        Engine.Frames(10, .1f);
        peer.SetCustomProperties(new Hashtable { ["TF_Peer1"] = new object[] { Own[0], Own[1], true, Own[3] } });
        Engine.Frames(15, .1f);
    }

    [Fact]
    public void HostAdmitsOnceNativePropsStandAndCommitsWhenEveryPeerMatches()
    {
        Game game = Session.Start();
        (Room room, object[] world) = Admitting(game, out Player peer);
        string run = MapRotation.SelectedRun;
        Assert.Equal(new object[] { world[0], run, 0d }, world);
        Assert.True(RunData.Pending);

        peer.SetCustomProperties(new Hashtable { ["TF_Peer1"] = new object[] { "another build", run, true, null } });
        Engine.Frames(10, .1f);
        Assert.Equal(new object[] { world[0], run, true }, Own.Take(3));
        Assert.Equal(16, ((float[])Own[3]).Length);
        Assert.Equal("waiting for Peer (different Mivanix build or settings)", SharedWorld.WaitingFor);
        Assert.False(SharedWorld.Ready);

        Commit(peer);
        Assert.True(SharedWorld.Ready && !RunData.Pending);
        Assert.Contains("Mivanix multiplayer map committed: " + world[0] + " seed=20261214 peers=2", game.Log);
        Assert.Equal("Mivanix multiplayer ready (2 peers), seed 20261214", SharedWorld.Status);
        double start = (double)((object[])room.CustomProperties["TF_World1"])[2];
        Assert.True(start > 0);
        Assert.Equal(start, PhotonNetwork.Time - SharedWorld.Elapsed, 3);
    }

    [Fact]
    public void CommittedWorldCarriesTheMastersEventsOnceAndItsSiteClaims()
    {
        Game game = Session.Start();
        (Room room, object[] world) = Admitting(game, out Player peer);
        string run = MapRotation.SelectedRun;
        List<string> heard = new List<string>();
        System.Action<string, string, object[]> listen = (kind, id, data) => heard.Add(kind + " " + id + " " + data.Length);
        SharedWorld.Message += listen;
        try
        {
            Assert.Null(SharedWorld.Emit("lightning", new object[] { 1 }));
            Commit(peer);
            Assert.Equal("1:1", SharedWorld.Emit("lightning", new object[] { 1, 2f }));
            PhotonHost.SentEvent sent = PhotonHost.Sent.Last();
            Assert.Equal((180, ReceiverGroup.Others), (sent.Code, sent.Receivers));
            Assert.Equal(new object[] { "MivanixMP1", run, "lightning", "1:1", new object[] { 1, 2f } }, (object[])sent.Content);

            Assert.True(SharedWorld.ClaimSite("camp-2") && !SharedWorld.ClaimSite("camp-2") && SharedWorld.ClaimSite("camp-1"));
            object[] claims = (object[])room.CustomProperties["TF_Sites"];
            Assert.Equal(new object[] { run, new[] { "camp-1", "camp-2" } }, new[] { claims[0], ((string[])claims[1]).Where(s => s.StartsWith("camp-")).ToArray() });

            object[] storm = { "MivanixMP1", run, "storm", "2:1", new object[0] };
            PhotonHost.Deliver(2, 180, storm);
            PhotonHost.SetMaster(peer);
            PhotonHost.Deliver(2, 180, storm);
            PhotonHost.Deliver(2, 180, storm);
            PhotonHost.Deliver(2, 180, new object[] { "MivanixMP1", "N:old", "storm", "2:2", new object[0] });
            Assert.Equal(new[] { "lightning 1:1 2", "storm 2:1 0" }, heard);
            Assert.True(SharedWorld.SiteClaimed("camp-1"));
            Assert.False(SharedWorld.ClaimSite("camp-3"));
        }
        finally { SharedWorld.Message -= listen; }
    }

    [Fact]
    public void GuestOfAHostWithAnotherBuildIsToldOfTheMismatch()
    {
        Game game = Session.Start();
        Rooms.Guest(game);
        string run = "N:" + System.Guid.NewGuid().ToString("N");
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["TF_MapRun2"] = run, ["TF_MapChoice2"] = new[] { run, Rooms.Baseline, "Bundled Mivanix" } });
        Engine.Frames(30);
        Assert.Equal("Waiting for this run's Mivanix world identity", SharedWorld.Status);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["TF_World1"] = new object[] { "another build", run, 0d } });
        Engine.Frames(15);
        Assert.Equal("Mivanix build/settings mismatch with host; install the same Mivanix release and settings", Rooms.Notice);
        Assert.Null(PhotonNetwork.LocalPlayer.CustomProperties["TF_Peer1"]);
    }

    [Fact]
    public void SoloClaimsLastOneRunAndEventsStayLocal()
    {
        Session.Solo();
        string heard = null;
        System.Action<string, string, object[]> listen = (kind, id, data) => heard = kind + " " + id;
        SharedWorld.Message += listen;
        try
        {
            string id = SharedWorld.Emit("crocodiles", new object[0]);
            Assert.Matches("^solo:[0-9a-f]{32}$", id);
            Assert.Equal("crocodiles " + id, heard);
            Assert.Empty(PhotonHost.Sent);
        }
        finally { SharedWorld.Message -= listen; }
        Assert.True(SharedWorld.ClaimSite("nest") && !SharedWorld.ClaimSite("nest") && SharedWorld.SiteClaimed("nest"));
        RunData.Revision++;
        Assert.False(SharedWorld.SiteClaimed("nest"));
    }
}
