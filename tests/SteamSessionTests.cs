using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using WelreNex;
using Xunit;

public class SteamSessionTests
{
    const string Requested = "Requested native in-session Steam membership; attempt ";

    // The game's Steam side in the current scene: Steam started and the game handler with its services.
    static SteamLobbyHandler SteamScene()
    {
        GameObject go = new GameObject("GameHandler");
        go.AddComponent<SteamManager>();
        go.AddComponent<GameHandler>();
        return GameHandler.GetService<SteamLobbyHandler>();
    }

    static int Lines(Game game, string text) => game.Log.Split('\n').Count(line => line.Contains(text));

    [Fact]
    public void HostAdvertisesItsLobbyAndRestoresItWhenTheGameLosesTrackOfIt()
    {
        Session.Diagnosed(() =>
        {
            Game game = Session.Start();
            game.Load("Airport", 1);
            PhotonNetwork.CreateRoom("host-room");
            CSteamID lobby = SteamHost.CreateLobby(SteamUser.GetSteamID());
            SteamScene().LobbySteamId = lobby;
            Engine.Frames(2, 1f);
            Assert.Equal(lobby.ToString(), PhotonNetwork.CurrentRoom.CustomProperties["csid"]);
            Assert.Equal("host-room", SteamMatchmaking.GetLobbyData(lobby, "PhotonRoom"));
            Assert.Contains("Host native session advertised; native csid and actual PhotonRoom published=True", game.Log);

            // The island's services start without the lobby, which Steam still has the host in.
            game.Load("WilIsland", 1);
            SteamLobbyHandler service = SteamScene();
            Engine.Frames(6, 1f);
            Assert.Equal(lobby, service.LobbySteamId);
            Assert.Equal(1, Lines(game, Requested + "1"));
            string folder = Path.Combine(game.Root, "AppData", "Mivanix");
            string state = File.ReadAllText(Path.Combine(folder, "steam-session-bridge.json"));
            Assert.Contains("\"room\":\"host-room\",\"host\":true,\"nativeLobby\":\"" + lobby + "\",\"publishedLobby\":\"" + lobby + "\",\"targetLobby\":\"" + lobby + "\",\"action\":\"publish\"", state);
            Assert.Contains("\"attempts\":1,\"steamMembers\":1,\"photonPlayers\":1,\"admission\":\"\",\"localIsMember\":true}", state);
            Assert.Contains("\"message\":\"" + Requested + "1\"}", File.ReadAllText(Path.Combine(folder, "steam-session-bridge-events.jsonl")));
        });
    }

    [Fact]
    public void ClientJoinsTheAdvertisedLobbyAfterARejectedOneAndThenStays()
    {
        Game game = Session.Start();
        game.Load("Airport", 1);
        CSteamID host = SteamHost.NewUser(), closed = SteamHost.CreateLobby(host), lobby = SteamHost.CreateLobby(host);
        SteamHost.Leave(closed, host);
        PhotonHost.JoinRoom("host-room", 2, PhotonHost.NewPlayer(1, "Host"));
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["csid"] = closed.ToString() });
        SteamLobbyHandler service = SteamScene();
        Engine.Frames(2, 1f);
        Assert.Contains("Native in-session lobby request was rejected; no forced state changes.", game.Log);

        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["csid"] = lobby.ToString() });
        Engine.Frames(40, 1f);
        Assert.Equal(lobby, service.LobbySteamId);
        Assert.Equal(SteamUser.GetSteamID(), SteamMatchmaking.GetLobbyMemberByIndex(lobby, 1));
        Assert.Equal(1, Lines(game, Requested));
        Assert.Equal(1, Lines(game, Requested + "2"));
    }

    [Fact]
    public void ResumedSaveCreatesItsRoomUnderANativeFormatNameOnce()
    {
        try
        {
            Game game = Session.Start();
            game.Load("Title", 1);
            Quicksave.SaveNow();
            Quicksave.ShouldUseSaveData = true;
            Quicksave.LoadSavedGameScene();
            Engine.Frames(1);
            new GameObject("NetworkConnector").AddComponent<NetworkConnector>();
            string guid = Guid.NewGuid().ToString();
            Assert.True(PhotonNetwork.JoinOrCreateRoom(guid, new RoomOptions(), null, null));
            Assert.Matches("^eu-steam-mods-[A-Z0-9]{6}$", PhotonNetwork.CurrentRoom.Name);

            // Created under that name, so the next room keeps the name it is given.
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.CreateRoom(guid);
            Assert.Equal(guid, PhotonNetwork.CurrentRoom.Name);
        }
        finally { Quicksave.ShouldUseSaveData = false; }
    }

    [Fact]
    public void PlanWaitsOrStaysPutWhereNoHandOffApplies()
    {
        Session.Start();
        Plans();
    }

    // WelreNex is loaded from the game folder once the game has started. The host has lost its
    // native lobby; a client's native lobby is 9.
    static void Plans()
    {
        string Plan(string scene, bool host, ulong published, ulong cached, string boundRoom, bool member) =>
            SteamSessionPolicy.Plan(new SessionInput { online = true, airport = scene == "Airport", gameplay = scene == "WilIsland", host = host, room = "room", boundRoom = boundRoom,
                nativeLobby = host ? 0UL : 9UL, cachedLobby = cached, publishedLobby = published, cachedOwnedMember = member, targetMember = member }).action;
        Assert.Equal("wait-host-lobby", Plan("Airport", true, 7UL, 0UL, "", false));
        Assert.Equal("wait-host-lobby", Plan("WilIsland", true, 7UL, 7UL, "old-room", true));
        Assert.Equal("inactive", Plan("Title", true, 7UL, 7UL, "room", true));
        Assert.Equal("wait-host-advertisement", Plan("Airport", false, 0UL, 0UL, "", false));
        Assert.Equal("ready", Plan("Airport", false, 9UL, 9UL, "", true));
        Assert.Equal("join-session-lobby", Plan("Airport", false, 9UL, 9UL, "", false));
    }
}
