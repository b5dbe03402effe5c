/*
 * Runs a poison rain weather trial inside one map segment of the WilIsland scene, as a BepInEx
 * plugin. Update polls once per second for the segment and builds the rain visuals. Every 0.2 s it
 * decides whether the local character is inside the segment, reads the shared weather clock from
 * Photon room properties, works out sky exposure and adds poison. LateUpdate drives haze, cloud
 * lightning, audio and per-frame particle emission from the state that sampling left behind. The
 * master client writes the room's epoch, mode and override end. Every player advertises a protocol
 * string built from the settings hash, and nothing counts as rain until all active players match.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Globalization;
using Photon.Pun;
using ExitGames.Client.Photon;

namespace MilaLioRain
{
    [BepInPlugin(RainTrial.Id, "Mivanix Poison Rain", RainTrial.Version)]
    [BepInDependency("local.peak.milalio.solo", "0.5.2")]
    public sealed class RainTrial : BaseUnityPlugin
    {
        public const string Id = "local.peak.milalio.rain";
        public const string Version = "1.0.0";
        /// <summary>
        /// Joined with a hash of the settings to form the protocol string, which peers compare
        /// exactly, so any change here makes players on different builds incompatible.
        /// </summary>
        const string ProtocolVersion = "0.2.4";
        /// <summary>
        /// Matched as an ordinal substring against child names under Map/Global when locating the
        /// segment.
        /// </summary>
        const string RootId = "first-ridge";
        /// <summary>
        /// ProtocolKey and InsideKey are per-player properties; EpochKey, ModeKey and ModeUntilKey
        /// live on the room and are written only by the master client.
        /// </summary>
        const string ProtocolKey = "PF_RainTrial";
        const string InsideKey = "PF_RainInside";
        const string EpochKey = "PF_RainEpoch";
        const string ModeKey = "PF_RainMode";
        const string ModeUntilKey = "PF_RainModeUntil";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only when it still points at this instance.
        /// </summary>
        public static RainTrial Instance;

        /// <summary>
        /// Read from MilaLioRain.settings.json beside the plugin DLL; Awake range-checks every
        /// validated field, and the JSON of the whole object is hashed into the protocol, so
        /// players need identical values for rain to run.
        /// </summary>
        [Serializable]
        public sealed class Settings
        {
            public float poisonPerSecond = 0.01f;
            /// <summary>
            /// wetSeconds and clearSeconds are the lengths of the automatic wet and clear phases,
            /// handed to RainMath with the Photon clock.
            /// </summary>
            public float wetSeconds = 45;
            public float clearSeconds = 30;
            /// <summary>
            /// Delay between the first player entering the segment and the epoch the host
            /// publishes, for example Photon time 1000 with 8 seconds gives epoch 1008.
            /// </summary>
            public float warningSeconds = 8;
            public float contactGraceSeconds = 1.5f;
            /// <summary>
            /// Visual emission rate only; LateUpdate never emits more than 96 drops in one frame
            /// whatever this is set to.
            /// </summary>
            public float dropsPerSecond = 1200;
            /// <summary>
            /// Drops start emissionHeight above the character, anywhere in a square of half-width
            /// rainRadius, and fall at dropSpeed for at most dropTravel metres.
            /// </summary>
            public float rainRadius = 8, dropSpeed = 22, emissionHeight = 14, dropTravel = 36;
            /// <summary>
            /// Particle start size of each streak; Awake keeps it at 0.005 or more.
            /// </summary>
            public float streakWidth = 0.04f;
            public float hazeStrength = 0.75f;
            public float hazeFadeSeconds = 4;
            public float hazeGreenMix = 0.3f;
            public float hazeDensityMultiplier = 1;
            public bool hazeEnabled = true;
            public bool skyEnabled = true;
            public float skyBrightness = 0.55f;
            public float skySaturation = 0.18f;
            public float skyCloudDensity = 0.85f;
            public float skySunDiskMultiplier = 0.1f;
            public float skyFadeSeconds = 4;
            public float skyCloudScale = 0.38f;
            public float skyCloudTightness = 0.46f;
            /// <summary>
            /// Awake requires the maximum to be at least the minimum, since the minimum is used as
            /// the lower bound when validating it.
            /// </summary>
            public float cloudLightningMinSeconds = 3;
            public float cloudLightningMaxSeconds = 6;
            public bool cloudLightningEnabled = true;
            public bool reducedCloudFlashes = false;
        }

        /// <summary>
        /// Snapshot of diagnostics that Report serializes to JSON once per second; JsonUtility
        /// writes only these public fields, and nothing in this class reads the file back.
        /// </summary>
        [Serializable]
        sealed class State
        {
            public double visualCpuMs, maxVisualCpuMs, weatherClock, weatherEpoch, weatherSecondsRemaining, overrideEndsAt;
            public long worldQueries, canopyTriangleTests, visualCacheHits, visualCacheQueries, visualCacheDeferred;
            public int visualCacheColumns;
            public string exposurePolicy;
            public bool stormCloudAssetsReady;
            public string stormCloudAssetsError, cloudLightningMessage;
            public bool cloudLightningReady;
            public int cloudLightningEvents;
            public float cloudLightningNextIn;
            public string utc, version, message, error, nativeRainSource, weatherMode, visibleShader, hazeSource, hazeError, skyShader;
            public bool summitProtected, ready, failed, inRun, insideCustomBiome, raining, visualsReady, roomCompatible;
            public bool particleRendererEnabled, visibleShaderSupported, hazeNativeSource, hazeFailed;
            public bool overcastSkyApplied, overcastSkyMaterialApplied, diffuseOvercastApplied;
            public Color diffuseOvercast;
            public float skyWeight, skyBrightness, skyCloudDensity;
            public Color skyTop, skyMid, skyBottom;
            public float exposure, poison, poisonPerSecond, lastDose, requestedPoison;
            public float hazeWeight, hazeWeatherBlend, hazeDensity;
            public Color hazeTint;
            public int preciseCanopies, approximateCanopies, emittedParticles, liveParticleCount;
        }

        Settings settings;
        RainHaze haze;
        CloudLightning clouds;
        StormSkyAssets stormSky;
        /// <summary>
        /// protocol stays null if Awake fails before computing it; message is the status line
        /// Update rebuilds on each sample.
        /// </summary>
        string folder, protocol, message = "Initializing", sourcePath, error;
        /// <summary>
        /// Instance ID of the last segment seen, so the room weather reset and the biome-found log
        /// happen once for each new segment instance.
        /// </summary>
        int lastSegmentId;

        /// <summary>
        /// segment is the transform holding FloorRoot/RootsTerrain, floor is its FloorRoot and
        /// summit is its CampfireRoot, if it has one.
        /// </summary>
        Transform segment, floor, summit;
        GameObject effects;
        ParticleSystem rain;
        AudioSource audio;
        Material rainMaterial;
        readonly RainGeometry geometry = new RainGeometry();
        readonly System.Random random = new System.Random();
        bool summitProtected;
        /// <summary>
        /// inside means the local character stands in the segment; wet is the cycle phase; active
        /// means inside, wet and not at the summit; lastPublishedInside mirrors the InsideKey value
        /// last sent.
        /// </summary>
        bool ready, failed, inside, wet, active, compatible, lastPublishedInside;
        /// <summary>
        /// mode is 0 automatic, 1 timed rain, 2 timed clear; reportedPhase starts at the outside
        /// value, so no phase log is written until the character first enters.
        /// </summary>
        int mode, emitted, reportedPhase = -1;
        /// <summary>
        /// nextPoll runs on unscaled time, while nextSample and lastSample run on game time;
        /// requestedPoison sums only doses the afflictions component accepted.
        /// </summary>
        float nextPoll, nextSample, nextReport, lastSample, exposure, requestedPoison;
        /// <summary>
        /// Carries fractional drops between frames so low per-frame rates still emit over time.
        /// </summary>
        float emitBudget, lastDose;
        double lastVisualCpuMs, maxVisualCpuMs;
        /// <summary>
        /// epoch is the Photon time the room published for the automatic cycle, with 0 meaning no
        /// cycle is running; modeUntil is when a timed override ends.
        /// </summary>
        double epoch, modeUntil;
        Character exposureOwner;
        /// <summary>
        /// Running exposure state that RainMath updates by reference; it is reset to null whenever
        /// the local character object changes.
        /// </summary>
        double? continuousExposure;

        void Awake()
        {
            Instance = this;
            // Snapshots and the event log go to a per-user folder under persistentDataPath, which
            // is created before anything can fail.
            folder = Path.Combine(Application.persistentDataPath, "MilaLioRainTrial");
            Directory.CreateDirectory(folder);
            // Any read, parse or validation error goes to Fail, which leaves ready false so Update
            // and LateUpdate do nothing for the rest of the session.
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Info.Location), "MilaLioRain.settings.json");
                settings = JsonUtility.FromJson<Settings>(Encoding.UTF8.GetString(File.ReadAllBytes(path)));
                // Each value must be finite and inside an inclusive range, and a null result from
                // parsing also fails.
                if (settings == null || !Valid(settings.poisonPerSecond, 0f, 0.1f) || !Valid(settings.wetSeconds, 1f, 600f) ||
                    !Valid(settings.clearSeconds, 1f, 600f) || !Valid(settings.warningSeconds, 0f, 120f) ||
                    !Valid(settings.contactGraceSeconds, 0.1f, 5f) ||
                    !Valid(settings.dropsPerSecond, 1f, 3000f) ||
                    !Valid(settings.rainRadius, 2f, 20f) || !Valid(settings.dropSpeed, 1f, 60f) ||
                    !Valid(settings.emissionHeight, 2f, 40f) || !Valid(settings.dropTravel, 5f, 100f) ||
                    !Valid(settings.streakWidth, 0.005f, 0.2f) || !Valid(settings.hazeStrength, 0f, 1f) ||
                    !Valid(settings.hazeFadeSeconds, 0.1f, 30f) || !Valid(settings.hazeGreenMix, 0f, 1f) ||
                    !Valid(settings.hazeDensityMultiplier, 0.1f, 3f) || !Valid(settings.skyBrightness, 0.2f, 1f) ||
                    !Valid(settings.skySaturation, 0f, 1f) || !Valid(settings.skyCloudDensity, 0f, 1f) ||
                    !Valid(settings.skySunDiskMultiplier, 0f, 1f) || !Valid(settings.skyFadeSeconds, 0.1f, 30f) ||
                    !Valid(settings.skyCloudScale, 0.05f, 2f) || !Valid(settings.skyCloudTightness, 0.05f, 1f) ||
                    !Valid(settings.cloudLightningMinSeconds, 3f, 120f) ||
                    !Valid(settings.cloudLightningMaxSeconds, settings.cloudLightningMinSeconds, 180f))
                    throw new InvalidOperationException("Invalid poison rain settings.");
                // For example "0.2.4:" followed by the first 12 hex digits of the SHA-256 of the
                // settings JSON; one differing field between players gives different strings, and
                // CompatibleRoom then returns false.
                protocol = ProtocolVersion + ":" + Sha(Encoding.UTF8.GetBytes(JsonUtility.ToJson(settings))).Substring(0, 12);
                // Haze errors are only logged through this callback, so a haze failure does not
                // stop the rain trial.
                haze = new RainHaze(settings, delegate(System.Exception exception) { Log("haze-disabled", exception.Message); });
                stormSky = new StormSkyAssets();
                // Missing storm sky assets are logged, and the haze then runs without a storm
                // template.
                if (stormSky.Ready) haze.SetStormTemplate(stormSky.Template);
                else Log("storm-sky-assets", stormSky.Error);
                clouds = new CloudLightning(settings);
                ready = true;
                // Starts the dose clock now; Update also clamps delta, so the first sample cannot
                // give a large dose.
                lastSample = Time.time;
                Log("started", "version=" + Version + " poisonPerSecond=" + settings.poisonPerSecond.ToString("F4", CultureInfo.InvariantCulture) + " exposurePolicy=current-position-geometry; native rain gameplay scripts and global wind untouched.");
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }
        /// <summary>
        /// Returns the 64-character uppercase hex digest, with the dashes BitConverter inserts
        /// removed.
        /// </summary>
        static string Sha(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        static bool Valid(float n, float low, float high) { return !float.IsNaN(n) && !float.IsInfinity(n) && n >= low && n <= high; }
        static bool InRun() { return SceneManager.GetSceneByName("WilIsland").isLoaded; }
        /// <summary>
        /// Builds the slash-separated path from the scene root down, used in logs and for matching
        /// native rain objects by path substrings.
        /// </summary>
        static string PathOf(Transform t)
        {
            string value = t.name;
            while (t.parent) { t = t.parent; value = t.name + "/" + value; }
            return value;
        }

        /// <summary>
        /// Unity's bool conversion makes destroyed transforms count as missing, so a segment
        /// unloaded by the game reads as inactive.
        /// </summary>
        bool RootActive => segment && floor && floor.gameObject.activeInHierarchy;
        void Update()
        {
            if (!ready || failed) return;
            try
            {
                // Checked every frame, so the player property is re-sent as soon as it no longer
                // matches, such as after joining a new room.
                Advertise();
                compatible = MilaLioSolo.SharedWorld.Ready && CompatibleRoom();
                // Polls once per unscaled second; BuildVisuals can return without creating
                // anything when the shader or material is missing, so it is retried on each poll
                // until rain exists.
                if (Time.unscaledTime >= nextPoll)
                {
                    nextPoll = Time.unscaledTime + 1;
                    FindRoot();
                    if (!rain && RootActive) BuildVisuals();
                }
                Character local = Character.localCharacter;
                if (Time.time >= nextSample)
                {
                    nextSample = Time.time + .2f;
                    // Clamped to between 0 and 0.3 seconds, so a 2-second hitch yields only 0.3
                    // seconds of dose and a clock that goes backwards yields none.
                    float delta = Mathf.Min(.3f, Mathf.Max(0f, Time.time - lastSample));
                    lastSample = Time.time;
                    // The cheap null and state checks come first, so geometry.OnBiome runs only
                    // for a living local character with ragdoll parts and afflictions while the
                    // segment is active.
                    inside = compatible && local && local.data != null && local.refs != null && local.refs.ragdoll && local.refs.afflictions &&
                             local.refs.ragdoll.partList.Count > 0 && !local.data.dead && RootActive && geometry.OnBiome(local, segment);
                    // Publishing comes first so the host sees its own fresh presence; ReadWeather
                    // then loads epoch and mode, from which wet is derived.
                    PublishInside(); UpdateHostClock(); ReadWeather();
                    wet = RainMath.Wet(PhotonNetwork.Time, epoch, settings.wetSeconds, settings.clearSeconds, mode);
                    // Compares the character's height with the campfire's height in segment-local
                    // space, with a 40-unit threshold passed to RainMath.
                    summitProtected = inside && summit && RainMath.SummitProtected(segment.InverseTransformPoint(local.Center).y, segment.InverseTransformPoint(summit.position).y, 40.0);
                    active = inside && wet && !summitProtected;
                    // -1 outside, 0 inside and dry, 1 inside and raining; a log line is written
                    // only when this changes.
                    int phase = inside ? (wet ? 1 : 0) : -1;
                    if (phase != reportedPhase) { reportedPhase = phase; Log("weather-phase", "inside=" + inside + " raining=" + wet + " mode=" + ModeName(mode) + " clock=" + PhotonNetwork.Time.ToString("F3", CultureInfo.InvariantCulture) + " epoch=" + epoch.ToString("F3", CultureInfo.InvariantCulture) + " remaining=" + WeatherRemaining().ToString("F1", CultureInfo.InvariantCulture)); }
                    // No exposure is computed outside the segment or at the summit, which also
                    // keeps the geometry queries off there.
                    exposure = inside && !summitProtected ? geometry.Exposure(local) : 0f;
                    if (exposureOwner != local) { exposureOwner = local; continuousExposure = null; }
                    // The dose depends on the rate, the clamped delta, whether rain is active, the
                    // current exposure and the running exposure state, which the message below
                    // compares with RainMath.PoisonExposureDelay.
                    lastDose = (float)RainMath.ContinuousExposureDose(settings.poisonPerSecond, delta, active, exposure, ref continuousExposure);
                    if (lastDose > 0f && local.refs != null && local.refs.afflictions)
                    {
                        // Only doses that AddStatus reports as applied are added to the
                        // requestedPoison total.
                        bool applied = local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, lastDose);
                        if (applied) requestedPoison += lastDose;
                    }
                    // The first condition that holds picks the status, in order: no run,
                    // mismatched room, inactive segment, outside, summit, dry, sheltered, then
                    // grace period or gaining poison.
                    message = !InRun() ? "Waiting for a run" : (!compatible ? "Waiting for matching rain trial on every player" :
                        (!RootActive ? "Waiting for MilaLio" : (!inside ? "Rain applies inside MilaLio" :
                        (summitProtected ? "Summit - sheltered from poison weather" : (!wet ? (settings.skyEnabled ? "Overcast - no rain" : "Clear weather") :
                        (exposure <= 0f ? "Sheltered from rain" : (continuousExposure < RainMath.PoisonExposureDelay ? "Exposed to poison rain - grace period" : "Exposed to poison rain - gaining poison")))))));
                }
                // Report limits itself to once per second and to when periodic snapshots are
                // enabled.
                Report();
            }
            catch (Exception exception) { Fail(exception); }
        }
        void LateUpdate()
        {
            if (!ready || failed) return;
            // Times all visual work, early returns included; the finally block records the last
            // and the largest values for Report.
            Stopwatch visualTimer = Stopwatch.StartNew();
            try
            {
                Character local = Character.localCharacter;
                // Haze also targets the mist root from the solo plugin, so it can show while the
                // character is outside the segment.
                bool hazeTarget = RootActive && local && InRun() && (inside || MilaLioSolo.MivanixMist.CurrentRoot);
                DayNightManager day = DayNightManager.instance;
                if (haze != null)
                {
                    // Without a day/night manager the sun and moon are null and daylight is taken
                    // as 1.
                    haze.ConfigureLighting(day ? day.sun : null, day ? day.moon : null, day ? MilaLioSolo.MivanixDayNight.Daylight(day.timeOfDay) : 1f);
                    // Same condition as active but computed from this frame's fields, so haze and
                    // drops agree.
                    haze.Tick(hazeTarget, inside && wet && !summitProtected, Time.deltaTime);
                }
                // The cloud lightning runs only inside a compatible, active segment during a run,
                // and only with the sky effect enabled.
                if (clouds != null) clouds.Tick(inside && RootActive && compatible && local && InRun() && settings.skyEnabled, Time.unscaledTime);
                if (haze != null && clouds != null)
                {
                    // Passes the storm cloud time and the lightning glow to the haze; the w
                    // component of the flash vector is always 0.
                    haze.StormCloudTime = Time.unscaledTime;
                    haze.StormFlashStrength = clouds.Glow;
                    Vector3 glowDirection = clouds.GlowDirection;
                    haze.StormFlash = new Vector4(glowDirection.x, glowDirection.y, glowDirection.z, 0f);
                }
                // Whenever rain is not active, drops and audio stop and the budget is cleared, so
                // resuming does not release a stored burst.
                if (!active || !local || !rain)
                {
                    if (rain && rain.isPlaying) rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (audio && audio.isPlaying) audio.Stop();
                    emitBudget = 0;
                    return;
                }
                if (!rain.isPlaying) rain.Play();
                // Particles simulate in world space, so moving this parent does not drag drops
                // already falling; the audio is 2D, so its position does not matter.
                effects.transform.position = local.Center;
                // Starts a new frame on the column cache before this frame's VisualLifetime
                // queries.
                geometry.VisualColumns.BeginFrame();
                // Volume eases toward 0.4 when exposed and 0.12 when sheltered, at a rate of 3 per
                // second.
                if (audio) { if (!audio.isPlaying) audio.Play(); audio.volume = Mathf.Lerp(audio.volume, exposure > 0f ? .4f : .12f, Time.deltaTime * 3f); }
                // At 1200 drops per second and 60 fps the budget grows by 20 a frame and the 0.04
                // remainder carries over; at 5 fps it grows by 240, 96 are emitted and the carry
                // is capped at 96.
                emitBudget += settings.dropsPerSecond * Time.deltaTime;
                int count = Mathf.Min(96, (int)emitBudget); emitBudget = Mathf.Min(96f, emitBudget - count);
                for (int i = 0; i < count; i++)
                {
                    Vector3 start = local.Center + new Vector3(((float)random.NextDouble() * 2f - 1f) * settings.rainRadius, settings.emissionHeight, ((float)random.NextDouble() * 2f - 1f) * settings.rainRadius);
                    float lifetime;
                    // The geometry sets how long a drop lives over dropTravel at dropSpeed; a
                    // false result skips the drop, though it still used up budget.
                    if (!geometry.VisualLifetime(start, settings.dropTravel, settings.dropSpeed, out lifetime)) continue;
                    if (lifetime < .025f) continue;
                    // Gravity is off and start speed is zero, so each drop moves at exactly this
                    // downward velocity and covers dropSpeed times lifetime.
                    ParticleSystem.EmitParams p = new ParticleSystem.EmitParams { position = start, velocity = Vector3.down * settings.dropSpeed, startLifetime = lifetime, startSize = settings.streakWidth, startColor = new Color(.78f, .94f, .80f, .85f) };
                    rain.Emit(p, 1); emitted++;
                }
            }
            catch (Exception e) { Fail(e); }
            finally
            {
                visualTimer.Stop();
                lastVisualCpuMs = visualTimer.Elapsed.TotalMilliseconds;
                maxVisualCpuMs = Math.Max(maxVisualCpuMs, lastVisualCpuMs);
            }
        }
        void FindRoot()
        {
            // Outside a run all segment references and flags are cleared, so the next run searches
            // again from scratch.
            if (!InRun()) { segment = null; floor = null; summit = null; summitProtected = false; geometry.SetRoot(null); inside = false; active = false; return; }
            // Once found, only the geometry root is refreshed: it stays null while the floor is
            // inactive.
            if (segment && floor) { geometry.SetRoot(floor && floor.gameObject.activeInHierarchy ? segment : null); return; }
            // Searches the WilIsland root object named Map and then its Global child; if either is
            // missing, the search is retried on the next poll.
            UnityEngine.SceneManagement.Scene s = SceneManager.GetSceneByName("WilIsland"); GameObject[] roots = s.GetRootGameObjects();
            GameObject map = roots.FirstOrDefault(g => g.name == "Map"); if (!map) return;
            Transform global = map.transform.Find("Global"); if (!global) return;
            foreach (Transform candidate in global)
            {
                if (candidate.name.IndexOf(RootId, StringComparison.Ordinal) < 0) continue;
                // The candidate itself or its first descendant, inactive ones included, that has
                // FloorRoot/RootsTerrain becomes the segment.
                Transform instance = candidate.Find("FloorRoot/RootsTerrain") ? candidate : candidate.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.Find("FloorRoot/RootsTerrain"));
                if (!instance) continue;
                segment = instance; floor = segment.Find("FloorRoot"); summit = segment.Find("CampfireRoot"); geometry.SetRoot(floor && floor.gameObject.activeInHierarchy ? segment : null);
                // A new segment instance resets the room to automatic weather with epoch 0, on the
                // master client only, and logs the canopy counts.
                if (lastSegmentId != segment.GetInstanceID())
                {
                    lastSegmentId = segment.GetInstanceID();
                    // A new segment resets the room weather to automatic with no running clock.
                    if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { EpochKey, 0.0 }, { ModeKey, 0 }, { ModeUntilKey, 0.0 } });
                    Log("biome-found", "Canopies precise=" + geometry.PreciseCanopies + " approximate=" + geometry.ApproximateCanopies + " root=" + PathOf(segment));
                }
                // The first matching candidate wins and the search stops.
                return;
            }
        }
        void Advertise()
        {
            if (PhotonNetwork.LocalPlayer == null) return;
            // Also publishes InsideKey false and resets lastPublishedInside, so PublishInside
            // sends true again once the character is inside.
            if (PhotonNetwork.LocalPlayer.CustomProperties[ProtocolKey] as string != protocol)
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { ProtocolKey, protocol }, { InsideKey, false } });
                lastPublishedInside = false;
            }
        }
        bool CompatibleRoom()
        {
            // The local player is in PlayerList too, so its own advertised protocol must match as
            // well.
            if (!PhotonNetwork.InRoom) return false;
            // Inactive slots can require dozens of seconds to disappear, so they must not veto rain.
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList.Where(x => !x.IsInactive))
            {
                if (p.CustomProperties[ProtocolKey] as string != protocol) return false;
            }
            return true;
        }
        void PublishInside()
        {
            // Sends only on change, which keeps property traffic to one update per entry or exit.
            if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null && inside != lastPublishedInside)
            {
                lastPublishedInside = inside;
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { InsideKey, inside } });
            }
        }
        int ReadMode()
        {
            // A missing or non-int value reads as mode 0, automatic.
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties[ModeKey] is int value ? value : 0;
        }
        void UpdateHostClock()
        {
            // Only the master client of a compatible room writes the weather properties; other
            // clients just read them.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !compatible) return;
            int requestedMode = ReadMode();
            double until = PhotonNetwork.CurrentRoom.CustomProperties[ModeUntilKey] is double value ? value : 0.0;
            // When a timed override has ended, the mode is cleared and the epoch is pushed
            // clearSeconds into the future, so automatic weather starts with a clear interval.
            if (RainMath.OverrideExpired(PhotonNetwork.Time, requestedMode, until))
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { ModeKey, 0 }, { ModeUntilKey, 0.0 }, { EpochKey, PhotonNetwork.Time + settings.clearSeconds } });
                Log("weather-mode", "Timed test override ended; automatic weather resumes after clear interval");
            }
            double currentEpoch = PhotonNetwork.CurrentRoom.CustomProperties[EpochKey] is double epochValue ? epochValue : 0.0;
            // While the segment is inactive the epoch is reset to 0, so the warning delay runs
            // again when someone next enters.
            if (!RootActive)
            {
                if (currentEpoch != 0.0) PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { EpochKey, 0.0 } });
                return;
            }
            // Presence is the host's own inside flag or any player's InsideKey; unlike
            // CompatibleRoom, inactive players are not filtered out here.
            bool presence = inside || PhotonNetwork.PlayerList.Any(p => p.CustomProperties[InsideKey] is bool playerInside && playerInside);
            // The epoch is set only when none is running, so later entries do not restart the
            // cycle.
            if (currentEpoch == 0.0 && presence)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { EpochKey, PhotonNetwork.Time + settings.warningSeconds } });
                Log("weather-start", "Automatic rain begins after " + settings.warningSeconds + " seconds, then " + settings.wetSeconds + " wet / " + settings.clearSeconds + " clear.");
            }
        }

        void ReadWeather()
        {
            // Every client reads the same room values and compares them with the shared Photon
            // time, so all players see the same wet phase.
            mode = ReadMode();
            modeUntil = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties[ModeUntilKey] is double untilValue ? untilValue : 0.0;
            epoch = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties[EpochKey] is double value ? value : 0.0;
        }
        double WeatherRemaining() => RainMath.Remaining(PhotonNetwork.Time, epoch, settings.wetSeconds, settings.clearSeconds, mode, modeUntil);
        /// <summary>
        /// Used only for logs and the snapshot; unknown values are labelled Automatic, although
        /// ReadMode passes the raw value on to RainMath.
        /// </summary>
        static string ModeName(int value)
        {
            switch (value)
            {
                case 0: return "Automatic";
                case 1: return "Timed test rain";
                case 2: return "Timed test clear";
                default: return "Automatic";
            }
        }
        void BuildVisuals()
        {
            // Prefers the native particle system whose path contains RainStorm/ and Tropics,
            // otherwise any material whose name starts with M_VFX_Rain.
            ParticleSystem source = Resources.FindObjectsOfTypeAll<ParticleSystem>().FirstOrDefault(p => p && PathOf(p.transform).Contains("RainStorm/") && PathOf(p.transform).IndexOf("Tropics", StringComparison.OrdinalIgnoreCase) >= 0);
            Material sourceMaterial = source ? source.GetComponent<ParticleSystemRenderer>().sharedMaterial : Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m && m.name.StartsWith("M_VFX_Rain", StringComparison.OrdinalIgnoreCase));
            Shader visibleShader = Shader.Find("FirstRidge/CampfireParticle") ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s && s.name == "FirstRidge/CampfireParticle");
            // Returns before changing any state, so rain stays null and Update tries again on the
            // next poll.
            if (!visibleShader || !visibleShader.isSupported || !sourceMaterial) return;
            // The fog config of the native storm, if found, configures the haze.
            FogConfig realFog = source ? source.GetComponentInParent<FogConfig>(true) : Resources.FindObjectsOfTypeAll<FogConfig>().FirstOrDefault(f => f && PathOf(f.transform).Contains("RainStorm") && PathOf(f.transform).Contains("Tropics"));
            if (haze != null) haze.Configure(realFog);
            Log("haze-configured", "source=" + (haze != null ? haze.Source : "none") + " native=" + (haze != null && haze.NativeSource) + " strength=" + settings.hazeStrength + " fade=" + settings.hazeFadeSeconds + " greenMix=" + settings.hazeGreenMix + " density=" + (haze != null ? haze.TargetDensity : 0f));
            sourcePath = source ? PathOf(source.transform) : "Native M_VFX_Rain material (particle-template fallback)";
            // The parent stays inactive while the clone is assembled, so cloned scripts do not run
            // before they are removed; DontDestroyOnLoad keeps the visuals across scene loads.
            effects = new GameObject("PF_PoisonRain_Visuals"); effects.SetActive(false); DontDestroyOnLoad(effects);
            GameObject clone = source ? Instantiate(source.gameObject, effects.transform) : new GameObject("PF_PoisonRain_Drops");
            // Without a native source, an empty object with a fresh ParticleSystem is used
            // instead.
            if (!source) { clone.transform.SetParent(effects.transform, false); clone.AddComponent<ParticleSystem>(); }
            clone.name = "PF_PoisonRain_Drops"; clone.layer = 0; clone.tag = "Untagged"; clone.transform.localPosition = Vector3.zero; clone.transform.localRotation = Quaternion.identity; clone.transform.localScale = Vector3.one;
            // Every script from the native object is removed, leaving only the particle system and
            // renderer.
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(behaviour);
            rain = clone.GetComponent<ParticleSystem>(); rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // No autoplay and no built-in emission, speed or gravity: drops appear only through
            // Emit calls in LateUpdate, each with its own velocity and lifetime.
            ParticleSystem.MainModule main = rain.main; main.playOnAwake = false; main.stopAction = ParticleSystemStopAction.None; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World; main.scalingMode = ParticleSystemScalingMode.Local;
            main.startSpeed = 0f; main.startLifetime = 2f; main.startSize = settings.streakWidth; main.maxParticles = 5000; main.gravityModifier = 0f; main.simulationSpeed = 1f;
            // Emission, shape and every motion or over-lifetime module is turned off, so nothing
            // alters the straight falls.
            ParticleSystem.EmissionModule emission = rain.emission; emission.enabled = false; ParticleSystem.ShapeModule shape = rain.shape; shape.enabled = false;
            ParticleSystem.ColorOverLifetimeModule color = rain.colorOverLifetime; color.enabled = false; ParticleSystem.SizeOverLifetimeModule size = rain.sizeOverLifetime; size.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = rain.velocityOverLifetime; velocity.enabled = false;
            ParticleSystem.ForceOverLifetimeModule force = rain.forceOverLifetime; force.enabled = false;
            ParticleSystem.ExternalForcesModule external = rain.externalForces; external.enabled = false;
            ParticleSystem.NoiseModule noise = rain.noise; noise.enabled = false;
            ParticleSystem.LimitVelocityOverLifetimeModule limit = rain.limitVelocityOverLifetime; limit.enabled = false;
            ParticleSystem.InheritVelocityModule inherit = rain.inheritVelocity; inherit.enabled = false;
            ParticleSystem.CollisionModule collision = rain.collision; collision.enabled = false;
            collision.type = ParticleSystemCollisionType.World; collision.mode = ParticleSystemCollisionMode.Collision3D; collision.quality = ParticleSystemCollisionQuality.High;
            collision.collidesWith = ~0; collision.enableDynamicColliders = true; collision.lifetimeLoss = 1f; collision.sendCollisionMessages = true; collision.colliderForce = 0f;
            collision.radiusScale = .025f / settings.streakWidth;
            ParticleSystemRenderer renderer = rain.GetComponent<ParticleSystemRenderer>(); renderer.enabled = true; renderer.forceRenderingOff = false;
            // Stretched billboards are 3 times the width long plus 0.025 of their speed, for
            // example 0.12 plus 0.55 at the default width and 22 m/s.
            renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 3f; renderer.velocityScale = .025f; renderer.cameraVelocityScale = 0f;
            renderer.enableGPUInstancing = false; renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV });
            // A material owned by this plugin and destroyed in OnDestroy, drawn in the transparent
            // render queue.
            rainMaterial = new Material(visibleShader) { name = "PF_PoisonRain_VisibleStreaks" }; rainMaterial.SetColor("_BaseColor", new Color(.85f,.96f,.90f,.85f)); rainMaterial.renderQueue = 3000;
            renderer.sharedMaterial = rainMaterial;
            clone.SetActive(true);
            AudioClip rainSound = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(a => a && a.name == "Au_Ambience_Rain_Heavy");
            // The loop starts at volume 0 and is faded in by LateUpdate.
            if (rainSound) { audio = effects.AddComponent<AudioSource>(); audio.clip = rainSound; audio.loop = true; audio.playOnAwake = false; audio.spatialBlend = 0f; audio.volume = 0f; }
            effects.SetActive(true);
            Log("visuals-ready", "Cloned particle-only source " + sourcePath + "; visibleShader=" + visibleShader.name + "; streakWidth=" + settings.streakWidth + "; native audio=" + (rainSound ? rainSound.name : "not loaded") + "; visual-only particles; exact sky exposure drives poison.");
        }
        void Report()
        {
            // Snapshots are written only while the solo plugin's periodic diagnostics are on; Fail
            // sets nextReport to 0 to force one at once.
            if(!MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots) return;
            if (Time.unscaledTime < nextReport) return;
            nextReport = Time.unscaledTime + 1;
            Character c = Character.localCharacter;
            float poison = c != null && c.refs != null && c.refs.afflictions ? c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) : 0;
            // Each field is guarded against null parts, so a snapshot can be written even after an
            // early failure in Awake.
            string state = JsonUtility.ToJson(new State { weatherClock = PhotonNetwork.Time, weatherEpoch = epoch, weatherSecondsRemaining = settings != null ? WeatherRemaining() : 0, overrideEndsAt = modeUntil, visualCpuMs = lastVisualCpuMs, maxVisualCpuMs = maxVisualCpuMs,
                worldQueries = geometry.WorldQueries, canopyTriangleTests = geometry.TriangleTests,
                visualCacheHits = geometry.VisualColumns.Hits, visualCacheQueries = geometry.VisualColumns.Queries,
                visualCacheDeferred = geometry.VisualColumns.Deferred, visualCacheColumns = geometry.VisualColumns.Count,
                exposurePolicy = "current-position-geometry", utc = DateTime.UtcNow.ToString("O"), version = Version,
                stormCloudAssetsReady = stormSky != null && stormSky.Ready, stormCloudAssetsError = stormSky != null ? stormSky.Error : null,
                cloudLightningMessage = clouds != null ? clouds.Message : null, cloudLightningReady = clouds != null && clouds.Ready,
                cloudLightningEvents = clouds != null ? clouds.Events : 0, cloudLightningNextIn = clouds != null ? clouds.NextIn : 0,
                message = message, error = error, nativeRainSource = sourcePath, hazeSource = haze != null ? haze.Source : null, hazeError = haze != null ? haze.Error : null,
                hazeNativeSource = haze != null && haze.NativeSource, hazeFailed = haze != null && haze.Failed,
                hazeWeight = haze != null ? (float)haze.Weight : 0, hazeWeatherBlend = haze != null ? haze.LastAppliedBlend : 0, hazeDensity = haze != null ? haze.TargetDensity : 0, hazeTint = haze != null ? haze.TargetTint : Color.clear,
                skyShader = haze != null ? haze.SkyShader : null, skyWeight = haze != null ? (float)haze.SkyWeight : 0, skyBrightness = settings != null ? settings.skyBrightness : 0, skyCloudDensity = haze != null ? haze.LastCloudDensity : 0, diffuseOvercastApplied = haze != null && haze.LastDiffuseApplied, diffuseOvercast = haze != null ? haze.LastDiffuse : Color.clear,
                overcastSkyApplied = haze != null && haze.LastSkyApplied, overcastSkyMaterialApplied = haze != null && haze.LastSkyMaterialApplied, skyTop = haze != null ? haze.LastSkyTop : Color.clear, skyMid = haze != null ? haze.LastSkyMid : Color.clear, skyBottom = haze != null ? haze.LastSkyBottom : Color.clear,
                weatherMode = ModeName(mode), visibleShader = rainMaterial && rainMaterial.shader ? rainMaterial.shader.name : null,
                visibleShaderSupported = rainMaterial && rainMaterial.shader && rainMaterial.shader.isSupported,
                particleRendererEnabled = rain && rain.GetComponent<ParticleSystemRenderer>().enabled, liveParticleCount = rain ? rain.particleCount : 0,
                ready = ready, failed = failed, inRun = InRun(), insideCustomBiome = inside, summitProtected = summitProtected, raining = wet, visualsReady = rain, roomCompatible = compatible,
                exposure = exposure, poison = poison, poisonPerSecond = settings != null ? settings.poisonPerSecond : 0, lastDose = lastDose, requestedPoison = requestedPoison,
                preciseCanopies = geometry.PreciseCanopies, approximateCanopies = geometry.ApproximateCanopies, emittedParticles = emitted }, true);
            File.WriteAllText(Path.Combine(folder, "rain-state.json"), state);
            // A second copy is kept only while the segment is active and the character is inside
            // or the mist is present, so it holds the last in-area state.
            if(RootActive && (inside || MilaLioSolo.MivanixMist.CurrentRoot))
                File.WriteAllText(Path.Combine(folder, "rain-last-active.json"), state);
        }
        void Log(string kind, string text)
        {
            // Always goes to the BepInEx log; the TSV line is appended only with diagnostics on,
            // with tabs and newlines flattened so each event stays on one line.
            Logger.LogInfo(kind + ": " + text);
            if(MilaLioSolo.RuntimeDiagnostics.PeriodicSnapshots)
                File.AppendAllText(Path.Combine(folder, "events.tsv"), DateTime.UtcNow.ToString("O") + "\t" + kind + "\t" + text.Replace('\t', ' ').Replace('\n', ' ') + "\n");
        }
        /// <summary>
        /// Sets failed so both update loops stop for good, disposes the helpers, stops drops and
        /// audio, then tries one final snapshot that may not throw.
        /// </summary>
        void Fail(Exception exception) { failed = true; ready = false; active = false; error = exception.ToString(); message = "Rain trial stopped; see rain-state.json"; Logger.LogError(error); if (haze != null) haze.Dispose(); if (clouds != null) clouds.Dispose(); if (stormSky != null) stormSky.Dispose(); if (rain) rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (audio) audio.Stop(); nextReport = 0; try { Report(); } catch { } }
        void OnDestroy()
        {
            // Disposes the helpers, destroys the visuals and the owned material, and tells peers
            // this player is no longer inside.
            if (clouds != null) clouds.Dispose();
            if (haze != null) haze.Dispose();
            if (stormSky != null) stormSky.Dispose();
            ready = false; active = false;
            if (effects) Destroy(effects); if (rainMaterial) Destroy(rainMaterial);
            if (PhotonNetwork.LocalPlayer != null) PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { InsideKey, false } });
            if (Instance == this) Instance = null;
        }
    }
}
