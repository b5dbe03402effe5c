using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class ReleaseTests
{
    [Fact]
    public void PeersOfAnotherReleaseAreNamedAtOnceAndSilentPeersOnTheIslandAfterTheGrace()
    {
        Game game = Session.Start();
        game.Load("Title", 2);
        PhotonNetwork.CreateRoom("room");
        Player peer = PhotonHost.AddRemotePlayer(2, "Peer");
        game.Load("Airport", 2);
        Assert.Equal(Rooms.Release, PhotonNetwork.LocalPlayer.CustomProperties["TF_Release"]);
        Assert.Null(Rooms.Notice);
        peer.SetCustomProperties(new Hashtable { ["TF_Release"] = new[] { "Mivanix/1", "1.0.6" } });
        Engine.Frames(1);
        Assert.Equal("Peer uses Mivanix 1.0.6 (Mivanix/1). This PC uses 1.0.7 (Mivanix/1). Match versions and rejoin.", Rooms.Notice);
        peer.SetCustomProperties(new Hashtable { ["TF_Release"] = Rooms.Release });
        PhotonHost.AddRemotePlayer(3, "");
        game.Load("WilIsland", 1);
        Engine.Frames(14, 1f);
        Assert.DoesNotContain("was not detected", game.Log);
        Engine.Frames(2, 1f);
        Assert.Equal("Mivanix 1.0.7 was not detected for Player 3. Install the same release on every PC and rejoin.", Rooms.Notice);
    }
}
