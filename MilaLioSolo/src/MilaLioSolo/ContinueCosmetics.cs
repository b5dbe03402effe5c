/*
 * Keeps a Continue load consistent with the quicksave it resumes. After each native quicksave it
 * writes sidecar JSON records that tie the SHA-256 of the save file to the local player's
 * cosmetics and to the chosen map variant. Before a saved scene loads, the records are read back
 * and used only when that hash still matches. Cosmetics are written into
 * PersistentPlayerDataService in place of the Steam fetch. MapRotation picks a map variant either
 * locally or through Photon room and player properties: the authority publishes a run id, gathers
 * every client's map inventory and then publishes one choice. All state is static, and the Harmony
 * patches at the end decide when each step runs.
 */
namespace MilaLioSolo;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using Object = UnityEngine.Object;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public static class ContinueCosmetics
{
    /// <summary>
    /// Serialized with JsonUtility. Matches accepts only schema 1, so a record written with any
    /// other schema value is ignored on load.
    /// </summary>
    [Serializable]
    public sealed class Snapshot
    {
        public string saveHash;
        public CharacterCustomizationData cosmetics;
        public int schema = 1;
    }

    /// <summary>
    /// Set only by Prepare. Restore reads it without clearing it, so each later Start or Steam
    /// fetch on the owned character restores it again, until Prepare or Clear resets it.
    /// </summary>
    static Snapshot pending;
    /// <summary>
    /// Human-readable status that each step overwrites. Describe reports it for diagnostics.
    /// </summary>
    public static string Last = "no Continue snapshot requested";
    static string Sidecar =>
        Path.Combine(Application.persistentDataPath, "Mivanix", "continue-cosmetics.json");
    /// <summary>
    /// Read through reflection on every access, so the path always follows Quicksave's current
    /// value.
    /// </summary>
    static string SavePath =>
        (string)AccessTools.Property(typeof(Quicksave), "SavePath").GetValue(null);

    /// <summary>
    /// Produces uppercase hex with the dashes that BitConverter inserts removed. A 32-byte digest
    /// therefore always gives 64 characters, which is the length Matches requires. Hashes compare
    /// as plain strings, so both sides must come from this method.
    /// </summary>
    public static string Hash(byte[] bytes)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    /// <summary>
    /// Rejects a null snapshot, another schema, a hash that is not 64 characters, a different save
    /// hash, missing cosmetics, or any cosmetic index below zero (for example currentHat = -1).
    /// Upper bounds are not checked here.
    /// </summary>
    public static bool Matches(Snapshot s, string hash) =>
        s != null && s.schema == 1 && hash != null && hash.Length == 64 && s.saveHash == hash &&
        s.cosmetics != null && s.cosmetics.currentSkin >= 0 && s.cosmetics.currentEyes >= 0 &&
        s.cosmetics.currentMouth >= 0 && s.cosmetics.currentOutfit >= 0 &&
        s.cosmetics.currentHat >= 0 && s.cosmetics.currentAccessory >= 0 &&
        s.cosmetics.currentSash >= 0 && s.cosmetics.currentMedal >= 0;

    /// <summary>
    /// Runs after Quicksave.SaveNow. It needs MivanixMist.CurrentRoot, a locally owned local
    /// character, a Photon local player and an existing save file; otherwise it does nothing.
    /// </summary>
    public static void Capture()
    {
        try
        {
            if (!MivanixMist.CurrentRoot || !Character.localCharacter ||
                !Character.localCharacter.photonView.IsMine || PhotonNetwork.LocalPlayer == null ||
                !File.Exists(SavePath)) return;
            var service = GameHandler.GetService<PersistentPlayerDataService>();
            var data = service.GetPlayerData(PhotonNetwork.LocalPlayer);
            var customization = data.customizationData;
            if (customization == null) return;
            // The save bytes are read after the native save has finished, so the stored hash
            // identifies the file that was just written.
            Store(Sidecar, File.ReadAllBytes(SavePath), customization);
            Last = "saved native cosmetic snapshot; skin=" + customization.currentSkin;
        }
        catch (Exception e)
        {
            // Failures are only recorded and logged, so a cosmetic snapshot problem never
            // interrupts the save itself.
            Last = "cosmetic snapshot unavailable: " + e.GetType().Name;
            Debug.LogWarning("Mivanix " + Last);
        }
    }

    public static void Store(string path, byte[] nativeSave, CharacterCustomizationData data)
    {
        // Round-tripping through JsonUtility creates a separate object, so later edits to the live
        // customization data do not change the stored snapshot.
        var clone = JsonUtility.FromJson<CharacterCustomizationData>(JsonUtility.ToJson(data));
        var snapshot = new Snapshot { saveHash = Hash(nativeSave), cosmetics = clone };
        // Validation happens before any disk write, so an invalid record is never produced. The
        // exception is caught and reported by Capture.
        if (!Matches(snapshot, snapshot.saveHash)) throw new InvalidDataException("Invalid native cosmetic snapshot");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonUtility.ToJson(snapshot));
    }

    public static Snapshot ReadSnapshot(string path, byte[] nativeSave)
    {
        // Malformed JSON either throws into Prepare's handler or yields a snapshot that Matches
        // rejects. A hash mismatch returns null instead of throwing.
        var snapshot = JsonUtility.FromJson<Snapshot>(File.ReadAllText(path));
        return Matches(snapshot, Hash(nativeSave)) ? snapshot : null;
    }

    /// <summary>
    /// Runs before LoadSavedGameScene. Clearing pending first means a snapshot accepted for an
    /// earlier load can never carry over to this one.
    /// </summary>
    public static void Prepare()
    {
        pending = null;
        try
        {
            // A save written before cosmetic snapshots existed has no sidecar, so the native
            // appearance is kept.
            if (!File.Exists(Sidecar) || !File.Exists(SavePath))
            {
                Last = "older save has no cosmetic snapshot; native appearance retained";
                return;
            }
            var match = ReadSnapshot(Sidecar, File.ReadAllBytes(SavePath));
            if (match == null)
            {
                Last = "cosmetic snapshot does not match this native save";
                return;
            }
            pending = match;
            Last = "matching cosmetic snapshot ready";
        }
        catch (Exception e)
        {
            Last = "invalid cosmetic snapshot ignored: " + e.GetType().Name;
        }
    }

    /// <summary>
    /// Returns true only when it replaced the local player's customization data. The Steam-fetch
    /// prefix uses that result to skip the native fetch.
    /// </summary>
    public static bool Restore(CharacterCustomization customization)
    {
        if (pending == null || !customization || PhotonNetwork.LocalPlayer == null) return false;
        var character = customization.GetComponentInParent<Character>();
        // The character must be locally owned, so the data written under PhotonNetwork.LocalPlayer
        // belongs to this character.
        if (!character || !character.photonView || !character.photonView.IsMine) return false;
        try
        {
            var service = GameHandler.GetService<PersistentPlayerDataService>();
            var player = PhotonNetwork.LocalPlayer;
            var data = service.GetPlayerData(player);
            // Another JSON copy keeps pending separate from the service's data, so it can be
            // applied again unchanged.
            data.customizationData = JsonUtility.FromJson<CharacterCustomizationData>(JsonUtility.ToJson(pending.cosmetics));
            service.SetPlayerData(player, data);
            Last = "restored native cosmetic snapshot; skin=" + data.customizationData.currentSkin;
            return true;
        }
        catch (Exception e)
        {
            // Failures return false, so the caller falls back to the native cosmetics path.
            Last = "cosmetic restore deferred: " + e.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Called from the Start prefix, before Start runs. It is true only for an owned, non-bot
    /// character whose connection state is InRoomState and has already loaded customization. Any
    /// other state type gives false.
    /// </summary>
    public static bool NativeFetchAlreadyLoaded(CharacterCustomization c)
    {
        var character = c ? c.GetComponentInParent<Character>() : null;
        if (!character || !character.photonView || !character.photonView.IsMine || character.isBot) return false;
        var state = GameHandler.GetService<ConnectionService>().StateMachine.CurrentState as InRoomState;
        return state != null && state.hasLoadedCustomization;
    }

    /// <summary>
    /// Looks up the private parameterless coroutine by name and returns its enumerator, for the
    /// caller to run with StartCoroutine.
    /// </summary>
    public static IEnumerator NativeRefresh(CharacterCustomization c) =>
        (IEnumerator)AccessTools.Method(typeof(CharacterCustomization), "GetCosmeticsFromSteamRoutine", Type.EmptyTypes)
            .Invoke(c, null);

    /// <summary>
    /// Only guests run this: the master client, bots and characters that are not owned return at
    /// once. It waits for the WilIsland scene and stops if the character is destroyed, the room
    /// changes or the local player object changes.
    /// </summary>
    public static IEnumerator RepublishGuest(CharacterCustomization customization)
    {
        var character = customization ? customization.GetComponentInParent<Character>() : null;
        if (!character || !character.photonView || !character.photonView.IsMine ||
            character.isBot || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) yield break;
        var room = PhotonNetwork.CurrentRoom;
        var owner = PhotonNetwork.LocalPlayer;
        while (!SceneManager.GetSceneByName("WilIsland").isLoaded)
        {
            if (!character || !character.photonView || !character.photonView.IsMine ||
                !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom != room ||
                PhotonNetwork.LocalPlayer != owner) yield break;
            yield return null;
        }
        // Players can still arrive after the master's first settle timer. Republish
        // through a generous startup window to cover late joins and heavier loads.
        foreach (var delay in new[] { 2f, 6f })
        {
            // realtimeSinceStartup ignores time scale. The two waits run back to back, so the
            // republishes land about 2 s and about 8 s after arrival.
            var until = Time.realtimeSinceStartup + delay;
            while (Time.realtimeSinceStartup < until)
            {
                if (!character || !character.photonView || !character.photonView.IsMine ||
                    !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom != room ||
                    PhotonNetwork.LocalPlayer != owner) yield break;
                yield return null;
            }
            // If the island unloaded during the wait, nothing is published.
            if (!SceneManager.GetSceneByName("WilIsland").isLoaded) yield break;
            var service = GameHandler.GetService<PersistentPlayerDataService>();
            var data = service.GetPlayerData(owner);
            if (data == null || data.customizationData == null) yield break;
            // Passes the current data back unchanged, so whatever the service does on a set is
            // repeated without changing any cosmetic.
            service.SetPlayerData(owner, data);
            Last = "republished guest cosmetics after island arrival; skin=" + data.customizationData.currentSkin;
            Debug.Log("Mivanix " + Last);
        }
    }

    /// <summary>
    /// Diagnostic text: Last, the service's skin index and the distinct shaders on the player's
    /// renderers. Any exception falls back to Last alone.
    /// </summary>
    public static string Describe()
    {
        try
        {
            var c = Character.localCharacter;
            if (!c || PhotonNetwork.LocalPlayer == null) return Last;
            var data = GameHandler.GetService<PersistentPlayerDataService>()
                .GetPlayerData(PhotonNetwork.LocalPlayer);
            var skin = data.customizationData.currentSkin;
            // Unity's implicit bool conversion removes destroyed renderers before their materials
            // are read.
            var renderers = c.refs.customization.refs.PlayerRenderers.Where(r => r).ToArray();
            var shaders = renderers.SelectMany(r => r.sharedMaterials)
                .Where(m => m && m.shader)
                .Select(m => m.shader.name + "[supported=" + m.shader.isSupported + ",mainTex=" +
                    (m.HasProperty(CharacterCustomization.MainTex) && m.GetTexture(CharacterCustomization.MainTex)
                        ? m.GetTexture(CharacterCustomization.MainTex).name : "none") + "]")
                .Distinct();
            return Last + "; nativeSkin=" + skin + "; shaders=" + string.Join(",", shaders);
        }
        catch { return Last; }
    }

    public static void Clear() => pending = null;
}

/// <summary>
/// Chooses which generated map variant a run uses. Variants are keyed by content hash. Solo runs
/// pick locally; online, the room's run id, each player's inventory and the published choice are
/// Photon custom properties, and everyone activates the same hash.
/// </summary>
static class MapRotation
{
    sealed class Variant
    {
        public string Folder;
        public string Name;
        public string Hash;
    }

    /// <summary>
    /// Sidecar record that links a save hash to the map hash and name used for it. PrepareContinue
    /// reads it and CaptureSave writes it.
    /// </summary>
    [Serializable]
    sealed class SavedChoice
    {
        public string saveHash;
        public string mapHash;
        public string name;
    }

    [Serializable]
    sealed class Prepared
    {
        public bool preGenerated;
    }

    /// <summary>
    /// Player property holding a string array: the run id followed by that player's installed map
    /// hashes.
    /// </summary>
    const string InventoryKey = "TF_MapInventory2";
    /// <summary>
    /// Room property holding [run id, map hash, map name].
    /// </summary>
    const string ChoiceKey = "TF_MapChoice2";
    /// <summary>
    /// Room property holding the current run id, which starts with "N:" for a new run or "C:" for
    /// Continue.
    /// </summary>
    internal const string RunKey = "TF_MapRun2";
    /// <summary>
    /// Counts the baseline, so Discover reads at most 31 extra folders.
    /// </summary>
    const int MaxVariants = 32;
    static Dictionary<string, Variant> maps;
    static Variant baseline;
    static Variant selected;
    static Room scopedRoom;
    static Room launchRoom;
    /// <summary>
    /// launchRun is this client's run request that has not yet been activated. launchPrevious is
    /// the room's run value seen when that request was first published to launchRoom.
    /// </summary>
    static string retiredRun, launchRun, launchPrevious, inventoryRun;
    /// <summary>
    /// Throttle deadlines in Time.unscaledTime. Zero means the action is due now.
    /// </summary>
    static float nextPublish, nextInventory, nextRunPublish;
    static bool? prepared;
    static SavedChoice resume;
    static string resumeError;
    static HashSet<string> requiredFiles;
    /// <summary>
    /// Used only to log the first inventory received from each actor.
    /// </summary>
    static readonly HashSet<int> receivedInventories = new HashSet<int>();
    /// <summary>
    /// -1 means no inventory wait is in progress. Otherwise it is when the wait began, which the
    /// 30-second message switch measures from.
    /// </summary>
    static float inventoryWaitSince = -1f;
    internal static string Status { get; private set; }
    internal static string SelectedFolder => selected?.Folder;
    internal static string SelectedRun { get; private set; }

    static string Baseline => ContentPaths.Baseline;
    static string SavePath => (string)AccessTools.Property(typeof(Quicksave), "SavePath").GetValue(null);
    static string Sidecar => Path.Combine(Application.persistentDataPath, "Mivanix", "continue-map.json");

    /// <summary>
    /// Reads the baseline manifest once and caches the result until Reset. A missing manifest, or
    /// one without preGenerated true, gives false.
    /// </summary>
    internal static bool PreparedBaseline
    {
        get
        {
            if (!prepared.HasValue)
            {
                var manifest = Path.Combine(Baseline, "manifest.json");
                prepared = File.Exists(manifest) && JsonUtility.FromJson<Prepared>(File.ReadAllText(manifest))?.preGenerated == true;
            }
            return prepared.Value;
        }
    }

    /// <summary>
    /// With preserveLaunch, a pending launch keeps its run id, resume record and resume error. The
    /// room scope, retired run and launch room are never reset here.
    /// </summary>
    internal static void Reset(bool preserveLaunch = false)
    {
        maps = null;
        requiredFiles = null;
        baseline = null;
        selected = null;
        SelectedRun = null;
        prepared = null;
        if (!preserveLaunch || launchRun == null) { launchRun = null; resume = null; resumeError = null; }
        Status = null;
        ResetInventory();
    }

    static void ResetInventory()
    {
        inventoryRun = null;
        receivedInventories.Clear();
        inventoryWaitSince = -1f;
        nextPublish = nextInventory = nextRunPublish = 0;
    }

    /// <summary>
    /// Entering a different room drops the selection, the retired run and the inventory state. The
    /// same room is a no-op, so callers can run this every frame.
    /// </summary>
    static void TrackRoom(Room room)
    {
        if (scopedRoom == room) return;
        scopedRoom = room;
        retiredRun = null;
        selected = null;
        SelectedRun = null;
        ResetInventory();
    }

    /// <summary>
    /// Authority only. A pending "N:" request for this same room is reused; anything else starts a
    /// new launch before publishing.
    /// </summary>
    internal static void BeginFreshRun()
    {
        if (!SharedWorld.Online || !SharedWorld.Authority) return;
        var room = PhotonNetwork.CurrentRoom;
        TrackRoom(room);
        if (launchRun?.StartsWith("N:", StringComparison.Ordinal) != true || launchRoom != room)
            BeginLaunch(false);
        PublishLaunch(room);
    }

    /// <summary>
    /// Resolves the room's run-key property and records a remote client's run as retired when a
    /// choice exists for it but this client has no inventory state for it. Resolve then waits for a
    /// newer run.
    /// </summary>
    internal static void AirportDeparture()
    {
        if (!SharedWorld.Online) return;
        var room = PhotonNetwork.CurrentRoom;
        TrackRoom(room);
        var run = room.CustomProperties[RunKey] as string;
        // A late-joining client may be on the new island before its room is
        // rescoped by a host-side event. Only retire this run from a remote
        // client; invalidating the host here would remove the Airport portal.
        if (!SharedWorld.Authority && run != inventoryRun && MapSelection.IsChoice(run, Choice(room)))
            retiredRun = run;
    }

    /// <summary>
    /// The run id is the prefix plus a 32-character GUID, for example "N:" and 32 hex digits. A
    /// null launchRoom makes PublishLaunch capture the room's value afresh.
    /// </summary>
    static void BeginLaunch(bool continuing)
    {
        launchRun = (continuing ? "C:" : "N:") + Guid.NewGuid().ToString("N");
        launchRoom = null;
        launchPrevious = null;
        selected = null;
        SelectedRun = null;
        ResetInventory();
    }

    /// <summary>
    /// Returns false when the room's run has moved away from the value seen on the first publish,
    /// and true when it writes or is throttled to once per second. A new run publishes a null
    /// choice. A Continue publishes its choice together with the run.
    /// </summary>
    static bool PublishLaunch(Room room)
    {
        var current = room.CustomProperties[RunKey] as string;
        if (launchRoom != room) { launchRoom = room; launchPrevious = current; }
        // We observe our own earlier property write one tick later. Any other
        // value is a competing launch and must never be overwritten.
        if (current != launchPrevious) return false;
        if (Time.unscaledTime < nextRunPublish) return true;
        nextRunPublish = Time.unscaledTime + 1f;
        string[] choice = null;
        if (launchRun.StartsWith("C:", StringComparison.Ordinal) && resumeError == null)
        {
            Discover();
            var key = resume?.mapHash ?? baseline.Hash;
            // If the resumed map is not installed, no choice is sent, and Resolve later reports
            // the missing map.
            if (maps.TryGetValue(key, out var map)) choice = new[] { launchRun, key, map.Name };
        }
        room.SetCustomProperties(new Hashtable { { RunKey, launchRun }, { ChoiceKey, choice } },
            current != null ? new Hashtable { { RunKey, current } } : null);
        return true;
    }

    /// <summary>
    /// The first variant read, which is the baseline in Discover, defines the required file names.
    /// Each later variant must contain all of them, though it may have extra files.
    /// </summary>
    static Variant ReadVariant(string folder, string name)
    {
        var manifest = MilaLioGeneration.GeneratedData.Inspect(folder, out var hash);
        var names = new HashSet<string>(
            manifest.files.Select(entry => entry.name), StringComparer.Ordinal);
        if (requiredFiles == null) requiredFiles = names;
        else if (!requiredFiles.IsSubsetOf(names)) throw new InvalidDataException("Map catalogs are incomplete.");
        return new Variant { Folder = folder, Name = name, Hash = hash };
    }

    static void Discover()
    {
        // Cached until Reset. If the baseline cannot be read, the exception propagates and maps
        // stays null.
        if (maps != null) return;
        baseline = ReadVariant(Baseline, "Bundled Mivanix");
        maps = new Dictionary<string, Variant>(StringComparer.Ordinal) { [baseline.Hash] = baseline };
        // Take counts folders before they are read, so folders that fail or duplicate an existing
        // hash still use up slots.
        foreach (var folder in ContentPaths.MapFolders().Take(MaxVariants - 1))
        {
            try
            {
                var variant = ReadVariant(folder, Path.GetFileName(folder));
                // On a duplicate hash the first entry wins, so the baseline is never replaced.
                if (!maps.ContainsKey(variant.Hash)) maps.Add(variant.Hash, variant);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Mivanix map ignored (" + Path.GetFileName(folder) + "): " + e.Message);
            }
        }
    }

    static string[] Choice(Room room) => room.CustomProperties[ChoiceKey] as string[];

    /// <summary>
    /// Logs only when the message changes and always returns false, so callers can write return
    /// Wait(...) to mean not ready yet.
    /// </summary>
    static bool Wait(string message)
    {
        if (Status != message) Debug.Log("Mivanix map selection: " + message);
        Status = message;
        return false;
    }

    /// <summary>
    /// Switches GeneratedData to the variant's folder, then checks that its content hash still
    /// equals the one found at discovery. Success clears launchRun because the launch is settled.
    /// </summary>
    static bool Activate(string hash, string name, string run = null)
    {
        if (!maps.TryGetValue(hash, out var map))
            return Wait("Mivanix map required: " + name + " [" + hash.Substring(0, 12) + "]. Install it and rejoin.");
        MilaLioGeneration.GeneratedData.UseFolder(map.Folder);
        if (MilaLioGeneration.GeneratedData.ContentHash != hash)
            throw new InvalidDataException("Selected Mivanix map changed after discovery.");
        selected = map;
        SelectedRun = run;
        launchRun = null;
        Status = "Selected Mivanix map: " + map.Name;
        Debug.Log(Status + " [" + hash + "]");
        return true;
    }

    /// <summary>
    /// Returns true when play may proceed. Off the island, most paths return true without selecting
    /// a map; on the island, false means keep waiting, with the reason stored in Status.
    /// </summary>
    internal static bool Resolve(bool island, bool continuing)
    {
        if (!SharedWorld.Online)
        {
            if (selected != null) return true;
            if (!island) return true;
            Discover();
            if (continuing && resumeError != null) return Wait(resumeError);
            // A solo Continue uses the saved map or the baseline. A new solo run picks from the
            // local maps using the current UTC date and no foreign inventories.
            var solo = continuing ? resume?.mapHash ?? baseline.Hash
                : MapSelection.Pick(DateTime.UtcNow, maps.Keys, Array.Empty<string[]>());
            return Activate(solo, continuing ? resume?.name ?? baseline.Name : maps[solo].Name);
        }

        var room = PhotonNetwork.CurrentRoom;
        TrackRoom(room);
        if (selected != null) return true;
        Discover();
        var run = room.CustomProperties[RunKey] as string;
        var choice = Choice(room);
        if (SharedWorld.Authority)
        {
            // The authority opens a launch when it reaches the island with no request pending and
            // the room has no valid run, or its run was retired.
            if (island && launchRun == null && (!MapSelection.IsRun(run) || run == retiredRun))
                BeginLaunch(continuing);
            if (launchRun != null && run != launchRun)
            {
                // Never overwrite another client's simultaneous run. Its property
                // callback will rescope all deterministic clients together.
                if (!PublishLaunch(room))
                    return Wait("Invalid Mivanix launch: another run replaced this request. Return to the lobby and try again.");
                return Wait("Publishing the new Mivanix run.");
            }
        }
        // Off the island the player may carry on; on the island every client waits for a valid
        // run.
        if (!MapSelection.IsRun(run) || run == retiredRun)
            return !island || Wait("Waiting for the host to publish this Mivanix run.");
        if (MapSelection.IsChoice(run, choice))
            return !island || Activate(choice[1], choice[2], run);

        // Inventory state belongs to one run, so a new run restarts the counts and timers.
        if (inventoryRun != run) { ResetInventory(); inventoryRun = run; }

        // Only new runs exchange inventories. Every client, the host included, republishes its own
        // list every two seconds.
        if (run.StartsWith("N:", StringComparison.Ordinal) && Time.unscaledTime >= nextInventory)
        {
            var local = new[] { run }.Concat(maps.Keys).ToArray();
            var firstInventory = nextInventory == 0;
            nextInventory = Time.unscaledTime + 2f;
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(
                new Hashtable { { InventoryKey, local } }) && firstInventory)
                Debug.Log("Mivanix map inventory sent: run=" + run + " actor=" +
                    PhotonNetwork.LocalPlayer.ActorNumber + " maps=" + maps.Count);
        }

        if (!island) return true;
        if (!SharedWorld.Authority) return Wait("Waiting for the host to select Mivanix.");
        // A Continue run publishes its choice together with the run. Reaching this point means no
        // choice came with it, so the host reports why.
        if (run.StartsWith("C:", StringComparison.Ordinal))
        {
            if (resumeError != null) return Wait(resumeError);
            if (resume != null && !maps.ContainsKey(resume.mapHash))
                return Wait("Mivanix map required for Continue: " + resume.name + " [" + resume.mapHash + "].");
            return Wait("Mivanix Continue map choice is unavailable. Return to the lobby and retry Continue.");
        }
        // After publishing a choice, the host waits a second for the property to come back before
        // trying again.
        if (Time.unscaledTime < nextPublish) return Wait("Publishing Mivanix map selection.");

        var inventories = new List<string[]>();
        var missing = new List<string>();
        foreach (var player in PhotonNetwork.PlayerList)
        {
            // The host's own maps are passed separately as the candidates, so only active remote
            // players are collected here.
            if (player.IsInactive || player.IsLocal) continue;
            var foreign = player.CustomProperties[InventoryKey] as string[];
            // A player whose inventory is missing or does not belong to this run is listed by
            // nickname, and selection waits for them.
            if (!MapSelection.IsInventory(run, foreign, MaxVariants)) { missing.Add(player.NickName); continue; }
            if (receivedInventories.Add(player.ActorNumber))
                Debug.Log("Mivanix map inventory received: run=" + run + " actor=" +
                    player.ActorNumber + " maps=" + (foreign.Length - 1));
            inventories.Add(foreign.Skip(1).ToArray());
        }
        if (missing.Count > 0)
        {
            if (inventoryWaitSince < 0) inventoryWaitSince = Time.unscaledTime;
            var waiting = string.Join(", ", missing);
            // The wait never times out. After 30 seconds only the message changes, asking players
            // to check their builds.
            return Wait(Time.unscaledTime - inventoryWaitSince < 30f
                ? "Waiting for Mivanix map inventory from " + waiting + "."
                : "Mivanix map inventory required from " + waiting + ". Check that everyone installed the same build.");
        }
        var hash = MapSelection.Pick(DateTime.UtcNow, maps.Keys, inventories);
        if (hash == null) return Wait("The lobby has no matching Mivanix maps.");
        nextPublish = Time.unscaledTime + 1f;
        // The choice is written only while the room's run still equals this run, so a replaced run
        // never receives a stale choice.
        room.SetCustomProperties(new Hashtable { { ChoiceKey, new[] { run, hash, maps[hash].Name } } },
            new Hashtable { { RunKey, run } });
        return Wait("Publishing Mivanix map selection.");
    }

    /// <summary>
    /// Runs before a saved scene loads. Solo play or the authority starts a "C:" launch. A missing
    /// sidecar leaves both resume and resumeError null, which makes the choice fall back to the
    /// baseline map.
    /// </summary>
    internal static void PrepareContinue()
    {
        if (!SharedWorld.Online || SharedWorld.Authority) BeginLaunch(true);
        resume = null;
        resumeError = null;
        try
        {
            if (!File.Exists(Sidecar) || !File.Exists(SavePath)) return;
            var parsed = JsonUtility.FromJson<SavedChoice>(File.ReadAllText(Sidecar));
            if (parsed == null || !MapSelection.IsHash(parsed.saveHash) || !MapSelection.IsHash(parsed.mapHash))
                throw new InvalidDataException("Invalid map identity.");
            // A record for a different save sets an error that blocks selection instead of falling
            // back to the baseline.
            if (parsed.saveHash == ContinueCosmetics.Hash(File.ReadAllBytes(SavePath))) resume = parsed;
            else resumeError = "Mivanix Continue map record does not match this save. Restore the matching save and map record, or start a new run.";
        }
        catch (Exception e)
        {
            resumeError = "Cannot read Mivanix Continue map: " + e.Message;
        }
        finally
        {
            // Publish after request validation, because that is where a crashed
            // sidecar can still degrade to the immutable bundled baseline. Never
            // let a transient service failure interrupt Continue itself.
            if (launchRun != null && SharedWorld.Online && SharedWorld.Authority)
            {
                try { PublishLaunch(PhotonNetwork.CurrentRoom); }
                catch (Exception e)
                {
                    Debug.LogError("Mivanix could not publish the Continue map: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Returns the hash of the save before it is overwritten, an empty string when no save exists
    /// yet, or null to skip recording. Recording happens only for the authority on the island with
    /// a map selected.
    /// </summary>
    internal static string BeforeSave()
    {
        if (selected == null || !SharedWorld.Authority ||
            !SceneManager.GetSceneByName("WilIsland").isLoaded) return null;
        try { return File.Exists(SavePath) ? ContinueCosmetics.Hash(File.ReadAllBytes(SavePath)) : ""; }
        catch (Exception e) { Debug.LogWarning("Mivanix could not inspect the previous save: " + e.Message); return null; }
    }

    internal static void CaptureSave(string previousHash)
    {
        if (previousHash == null || selected == null || !File.Exists(SavePath)) return;
        try
        {
            var hash = ContinueCosmetics.Hash(File.ReadAllBytes(SavePath));
            // An unchanged hash means no new save was written, so the existing record stays.
            if (hash == previousHash) return;
            var choice = new SavedChoice { saveHash = hash, mapHash = selected.Hash, name = selected.Name };
            Directory.CreateDirectory(Path.GetDirectoryName(Sidecar));
            // The record is written to a temporary file first and then moved into place, so a
            // finished write replaces the old record in a single step.
            var temporary = Sidecar + ".tmp";
            File.WriteAllText(temporary, JsonUtility.ToJson(choice));
            // The new save may already have replaced the old one. Keep this
            // record on the overwrite path until a later save changes hashes.
            if (File.Exists(Sidecar)) File.Replace(temporary, Sidecar, null);
            else File.Move(temporary, Sidecar);
        }
        catch (Exception e) { Debug.LogError("Mivanix could not record the saved map: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Quicksave), nameof(Quicksave.SaveNow), new Type[0])]
internal static class CaptureContinueCosmetics
{
    /// <summary>
    /// __state carries the pre-save hash from the prefix to the postfix of the same SaveNow call.
    /// </summary>
    static void Prefix(out string __state) => __state = MapRotation.BeforeSave();
    static void Postfix(string __state) { ContinueCosmetics.Capture(); MapRotation.CaptureSave(__state); }
}

[HarmonyPatch(typeof(Quicksave), nameof(Quicksave.LoadSavedGameScene), new Type[0])]
internal static class PrepareContinueCosmetics
{
    /// <summary>
    /// Both records are read before the saved scene starts loading, so the restore and map
    /// resolution that follow see them.
    /// </summary>
    static void Prefix() { ContinueCosmetics.Prepare(); MapRotation.PrepareContinue(); }
}

[HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.TryGetCosmeticsFromSteam), new Type[0])]
internal static class RestoreContinueCosmetics
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original, so the Steam fetch is skipped
    /// whenever the snapshot was restored.
    /// </summary>
    static bool Prefix(CharacterCustomization __instance) => !ContinueCosmetics.Restore(__instance);
}

[HarmonyPatch(typeof(CharacterCustomization), "Start", new Type[0])]
internal static class RestoreCosmeticsAtCharacterStart
{
    /// <summary>
    /// Sampled before Start runs, because Start itself may change the connection state's loaded
    /// flag.
    /// </summary>
    static void Prefix(CharacterCustomization __instance, out bool __state) =>
        __state = ContinueCosmetics.NativeFetchAlreadyLoaded(__instance);

    static void Postfix(CharacterCustomization __instance, bool __state)
    {
        // Without a snapshot to restore, an owner whose customization was already loaded reruns
        // the native Steam coroutine. Guests are republished either way.
        if (!ContinueCosmetics.Restore(__instance) && __state)
        {
            __instance.StartCoroutine(ContinueCosmetics.NativeRefresh(__instance));
            ContinueCosmetics.Last = "refreshing owner cosmetics through native Steam routine";
        }
        __instance.StartCoroutine(ContinueCosmetics.RepublishGuest(__instance));
    }
}
