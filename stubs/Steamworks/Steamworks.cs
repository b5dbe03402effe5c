// Stand-in for Steamworks (the Steam API): lobbies, their owners, members, lobby data and member data,
// kept in memory for the one local user. Only the owner writes lobby data; each member writes its own
// member data. SteamHost lets the host (tests) add the other users and their lobbies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        // The top byte of an id tells its kind: users and lobbies.
        internal const ulong User = 1UL << 56, Lobby = 2UL << 56;
        public static readonly CSteamID Nil = new CSteamID(0);
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool IsLobby() => (m_SteamID & 0xFFUL << 56) == Lobby;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public struct SteamAPICall_t { public ulong m_SteamAPICall; }

    public static class SteamUser
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static CSteamID GetSteamID() => SteamHost.LocalUser;
    }

    public static class SteamMatchmaking
    {
        static SteamHost.LobbyData Find(CSteamID lobby) => SteamHost.lobbies.TryGetValue(lobby.m_SteamID, out SteamHost.LobbyData data) ? data : null;
        static bool Owned(SteamHost.LobbyData data) => data != null && data.owner == SteamHost.LocalUser;

        [MethodImpl(MethodImplOptions.NoInlining)] public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            SteamHost.LobbyData data = Find(steamIDLobby);
            if (!Owned(data) || pchKey == null || pchValue == null) return false;
            data.data[pchKey] = pchValue;
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool DeleteLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            SteamHost.LobbyData data = Find(steamIDLobby);
            return Owned(data) && pchKey != null && data.data.Remove(pchKey);
        }
        // A missing lobby or key reads as "".
        [MethodImpl(MethodImplOptions.NoInlining)] public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            pchKey != null && Find(steamIDLobby)?.data.TryGetValue(pchKey, out string value) == true ? value : "";
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            SteamHost.LobbyData data = Find(steamIDLobby);
            if (data != null && data.members.Contains(SteamHost.LocalUser) && pchKey != null && pchValue != null) data.memberData[(SteamHost.LocalUser.m_SteamID, pchKey)] = pchValue;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) =>
            pchKey != null && Find(steamIDLobby)?.memberData.TryGetValue((steamIDUser.m_SteamID, pchKey), out string value) == true ? value : "";
        [MethodImpl(MethodImplOptions.NoInlining)] public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => Find(steamIDLobby)?.owner ?? CSteamID.Nil;
        [MethodImpl(MethodImplOptions.NoInlining)] public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Find(steamIDLobby)?.members.Count ?? 0;
        [MethodImpl(MethodImplOptions.NoInlining)] public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            SteamHost.LobbyData data = Find(steamIDLobby);
            return data != null && iMember >= 0 && iMember < data.members.Count ? data.members[iMember] : CSteamID.Nil;
        }
        // Entering takes effect at once here; a lobby that does not exist is not entered.
        [MethodImpl(MethodImplOptions.NoInlining)] public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            SteamHost.Join(steamIDLobby, SteamHost.LocalUser);
            return new SteamAPICall_t { m_SteamAPICall = ++SteamHost.calls };
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void LeaveLobby(CSteamID steamIDLobby) => SteamHost.Leave(steamIDLobby, SteamHost.LocalUser);
    }

    // Host side of the stand-in: the local user, the other users and the lobbies they are in.
    public static class SteamHost
    {
        internal sealed class LobbyData
        {
            public CSteamID owner;
            public readonly List<CSteamID> members = new List<CSteamID>();
            public readonly Dictionary<string, string> data = new Dictionary<string, string>();
            public readonly Dictionary<(ulong, string), string> memberData = new Dictionary<(ulong, string), string>();
        }
        internal static readonly Dictionary<ulong, LobbyData> lobbies = new Dictionary<ulong, LobbyData>();
        internal static ulong calls;
        static ulong users, lobbyCount;

        public static CSteamID LocalUser { get; private set; }

        public static void Reset()
        {
            lobbies.Clear();
            calls = users = lobbyCount = 0;
            LocalUser = NewUser();
        }
        public static CSteamID NewUser() => new CSteamID(CSteamID.User | ++users);

        // A lobby made by its owner, who is its first member.
        public static CSteamID CreateLobby(CSteamID owner)
        {
            CSteamID lobby = new CSteamID(CSteamID.Lobby | ++lobbyCount);
            lobbies[lobby.m_SteamID] = new LobbyData { owner = owner };
            Join(lobby, owner);
            return lobby;
        }
        public static void Join(CSteamID lobby, CSteamID user)
        {
            if (lobbies.TryGetValue(lobby.m_SteamID, out LobbyData data) && !data.members.Contains(user)) data.members.Add(user);
        }
        // When the owner leaves, the next member owns the lobby; the last one out closes it.
        public static void Leave(CSteamID lobby, CSteamID user)
        {
            if (!lobbies.TryGetValue(lobby.m_SteamID, out LobbyData data) || !data.members.Remove(user)) return;
            if (data.members.Count == 0) lobbies.Remove(lobby.m_SteamID);
            else if (data.owner == user) data.owner = data.members[0];
        }
    }
}
