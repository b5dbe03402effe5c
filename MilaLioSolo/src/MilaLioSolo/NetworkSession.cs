/*
 * Keeps every peer in a Photon room on the same generated map before gameplay events flow, then
 * carries those events as tagged envelopes. One component instance polls five times a second. It
 * fingerprints the installed plugin assemblies and settings and compares that fingerprint with the
 * world identity the master client publishes in room properties. It then waits for local terrain
 * and props, advertises its own state in player properties, and becomes ready only from the counts
 * of peers that match on build, run and terrain placement. Emit sends only from a ready master,
 * Receive filters envelopes before Dispatch fans them out to Message subscribers, and site claims
 * follow the same epoch. SnapshotCodec deflates and inflates UTF-8 text, capped at 65536 bytes on
 * both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace MilaLioSolo
{
    public sealed class SharedWorld : MonoBehaviour
    {
        /// <summary>
        /// Receive ignores every Photon event whose code differs from this one.
        /// </summary>
        private const byte EventCode = 180;
        private const string Magic = "MivanixMP1";
        private const string WorldKey = "TF_World1";
        private const string PeerKey = "TF_Peer1";
        private static SharedWorld instance;
        /// <summary>
        /// Holds the ids of envelopes already taken; it is cleared on every local reset and
        /// whenever the epoch changes.
        /// </summary>
        private readonly ReceiptWindow receipts = new ReceiptWindow(4096);
        /// <summary>
        /// Filled through ModuleReady; Tick will not admit the local scene until "nativeprops" is
        /// present.
        /// </summary>
        private readonly HashSet<string> modules = new HashSet<string>();
        /// <summary>
        /// Claims for claimEpoch only; ClaimSite replaces the whole set when the epoch or the
        /// claiming actor changes.
        /// </summary>
        private HashSet<string> siteClaims = new HashSet<string>();
        private string claimEpoch, status = "Waiting for room", fingerprint, fingerprintRun, epoch, lastAdvertisement;
        private double epochAt;
        private long sequence;
        /// <summary>
        /// Actor number that last rebuilt siteClaims from the room; -1 forces a rebuild on the
        /// first online claim.
        /// </summary>
        private int claimOwner = -1;
        /// <summary>
        /// broken is set when Tick throws and halts ticking until the island scene unloads;
        /// admitted, committed and ready are the three stages Tick advances through.
        /// </summary>
        private bool broken, wasIsland, admitted, committed, ready;
        private float next;
        private float nextWorldPublish;
        /// <summary>
        /// Count of consecutive 0.2 s ticks with terrain and props ready; admission needs 3, about
        /// 0.6 s.
        /// </summary>
        private int stable;
        private Transform frame;
        /// <summary>
        /// The 16 elements of the terrain frame's local-to-world matrix captured at admission,
        /// advertised so peers can compare placement.
        /// </summary>
        private float[] admittedPose;
        /// <summary>
        /// Reads element i of the frame matrix; frame must already be set by Find.
        /// </summary>
        private float FrameMatrix(int i) { return frame.localToWorldMatrix[i]; }
        public static bool Online { get { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; } }
        /// <summary>
        /// Offline this is always true; online it needs an installed instance whose Tick set ready.
        /// </summary>
        public static bool Ready { get { return !Online || (instance && instance.ready); } }
        public static bool Authority { get { return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient; } }
        public static string Epoch { get { return instance?.epoch ?? ""; } }
        public static string RoomRun { get { return Online && PhotonNetwork.CurrentRoom.CustomProperties[MapRotation.RunKey] is string s ? s : null; } }
        /// <summary>
        /// Online, this is seconds on the Photon clock since the start stamp, floored at 0; while
        /// epochAt is still 0 it returns the raw Photon time.
        /// </summary>
        public static double Elapsed { get { return Online ? Math.Max(0, PhotonNetwork.Time - (instance?.epochAt ?? PhotonNetwork.Time)) : Time.time; } }
        public static string Status { get { return instance?.status ?? "Network bootstrap not installed"; } }
        public static event Action<string, string, object[]> Message;
        private bool Healthy() { return UnhealthyModule() == null; }
        /// <summary>
        /// Returns null when every other plugin with the shared key prefix passes; a plugin that
        /// lacks both fields passes as long as its instance is alive.
        /// </summary>
        public static string UnhealthyModule()
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
            {
                // Every Mivanix plugin except the solo one must have a live instance whose
                // optional ready field is true and optional failed field is false; the first one
                // that does not is returned by name.
                if (!pair.Key.StartsWith("local.peak.milalio.", StringComparison.Ordinal) ||
                    pair.Key == "local.peak.milalio.solo") continue;
                MonoBehaviour module = pair.Value.Instance as MonoBehaviour;
                // Unity's object truth test treats a destroyed component like null, so a torn-down
                // plugin is reported by name.
                if (!module) return pair.Value.Metadata.Name;
                FieldInfo readyField = module.GetType().GetField("ready", Flags);
                FieldInfo failedField = module.GetType().GetField("failed", Flags);
                // && binds tighter than ||, so the two field checks are independent: a plugin with
                // no ready field but failed set to true is still returned.
                if (readyField != null && readyField.FieldType == typeof(bool) && !(bool)readyField.GetValue(module)
                    || failedField != null && failedField.FieldType == typeof(bool) && (bool)failedField.GetValue(module))
                    return pair.Value.Metadata.Name;
            }
            return null;
        }
        public static string WaitingFor { get { return instance?.waiting; } }
        private string waiting;
        public static void Install(GameObject owner) { if (!instance) instance = owner.AddComponent<SharedWorld>(); }
        /// <summary>
        /// Acts only when the live instance sits on this owner; Detach unsubscribes before
        /// destruction, and the repeat from OnDestroy then has nothing left to undo.
        /// </summary>
        public static void Uninstall(GameObject owner)
        {
            if (!instance || instance.gameObject != owner) return;
            SharedWorld current = instance;
            current.Detach();
            Destroy(current);
        }
        internal static string StartupFailure { get; private set; }
        /// <summary>
        /// Only the first reported module is kept; later calls are ignored.
        /// </summary>
        public static void MarkStartupFailure(string module) { if (StartupFailure == null) StartupFailure = module; }
        public static void ModuleReady(string name, bool value)
        {
            // Reports that arrive before Install are dropped, so modules must report again after
            // installation.
            if (!instance) return;
            if (value) instance.modules.Add(name);
            else instance.modules.Remove(name);
        }

        public static bool SiteClaimed(string site)
        {
            // Offline, a claim counts only under the solo epoch of the current RunData.Revision,
            // so a new revision makes older claims invisible.
            if (!Online) return instance && instance.claimEpoch == "solo:" + RunData.Revision && instance.siteClaims.Contains(site);
            // Online, TF_Sites holds [epoch, sorted names]; claims stored under another epoch read
            // as unclaimed.
            return PhotonNetwork.CurrentRoom.CustomProperties["TF_Sites"] is object[] s && s.Length == 2 && s[0] as string == Epoch && s[1] is string[] claimed && claimed.Contains(site);
        }

        public static bool ClaimSite(string site)
        {
            // Authority is needed even offline, so the solo branch below runs only when Photon is
            // in offline mode inside a room.
            if (!instance || !Authority || !Ready) return false;
            if (!Online)
            {
                string id = "solo:" + RunData.Revision;
                if (instance.claimEpoch != id) { instance.claimEpoch = id; instance.siteClaims.Clear(); }
                // HashSet.Add returns false for a duplicate, so a second claim of the same site
                // fails.
                return instance.siteClaims.Add(site);
            }
            // After an epoch change or a master switch, the set is rebuilt from the room so the
            // new claimant continues from the published claims.
            if (instance.claimEpoch != Epoch || instance.claimOwner != PhotonNetwork.LocalPlayer.ActorNumber)
            {
                instance.claimEpoch = Epoch;
                instance.claimOwner = PhotonNetwork.LocalPlayer.ActorNumber;
                instance.siteClaims = PhotonNetwork.CurrentRoom.CustomProperties["TF_Sites"] is object[] s && s.Length == 2 && s[0] as string == Epoch && s[1] is string[] claimed ? new HashSet<string>(claimed) : new HashSet<string>();
            }
            if (!instance.siteClaims.Add(site)) return false;
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable changes = new Hashtable();
            // Ordinal sorting gives every writer the same array for the same set of sites.
            changes.Add("TF_Sites", new object[]{ Epoch, instance.siteClaims.OrderBy(x => x, StringComparer.Ordinal).ToArray() });
            room.SetCustomProperties(changes);
            return true;
        }
        private static string Hash(byte[] b)
        {
            // The result is 64 uppercase hex characters with no dashes.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
        }
        // These menu-only names carry no gameplay meaning, so they are left out of the settings hash.
        public static string SettingsHash(string path)
        {
            // Normalises the JSON before hashing. For example, {"a": 1, "showOverlay": true} loses
            // the menu key to become {"a": 1, }, the trailing comma is dropped to give {"a": 1},
            // and the compacting loop yields {"a":1}.
            string t = File.ReadAllText(path);
            t = Regex.Replace(t, "\"(?:showOverlay|spawnKey|clearKey|presetKey|forceStrikeKey|toggleAutomaticKey)\"\\s*:\\s*(?:true|false|\"[^\"]*\")\\s*,?", "");
            t = Regex.Replace(t, ",\\s*}", "}");
            StringBuilder compact = new StringBuilder();
            // The loop tracks whether it is inside a string, so whitespace inside values is kept
            // and an escaped quote does not end the string.
            bool inString = false, escaped = false;
            foreach (char ch in t)
            {
                if (!inString && char.IsWhiteSpace(ch)) continue;
                compact.Append(ch);
                if (escaped) escaped = false;
                else if (ch == '\\' && inString) escaped = true;
                else if (ch == '"') inString = !inString;
            }
            return Hash(Encoding.UTF8.GetBytes(compact.ToString()));
        }
        private string Fingerprint()
        {
            StringBuilder s = new StringBuilder(Magic);
            // The fingerprint chains the library assembly hash, the generated content hash and, in
            // ordinal key order, every Mivanix plugin's file hash and optional settings hash,
            // so all peers build the same string for the same install.
            s.Append(Hash(File.ReadAllBytes(typeof(PLL.Library.PllBiomeDefinition).Assembly.Location)));
            s.Append('|').Append(MilaLioGeneration.GeneratedData.ContentHash);
            // The seed is copied here as a side effect, so RunData.Seed is refreshed each time the
            // fingerprint is computed.
            RunData.Seed = MilaLioGeneration.GeneratedData.Seed;
            // Unlike UnhealthyModule, this loop includes the solo plugin.
            foreach (KeyValuePair<string, BepInEx.PluginInfo> p in Chainloader.PluginInfos.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (!p.Key.StartsWith("local.peak.milalio.", StringComparison.Ordinal)) continue;
                s.Append('|').Append(p.Key).Append(':').Append(Hash(File.ReadAllBytes(p.Value.Location)));
                // The settings file lives beside the plugin file and is named after it with
                // .settings.json.
                string settings = Path.Combine(Path.GetDirectoryName(p.Value.Location), Path.GetFileNameWithoutExtension(p.Value.Location) + ".settings.json");
                if (File.Exists(settings)) s.Append(':').Append(SettingsHash(settings));
            }
            // Hashing the chain keeps the fingerprint at a fixed length whatever the number of
            // plugins.
            return Hash(Encoding.UTF8.GetBytes(s.ToString()));
        }
        private void Awake()
        {
            instance = this;
            // Detach undoes both this subscription and the instance assignment.
            PhotonNetwork.NetworkingClient.EventReceived += Receive;
        }
        private float nextReport;
        [Serializable] private sealed class NetworkReport
        {
            public string protocol = Magic;
            public string utc, fingerprint, epoch, status;
            public bool online, ready, admitted, committed, healthy, localMapReady;
            public int revision, actor, master, seed;
            public string[] peerBuilds;
            public float[] placement;
            public double elapsed;
        }
        private void Report()
        {
            // Runs only when periodic diagnostics are on, and at most every 2 unscaled seconds.
            if (!RuntimeDiagnostics.PeriodicSnapshots || Time.unscaledTime < nextReport) return;
            nextReport = Time.unscaledTime + 2;
            try
            {
                string folder = Path.Combine(Application.persistentDataPath, "Mivanix");
                Directory.CreateDirectory(folder);
                string[] peerBuilds = Online
                    ? PhotonNetwork.PlayerList.Select(p => {
                        object[] state = p.CustomProperties[PeerKey] as object[];
                        // Each entry holds the actor number, an inactive marker and the first
                        // three advertised values (fingerprint, epoch, health), or "unadvertised".
                        return p.ActorNumber + ":" + (p.IsInactive ? "inactive:" : "") + (state == null ? "unadvertised" : string.Join("|", state.Take(3).Select(x => x?.ToString() ?? "null")));
                    }).ToArray()
                    : new string[0];
                NetworkReport r = new NetworkReport { utc = DateTime.UtcNow.ToString("O"), fingerprint = fingerprint, epoch = epoch,
                    status = status, online = Online, localMapReady = SoloGenerationPlugin.LocalMapReady,
                    revision = RunData.Revision, ready = ready, admitted = admitted, committed = committed,
                    healthy = Healthy(), actor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0,
                    master = PhotonNetwork.MasterClient?.ActorNumber ?? 0, seed = RunData.Seed, peerBuilds = peerBuilds,
                    placement = admittedPose, elapsed = Elapsed
                };
                File.WriteAllText(Path.Combine(folder, "multiplayer-state.json"), JsonUtility.ToJson(r, true));
            }
            catch (Exception e) { Debug.LogWarning("Mivanix network diagnostic: " + e.Message); }
        }
        private void Update()
        {
            if (Time.unscaledTime < next) return;
            // Uses unscaled time, so the 0.2 s cadence continues while the game's time scale is
            // zero.
            next = Time.unscaledTime + 0.2f;
            // Recovery happens only once the island scene is gone; modules are cleared so they
            // must report again on the next load.
            if (broken && !SceneManager.GetSceneByName("WilIsland").isLoaded)
            {
                broken = false;
                ResetLocal();
                modules.Clear();
                status = "Prepared multiplayer build verified; waiting for native level loading";
                Debug.Log("Mivanix multiplayer setup recovered after leaving the island.");
            }
            try { if (!broken) Tick(); }
            catch (Exception e)
            {
                // After a failure, the run stays pending only while online, and ready stays false
                // until recovery.
                broken = true; ready = false; RunData.Pending = Online;
                status = "Mivanix multiplayer setup failed: " + e.Message;
                Debug.LogError(status);
            }
            Report();
        }

        /// <summary>
        /// Searches the island scene for Map/Global/&lt;child containing
        /// first-ridge&gt;/…/RootsTerrain/PF_HybridTerrain; it stops with null if the first Map
        /// root lacks Global.
        /// </summary>
        private Transform Find()
        {
            Scene scene = SceneManager.GetSceneByName("WilIsland");
            if (!scene.IsValid()) return null;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (root.name != "Map") continue;
                Transform global = root.transform.Find("Global");
                if (!global) return null;
                foreach (Transform t in global)
                {
                    if (!t.name.Contains("first-ridge")) continue;
                    Transform terrain = t.GetComponentsInChildren<Transform>(true).FirstOrDefault(n => n.name == "PF_HybridTerrain" && n.parent && n.parent.name == "RootsTerrain");
                    if (terrain) return terrain;
                }
            }
            return null;
        }
        private void ResetLocal()
        {
            waiting = null;
            // Leaves fingerprint, modules and site claims untouched; Tick clears modules
            // separately where needed.
            committed = admitted = ready = false; epoch = null; epochAt = 0; frame = null; admittedPose = null; stable = 0; lastAdvertisement = null; receipts.Clear();
        }
        private void Tick()
        {
            bool island = SceneManager.GetSceneByName("WilIsland").isLoaded;
            if (!Online)
            {
                // Offline, any tick after one that saw the island loaded resets local state, then
                // the scene flag is recorded.
                if (wasIsland) ResetLocal();
                wasIsland = island;
                return;
            }
            string selected = MapRotation.SelectedRun;
            // The fingerprint is dropped off the island and recomputed on entering it or when the
            // selected run changes.
            if (!island) { fingerprint = null; fingerprintRun = null; }
            else if (fingerprint == null || fingerprintRun != selected)
            {
                // While a prepared baseline has no folder selected, fingerprinting is deferred and
                // nothing is published.
                if (MapRotation.PreparedBaseline && MapRotation.SelectedFolder == null) { ready = false; return; }
                fingerprint = Fingerprint();
                fingerprintRun = selected;
                ResetLocal();
                RunData.Pending = true;
                nextWorldPublish = 0;
            }
            if (!island)
            {
                if (wasIsland) { ResetLocal(); modules.Clear(); }
                wasIsland = false;
                status = "Prepared multiplayer build verified; waiting for native level loading";
                return;
            }
            // Arriving from another scene resets state and lets the master publish immediately.
            if (!wasIsland) { ResetLocal(); RunData.Pending = true; nextWorldPublish = 0; }
            wasIsland = true;
            Room room = PhotonNetwork.CurrentRoom;
            var w = room.CustomProperties[WorldKey] as object[];
            waiting = null;
            // The world property must be [fingerprint, run, start time] naming this run. Otherwise
            // the master republishes it at most once a second with start 0, and Photon applies the
            // write only if the room's run key already equals the selection.
            if (selected == null || w == null || w.Length != 3 || w[1] as string != selected)
            {
                if (Authority && selected != null && Time.unscaledTime >= nextWorldPublish)
                {
                    nextWorldPublish = Time.unscaledTime + 1;
                    room.SetCustomProperties(new Hashtable { { WorldKey, new object[] { fingerprint, selected, 0d } } },
                        new Hashtable { { MapRotation.RunKey, selected } });
                }
                ready = false;
                RunData.Pending = true;
                status = "Waiting for this run's Mivanix world identity";
                return;
            }
            if (!PeerGate.Match(fingerprint, w[0] as string))
            {
                ready = false;
                RunData.Pending = true;
                status = "Mivanix build/settings mismatch with host; install the same Mivanix release and settings";
                return;
            }
            string newEpoch = w[1] as string;
            // The epoch is the run name from the world property; a new one discards admission,
            // readiness, receipts and the last advertisement.
            if (epoch != newEpoch) { epoch = newEpoch; committed = admitted = ready = false; receipts.Clear(); lastAdvertisement = null; }
            // The start time stays 0 until the master stamps it below.
            epochAt = Convert.ToDouble(w[2]);
            // If this PC's map is not ready, the stable count resets, so admission needs three
            // fresh good ticks.
            if (!SoloGenerationPlugin.LocalMapReady) { ready = committed = admitted = false; stable = 0; RunData.Pending = true; }
            if (!admitted)
            {
                frame = Find();
                Transform segment = null;
                if (Singleton<MapHandler>.Instance && MapHandler.CurrentMapSegment != null && MapHandler.CurrentMapSegment.segmentParent)
                    segment = MapHandler.CurrentMapSegment.segmentParent.transform;
                string reason = ""; int pendingMaterials = 0;
                bool assemblyReady = SoloGenerationPlugin.LocalMapReady && AssemblyReadiness.CanAdmit(frame, segment, out reason, out pendingMaterials);
                bool props = modules.Contains("nativeprops");
                bool localReady = assemblyReady && props;
                stable = localReady ? stable + 1 : 0;
                if (stable >= 3)
                {
                    admitted = true;
                    // Captures the admitted pose once; it is not refreshed until a reset clears
                    // admission.
                    admittedPose = Enumerable.Range(0, 16).Select(i => frame.localToWorldMatrix[i]).ToArray();
                    if (pendingMaterials > 0) Debug.LogWarning("Mivanix joined the shared world with " + pendingMaterials + " terrain renderers lacking native PEAK materials; they may look plain.");
                }
                // Conditions are tested in load order, so the message names the earliest unmet
                // requirement.
                status = localReady ? "Confirming matching Mivanix scene"
                    : !SoloGenerationPlugin.LocalMapReady ? "Waiting for this PC's Mivanix map"
                    : !assemblyReady ? "Waiting for Mivanix terrain: " + reason
                    : "Waiting for Mivanix native props";
            }
            bool local = admitted && Healthy();
            float[] ownPose = admittedPose;
            string advertisement = fingerprint + "|" + epoch + "|" + local;
            // The pose is sent but is not part of the comparison key, so it reaches peers only
            // when the fingerprint, epoch or health text changes.
            if (lastAdvertisement != advertisement) { PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PeerKey, new object[] { fingerprint, epoch, local, ownPose } } }); lastAdvertisement = advertisement; }
            Player[] peers = PhotonNetwork.PlayerList.Where(p => !p.IsInactive).ToArray();
            int expected = peers.Length, matched = 0, loaded = 0;
            List<string> names = new List<string>();
            string unhealthy = admitted ? UnhealthyModule() : null;
            string localReason = unhealthy != null ? unhealthy + " stopped working" : admitted ? "still loading Mivanix" : status;
            // Each peer first needs a report, then the same build, then the same epoch (counted as
            // matched), then health and matching placement (counted as loaded). For example, with
            // three peers where one is still loading, matched is 3 and loaded is 2.
            foreach (Player p in peers)
            {
                string name = p.IsLocal ? "this PC" : string.IsNullOrEmpty(p.NickName) ? "player " + p.ActorNumber : p.NickName;
                object[] state = p.CustomProperties[PeerKey] as object[];
                if (state == null || state.Length != 4) { names.Add(name + " (no Mivanix report)"); continue; }
                if (!PeerGate.Match(fingerprint, state[0] as string)) { names.Add(name + " (different Mivanix build or settings)"); continue; }
                if (state[1] as string != epoch) { names.Add(name + " (on another run)"); continue; }
                matched++;
                if (!(state[2] is bool healthy && healthy)) { names.Add(name + (p.IsLocal ? " (" + localReason + ")" : " (still loading Mivanix)")); continue; }
                // Before this PC is admitted, healthy matching peers are neither listed nor
                // counted as loaded.
                if (ownPose == null) continue;
                if (!PeerGate.SamePlacement(ownPose, state[3] as float[])) { names.Add(name + " (Mivanix terrain in a different position)"); continue; }
                loaded++;
            }
            waiting = names.Count == 0 ? null : "waiting for " + string.Join(", ", names);
            // Once every active peer has loaded, the master stamps a start time 0.75 s ahead on
            // the Photon clock, guarded by the run key.
            if (Authority && matched == expected && loaded == expected && epochAt == 0)
                room.SetCustomProperties(new Hashtable { { WorldKey, new object[] { fingerprint, epoch, PhotonNetwork.Time + 0.75 } } }, new Hashtable { { MapRotation.RunKey, selected } });
            ready = PeerGate.StaysReady(committed, expected, matched, loaded, epochAt, PhotonNetwork.Time);
            if (ready && !committed) { committed = true; RunData.Pending = false; Debug.Log("Mivanix multiplayer map committed: " + fingerprint + " seed=" + RunData.Seed + " peers=" + expected); }
            // Once committed, the run stays non-pending on every later tick until a reset clears
            // committed.
            if (committed) RunData.Pending = false;
            status = ready ? "Mivanix multiplayer ready (" + expected + " peers), seed " + RunData.Seed
                : admitted ? "Waiting for matching/loaded peers: " + matched + "/" + expected + " matching, " + loaded + "/" + expected + " loaded (including placement)" : status;
        }
        public static string Emit(string kind, object[] data, bool reliable = true)
        {
            // Offline, the id is "solo:" plus 32 hex digits, and the event is only dispatched
            // locally.
            if (!Online) { string local = "solo:" + Guid.NewGuid().ToString("N"); Dispatch(kind, local, data); return local; }
            if (!instance || !Authority || !Ready) return null;
            // Ids take the form actor:sequence and increase for each emit from this instance.
            string id = PhotonNetwork.LocalPlayer.ActorNumber + ":" + (++instance.sequence);
            // Receive relies on this layout: element 2 is the kind, element 3 the id and element 4
            // the data.
            object[] envelope = new object[] { Magic, Epoch, kind, id, data };
            // Sent to others only; the sender dispatches its own copy below.
            PhotonNetwork.RaiseEvent(EventCode, envelope, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
            instance.receipts.Take(id); // the host applies locally already; an echo after reconnect must not duplicate
            Dispatch(kind, id, data); return id;
        }
        private static void Dispatch(string kind, string id, object[] data)
        {
            // Copying the delegate first means unsubscribing during dispatch cannot affect this
            // pass, and each handler's exception is logged without stopping the rest.
            Action<string, string, object[]> message = Message;
            if (message == null) return;
            foreach (Action<string, string, object[]> handler in message.GetInvocationList())
            {
                try { handler(kind, id, data); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
        private void Receive(EventData ev)
        {
            if (ev.Code != EventCode || !Online) return;
            object[] d = ev.CustomData as object[];
            // Accept gets the sender, the master's actor number, the local epoch and the receipt
            // window; the direct casts below run only after it passes.
            if (!EnvelopeGate.Accept(d, ev.Sender, PhotonNetwork.MasterClient.ActorNumber, epoch, receipts)) return;
            Dispatch((string)d[2], (string)d[3], (object[])d[4]);
        }
        public static Character CharacterFor(int view)
        {
            // Linear search over all characters; returns null when no view id matches.
            return Character.AllCharacters.FirstOrDefault(c => c && c.photonView && c.photonView.ViewID == view);
        }
        public static void Charge(string source, int view, float amount, float delay = 0, long cycle = 0)
        {
            // Online, non-master clients drop charges, and the master sends an absolute Photon
            // time offset by the delay.
            if (Online && !Authority) return;
            Emit("charge", new object[] { source, view, amount, PhotonNetwork.Time + delay, cycle });
        }

        private void Detach()
        {
            if (PhotonNetwork.NetworkingClient != null) PhotonNetwork.NetworkingClient.EventReceived -= Receive;
            if (instance == this) instance = null;
            ready = false;
            // Disabling stops Update, so no further ticks or reports run.
            enabled = false;
        }
        private void OnDestroy() { Detach(); }
    }

    public static class SnapshotCodec
    {
        public static byte[] Pack(string text)
        {
            byte[] v = Encoding.UTF8.GetBytes(text);
            // The limit applies to the raw UTF-8 bytes, up to 65536 of them.
            if (v.Length > 65536) throw new InvalidDataException("Snapshot too large");
            using (MemoryStream output = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after disposing the deflater, which flushes
                // the final block before ToArray.
                using (DeflateStream deflate = new DeflateStream(output, CompressionLevel.Fastest, true))
                    deflate.Write(v, 0, v.Length);
                return output.ToArray();
            }
        }
        public static string Unpack(byte[] data)
        {
            // Packets under 2 bytes or over 65536 bytes are rejected before decompression.
            if (data == null || data.Length < 2 || data.Length > 65536) throw new InvalidDataException("Snapshot packet length");
            using (MemoryStream input = new MemoryStream(data))
            using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[4096]; int read;
                while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The size is checked per 4096-byte chunk, so inflation stops as soon as the
                    // total would pass 65536 bytes.
                    if (output.Length + read > 65536) throw new InvalidDataException("Expanded snapshot too large");
                    output.Write(buffer, 0, read);
                }
                if (output.Length == 0) throw new InvalidDataException("Empty snapshot");
                // The throwing decoder raises an exception on invalid UTF-8 instead of
                // substituting replacement characters.
                return new UTF8Encoding(false, true).GetString(output.ToArray());
            }
        }
    }
}
