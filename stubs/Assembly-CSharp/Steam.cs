// Stand-in for the game's Steam side: SteamManager, which starts Steam for the game, and the lobby
// service that keeps the Steam lobby of the current session, advertises the session in it and joins
// another lobby while a session runs.
using Photon.Pun;
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    static SteamManager instance;
    public static bool Initialized => instance;
    void Awake() => instance = this;
}

public class SteamLobbyHandler
{
    public CSteamID LobbySteamId = CSteamID.Nil;

    public void SetLobbyData()
    {
        if (LobbySteamId != CSteamID.Nil) SteamMatchmaking.SetLobbyData(LobbySteamId, "PhotonRegion", PhotonNetwork.CloudRegion ?? "");
    }
    public void LeaveLobby()
    {
        if (LobbySteamId != CSteamID.Nil) SteamMatchmaking.LeaveLobby(LobbySteamId);
        LobbySteamId = CSteamID.Nil;
    }
    // Accepted only for the id of a lobby that exists (one with members); the lobby is then entered.
    public bool TryJoinLobbyDuringSession(string lobbyId)
    {
        if (!ulong.TryParse(lobbyId, out ulong id)) return false;
        CSteamID lobby = new CSteamID(id);
        if (!lobby.IsLobby() || SteamMatchmaking.GetNumLobbyMembers(lobby) == 0) return false;
        LobbySteamId = lobby;
        SteamMatchmaking.JoinLobby(lobby);
        return true;
    }
}
