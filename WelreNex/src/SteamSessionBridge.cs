/*
 * Keeps the local player's Steam lobby membership matched to the current Photon room while in the
 * airport or island scene, and gives resumed saves a newly generated room name. Once a second,
 * Update gathers Photon, Steam and scene state into a SessionInput. SteamSessionPolicy.Plan turns
 * that into an action, and Update then publishes the lobby or tries to join it, each with its own
 * cooldown. The Harmony patches share ResumeRoomCode's static fields: loading a saved scene sets
 * Pending, room creation swaps a GUID-shaped name for a generated one, and OnCreatedRoom clears
 * Pending once that name is created.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Portningsbolaget;
using Portningsbolaget.Platforms;
using Portningsbolaget.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;

namespace WelreNex
{
    [BepInPlugin("local.peak.mivanix.steamsession", "WelleVio", Version)]
    [BepInDependency("af.pll.library", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("local.peak.milalio.solo", "0.6.0")]
    public sealed class SteamSessionBridge : BaseUnityPlugin
    {
        public const string Version = "1.0.0";
        /// <summary>
        /// next limits Update to one pass per second, and nextJoin and nextPublish are separate
        /// cooldowns. cachedLobby and boundRoom remember the lobby the host owned in a given room,
        /// so the host can rejoin it later.
        /// </summary>
        Harmony harmony; float next, nextJoin, nextPublish; string folder; string boundRoom = ""; ulong cachedLobby;
        string sessionRoom = ""; int attempts; string lastMessage = ""; bool enabledForBuild;
        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and newlines are not
        /// doubled, and null becomes an empty JSON string. For example, a"b becomes "a\"b".
        /// </summary>
        static string Quote(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\""; }
        void Awake()
        {
            folder = Path.Combine(Application.persistentDataPath, "Mivanix"); Directory.CreateDirectory(folder);
            // If any patch step throws, the catch removes the scene hook and the patches and
            // leaves enabledForBuild false, so Update never runs its body.
            try
            {
                MilaLioSolo.NativeCompatibility.CheckPatches(typeof(SteamSessionBridge).Assembly);
                harmony = new Harmony("local.peak.mivanix.steamsession.resume");
                harmony.PatchAll(typeof(SteamSessionBridge).Assembly);
                SceneManager.sceneLoaded += ResetCodeOnTitle; enabledForBuild = true;
            Logger.LogInfo("Native airport/gameplay Steam-session handoff enabled. PLL admission checks remain unchanged.");
            }
            catch (Exception e) { SceneManager.sceneLoaded -= ResetCodeOnTitle; harmony?.UnpatchSelf(); harmony = null; enabledForBuild = false; Logger.LogError("Steam-session bridge disabled: " + e); }
        }
        /// <summary>
        /// Scans the lobby's member list for the local Steam ID. An id of 0 returns false without
        /// calling Steam.
        /// </summary>
        static bool IsMember(ulong id)
        {
            if (id == 0) return false;
            CSteamID lobby = new CSteamID(id); int count = SteamMatchmaking.GetNumLobbyMembers(lobby); CSteamID self = SteamUser.GetSteamID();
            for (int i=0;i<count;i++) if (SteamMatchmaking.GetLobbyMemberByIndex(lobby,i)==self) return true;
            return false;
        }
        /// <summary>
        /// Requires both ownership and a listed membership. Because of short-circuiting, the member
        /// scan runs only when the owner matches.
        /// </summary>
        static bool OwnedMember(ulong id) { return id != 0 && SteamMatchmaking.GetLobbyOwner(new CSteamID(id)) == SteamUser.GetSteamID() && IsMember(id); }
        /// <summary>
        /// Returns 0 for text that does not parse or for an ID that is not a lobby ID, so 0 means
        /// "no lobby" throughout.
        /// </summary>
        static ulong ParseLobby(string text) { ulong id; return ulong.TryParse(text, out id) && new CSteamID(id).IsLobby() ? id : 0UL; }
        static ulong PublishedLobby() { string text; return Peak.Network.NetCode.Session.TryGetCustomProperty("csid", out text) ? ParseLobby(text) : 0UL; }
        /// <summary>
        /// Logs a message only when it differs from the previous one, so a repeating state is not
        /// logged every second. It is appended to the events file only when snapshots are enabled.
        /// </summary>
        void Message(string value)
        {
            if (value == lastMessage) return; lastMessage = value; Logger.LogInfo(value);
            if (MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots) File.AppendAllText(Path.Combine(folder, "steam-session-bridge-events.jsonl"), "{\"utc\":" + Quote(DateTime.UtcNow.ToString("O")) + ",\"message\":" + Quote(value) + "}" + Environment.NewLine);
        }
        void Update()
        {
            // Uses unscaled time, so the one-second tick keeps running while timeScale is 0.
            if (!enabledForBuild || Time.unscaledTime < next) return; next = Time.unscaledTime + 1f;
            try
            {
                if (!(SteamManager.Initialized && GameHandler.Instance && GameHandler.Initialized)) return;
                bool online = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; string room = online ? PhotonNetwork.CurrentRoom.Name : "";
                // Changing rooms resets the attempt count and both cooldowns. The cached lobby is
                // kept only if it was bound to the new room name, and leaving Photon clears it
                // because the room becomes empty.
                if (sessionRoom != room) { sessionRoom = room; attempts = 0; nextJoin = 0f; nextPublish = 0f; if (boundRoom != room) { cachedLobby = 0; boundRoom = ""; } }
                if (!online) return;
                SteamLobbyHandler service = GameHandler.GetService<SteamLobbyHandler>(); if (service == null) return;
                ulong native = service.LobbySteamId.m_SteamID; bool nativeOwned = OwnedMember(native); bool host = PhotonNetwork.IsMasterClient;
                // A host that owns its native lobby caches it against this room, which is what
                // later allows restore-host.
                if (host && nativeOwned) { cachedLobby = native; boundRoom = room; }
                ulong published = PublishedLobby();
                // Only the scenes named Airport and WilIsland count as active. Any other scene
                // yields "inactive".
                SessionPlan plan = SteamSessionPolicy.Plan(new SessionInput { online = online, airport = SceneManager.GetActiveScene().name == "Airport", gameplay = SceneManager.GetActiveScene().name == "WilIsland", host = host, room = room, boundRoom = boundRoom, nativeLobby = native, cachedLobby = cachedLobby, publishedLobby = published, nativeOwnedMember = nativeOwned, cachedOwnedMember = OwnedMember(cachedLobby), targetMember = IsMember(published) });
                if (plan.action == "publish" && Time.unscaledTime >= nextPublish)
                {
                    // Publishing runs at most every 5 seconds, and the csid property is rewritten
                    // only when it differs from the planned lobby.
                    nextPublish = Time.unscaledTime + 5f; if (published != plan.lobby) Peak.Network.NetCode.Session.SetCustomProperty("csid", plan.lobby.ToString());
                    // Writes the real Photon room name into the lobby's PhotonRoom field, and the
                    // result is reported in the log message.
                    service.SetLobbyData(); bool room_published = SteamMatchmaking.SetLobbyData(new CSteamID(plan.lobby), "PhotonRoom", room);
                    Message("Host native session advertised; native csid and actual PhotonRoom published=" + room_published);
                }
                else if ((plan.action == "restore-host" || plan.action == "join-session-lobby") && Time.unscaledTime >= nextJoin && attempts < 3)
                {
                    // Join attempts are limited to 3 per room, 12 seconds apart. The counter
                    // resets only when the room changes.
                    nextJoin = Time.unscaledTime + 12f; attempts++;
                    // Leaves the current native lobby only when it is a different lobby from the
                    // target.
                    if (native != 0 && native != plan.lobby) service.LeaveLobby();
                    bool accepted = service.TryJoinLobbyDuringSession(plan.lobby.ToString());
                    // The direct Steam join is requested only after the lobby handler accepts the
                    // request.
                    if (accepted) { SteamMatchmaking.JoinLobby(new CSteamID(plan.lobby)); Message("Requested native in-session Steam membership; attempt " + attempts); }
                    else Message("Native in-session lobby request was rejected; no forced state changes.");
                }
                // The snapshot is written on every pass that reaches this point, including
                // inactive and waiting plans.
                WriteState(room, host, native, published, plan, attempts);
            }
            catch (Exception e) { Message("Steam session handoff: " + e.GetType().Name + ": " + e.Message); }
        }
        void ResetCodeOnTitle(Scene scene, LoadSceneMode mode) { if (scene.name == "Title") ResumeRoomCode.Reset(); }
        void OnDestroy() { SceneManager.sceneLoaded -= ResetCodeOnTitle; harmony?.UnpatchSelf(); }
        void WriteState(string room, bool host, ulong nativeLobby, ulong published, SessionPlan plan, int tries)
        {
            // The snapshot file is overwritten each time, so it always shows only the latest
            // state.
            if (!MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots) return;
            // A target of 0 skips the Steam member and admission queries and reports 0 members and
            // an empty admission.
            CSteamID lobby = new CSteamID(plan.lobby); int count = plan.lobby == 0 ? 0 : SteamMatchmaking.GetNumLobbyMembers(lobby);
            string admission = plan.lobby == 0 ? "" : SteamMatchmaking.GetLobbyData(lobby, "af.pll.library/admission");
            string text = "{\"version\":" + Quote(Version) + ",\"utc\":" + Quote(DateTime.UtcNow.ToString("O")) + ",\"room\":" + Quote(room)
                + ",\"host\":" + (host ? "true" : "false") + ",\"nativeLobby\":" + Quote(nativeLobby.ToString()) + ",\"publishedLobby\":" + Quote(published.ToString())
                + ",\"targetLobby\":" + Quote(plan.lobby.ToString()) + ",\"action\":" + Quote(plan.action) + ",\"roomCodeStatus\":" + Quote(ResumeRoomCode.Last) + ",\"attempts\":" + tries
                + ",\"steamMembers\":" + count + ",\"photonPlayers\":" + PhotonNetwork.CurrentRoom.PlayerCount
                + ",\"admission\":" + Quote(admission) + ",\"localIsMember\":" + (IsMember(plan.lobby) ? "true" : "false") + "}";
            File.WriteAllText(Path.Combine(folder, "steam-session-bridge.json"), text);
        }
    }
    public sealed class SessionInput
    {
        public bool online, airport, gameplay, host, nativeOwnedMember, cachedOwnedMember, targetMember;
        public ulong nativeLobby, cachedLobby, publishedLobby;
        public string room, boundRoom;
    }
    public sealed class SessionPlan
    {
        public string action;
        public ulong lobby;
        public SessionPlan(string action, ulong lobby) { this.action = action; this.lobby = lobby; }
    }
    public static class SteamSessionPolicy
    {
        /// <summary>
        /// Checks are ordered. A host publishes an owned native lobby; failing that, it restores a
        /// cached lobby it still owns in the same room, or else waits. A client waits for the csid
        /// advertisement, is ready when its native lobby equals the published one and it is listed,
        /// and otherwise joins. For example, a client with native 0 and published X gets
        /// join-session-lobby X.
        /// </summary>
        public static SessionPlan Plan(SessionInput input)
        {
            if (!input.online || !(input.airport || input.gameplay) || string.IsNullOrEmpty(input.room)) return new SessionPlan("inactive", 0UL);
            if (input.host)
            {
                if (input.nativeLobby != 0 && input.nativeOwnedMember) return new SessionPlan("publish", input.nativeLobby);
                if (input.cachedLobby != 0 && input.cachedOwnedMember && input.boundRoom == input.room) return new SessionPlan("restore-host", input.cachedLobby);
                return new SessionPlan("wait-host-lobby", 0UL);
            }
            if (input.publishedLobby == 0) return new SessionPlan("wait-host-advertisement", 0UL);
            if (input.nativeLobby == input.publishedLobby && input.targetMember) return new SessionPlan("ready", input.publishedLobby);
            return new SessionPlan("join-session-lobby", input.publishedLobby);
        }
    }
    public static class ResumeRoomCode
    {
        public static bool Pending;
        public static string AttemptedRoom;
        public static string Last = "not used";
        /// <summary>
        /// A new code is needed only while a resume is pending, online, with a known region, and
        /// when the requested name parses as a GUID. Any other name passes through unchanged.
        /// </summary>
        public static bool NeedsCode(bool pending, bool offline, string room, string region)
        { return pending && !offline && !string.IsNullOrEmpty(region) && Guid.TryParse(room, out _); }
        public static void Reset() { Pending = false; AttemptedRoom = null; }
        public static string NewCode()
        {
            // The generated name is stored in AttemptedRoom so the OnCreatedRoom postfix can
            // recognise it.
            AttemptedRoom = Portningsbolaget.Utilities.Utilities.CreateRandomName(PhotonNetwork.CloudRegion, PlatformUtility.CurrentPlatform, ModUtility.UsingMods, false);
            Last = "requested native-format resumed room"; return AttemptedRoom;
        }
    }
    [HarmonyPatch(typeof(Peak.Quicksave), "LoadSavedGameScene", new Type[0])]
    static class ResumeCodeIntent
    {
        /// <summary>
        /// Records whether this load uses save data and clears any earlier attempted name.
        /// </summary>
        static void Prefix() { ResumeRoomCode.Pending = Peak.Quicksave.ShouldUseSaveData; ResumeRoomCode.AttemptedRoom = null; }
    }
    [HarmonyPatch(typeof(PhotonNetwork), "CreateRoom", new[] { typeof(string), typeof(Photon.Realtime.RoomOptions), typeof(Photon.Realtime.TypedLobby), typeof(string[]) })]
    static class NativeResumeRoomName
    {
        // Replaces the room name argument in place before the original CreateRoom runs.
        static void Prefix(ref string __0)
        { if (ResumeRoomCode.NeedsCode(ResumeRoomCode.Pending, PhotonNetwork.OfflineMode, __0, PhotonNetwork.CloudRegion)) __0 = ResumeRoomCode.NewCode(); }
    }
    [HarmonyPatch(typeof(PhotonNetwork), "JoinOrCreateRoom", new[] { typeof(string), typeof(Photon.Realtime.RoomOptions), typeof(Photon.Realtime.TypedLobby), typeof(string[]) })]
    static class NativeResumeJoinOrCreate
    {
        // Returning false skips the original JoinOrCreateRoom. The result of creating a room under
        // a generated name is returned instead, so a resumed load does not join the GUID-named
        // room.
        static bool Prefix(string __0, Photon.Realtime.RoomOptions __1, Photon.Realtime.TypedLobby __2, string[] __3, ref bool __result)
        {
            if (!ResumeRoomCode.NeedsCode(ResumeRoomCode.Pending, PhotonNetwork.OfflineMode, __0, PhotonNetwork.CloudRegion)) return true;
            __result = PhotonNetwork.CreateRoom(ResumeRoomCode.NewCode(), __1, __2, __3); return false;
        }
    }
    [HarmonyPatch(typeof(NetworkConnector), "OnCreatedRoom", new Type[0])]
    static class ResumeCodeCreated
    {
        static void Postfix()
        {
            // Pending is cleared only when the created room carries the attempted name. Any other
            // room leaves the resume pending.
            if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Name == ResumeRoomCode.AttemptedRoom)
            { ResumeRoomCode.Pending = false; ResumeRoomCode.Last = "native-format resumed room created"; }
        }
    }
}
