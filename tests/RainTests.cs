using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using MilaLioRain;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class RainTests
{
    static Transform Biome => MapHandler.Instance.segments[World.Segment].segmentParent.transform;
    static string Folder => Path.Combine(Application.persistentDataPath, "MilaLioRainTrial");
    static Hashtable Room => PhotonNetwork.CurrentRoom.CustomProperties;
    static object Mine(string key) => PhotonNetwork.LocalPlayer.CustomProperties[key];
    static float Poison(Character c) => c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
    static string SettingsFile(string root) => Session.PluginFile(root, "MilaLioRain", "MilaLioRain.settings.json");

    // The shipped settings with some values changed before the start.
    static Action<string> Settings(params string[] pairs) => root =>
    {
        string json = File.ReadAllText(SettingsFile(root));
        for (int i = 0; i < pairs.Length; i += 2) json = Regex.Replace(json, "\"" + pairs[i] + "\": [^,\\n]+", "\"" + pairs[i] + "\": " + pairs[i + 1]);
        File.WriteAllText(SettingsFile(root), json);
    };
    static readonly Action<string> Quick = Settings("warningSeconds", "0");

    // A solo climb, the rain's warning skipped unless the settings say otherwise.
    static Game Climb(Action<string> prepare = null) => Session.Solo(20, prepare ?? Quick);

    // The local player standing on the biome floor at frame-local (x, z), or lifted above it.
    static Character Player(float x = 0f, float z = 200f, float lift = 0f)
    {
        Vector3 top = Biome.TransformPoint(new Vector3(x, 300f, z));
        float ground = top.y - Physics.RaycastAll(top, Vector3.down, 600f, 1 << World.TerrainLayer, QueryTriggerInteraction.Ignore).Min(h => h.distance);
        return Body.Player(new Vector3(top.x, ground + lift, top.z));
    }

    // Frames of 0.1 s until the log shows the rain's phase, at most 10 s.
    static void Until(Game game, string text) { for (int i = 0; i < 100 && !game.Log.Contains(text); i++) Engine.Frames(1, 0.1f); Assert.Contains(text, game.Log); }

    // The part's own types are only known once the chain loader has loaded it, so they are named in
    // these helpers alone, called after the start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string Protocol() => "0.2.4:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonUtility.ToJson(new RainTrial.Settings())))).Substring(0, 12);
    [MethodImpl(MethodImplOptions.NoInlining)]
    static MonoBehaviour[] Ribbons() => UnityEngine.Object.FindObjectsByType<CloudRibbon>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    // The rain's shelter cache, as 011 finds it: its canopies, and the exposure at two points.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static float[] Shelter(Vector3 under, Vector3 open)
    {
        object rain = Chainloader.PluginInfos[RainTrial.Id].Instance;
        RainGeometry cache = (RainGeometry)typeof(RainTrial).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(RainGeometry)).GetValue(rain);
        return new[] { cache.PreciseCanopies, cache.ExposureAt(under), cache.ExposureAt(open) };
    }

    [Fact]
    public void StartChecksTheSettingsAndAdvertisesTheirProtocol()
    {
        Game game = Session.Start();
        Engine.Frames(1);
        Assert.Equal(Protocol(), Mine("PF_RainTrial"));
        Assert.Contains("[Info   :Mivanix Poison Rain] started: version=1.0.0 poisonPerSecond=0.0100 exposurePolicy=current-position-geometry;", game.Log);
        Assert.DoesNotContain("storm-sky-assets", game.Log);
        Assert.Empty(Directory.GetFiles(Folder));
    }

    [Theory]
    [InlineData(null, null, "FileNotFoundException")]
    [InlineData("poisonPerSecond", "0.5", "Invalid poison rain settings.")]
    [InlineData("cloudLightningMaxSeconds", "2", "Invalid poison rain settings.")]
    public void MissingOrBadSettingsStopTheRainAndSnapshotTheFailure(string key, string value, string reason) => Session.Diagnosed(() =>
    {
        Game game = Session.Start(key == null ? root => File.Delete(SettingsFile(root)) : Settings(key, value));
        Engine.Frames(3);
        Assert.Contains(reason, game.Log.Split('\n').Single(l => l.StartsWith("[Error  :Mivanix Poison Rain]")));
        Assert.DoesNotContain("Mivanix Poison Rain] started:", game.Log);
        string state = File.ReadAllText(Path.Combine(Folder, "rain-state.json"));
        Assert.Contains("\"failed\": true", state);
        Assert.Contains(reason, state);
    });

    [Fact]
    public void RainRunsOnlyInMatchingRoomsAndPublishesWhetherThePlayerIsInTheBiome()
    {
        Game game = Climb();
        Character player = Player();
        Engine.Frames(12, 0.1f);
        Assert.Contains("biome-found: Canopies precise=0 approximate=0 root=Map/Global/prototype-first-ridge", game.Log);
        Assert.Equal(true, Mine("PF_RainInside"));
        Photon.Realtime.Player other = PhotonHost.AddRemotePlayer(2, "Other");
        other.SetCustomProperties(new Hashtable { { "PF_RainTrial", "0.2.4:000000000000" } });
        Engine.Frames(3, 0.1f);
        Assert.Equal(false, Mine("PF_RainInside"));
        other.SetCustomProperties(new Hashtable { { "PF_RainTrial", Mine("PF_RainTrial") } });
        PhotonHost.RemovePlayer(PhotonHost.AddRemotePlayer(3, "Away"), inactive: true);
        Engine.Frames(3, 0.1f);
        Assert.Equal(true, Mine("PF_RainInside"));
        player.transform.position = new Vector3(0f, 100f, 200f);
        Engine.Frames(3, 0.1f);
        Assert.Equal(false, Mine("PF_RainInside"));
    }

    [Fact]
    public void MasterStartsTheWeatherClockWhenAPlayerEntersAndPhasesFollowIt()
    {
        Game game = Climb(Settings("warningSeconds", "1", "wetSeconds", "2", "clearSeconds", "2"));
        Engine.Frames(12, 0.1f);
        Assert.Equal(0.0, Room["PF_RainEpoch"]);
        Player();
        Engine.Frames(2, 0.1f);
        double epoch = (double)Room["PF_RainEpoch"];
        Assert.InRange(epoch - PhotonNetwork.Time, 0.7, 1.001);
        Assert.Contains("weather-start: Automatic rain begins after 1 seconds, then 2 wet / 2 clear.", game.Log);
        Engine.Frames(80, 0.1f);
        Match[] phases = Regex.Matches(game.Log, @"weather-phase: inside=True raining=(\w+) mode=Automatic clock=([\d.]+)").ToArray();
        Assert.Equal(new[] { "False", "True", "False", "True", "False" }, phases.Select(m => m.Groups[1].Value));
        foreach (Match m in phases.Skip(1)) Assert.InRange((double.Parse(m.Groups[2].Value) - epoch) % 2.0, 0.0, 0.25);
    }

    [Fact]
    public void TimedOverridesEndOnTheMasterAndClientsOnlyReadTheClock()
    {
        Game game = Climb();
        Player();
        Until(game, "raining=True mode=Automatic");
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "PF_RainMode", 2 }, { "PF_RainModeUntil", PhotonNetwork.Time + 1.0 } });
        Until(game, "raining=False mode=Timed test clear");
        Until(game, "weather-mode: Timed test override ended; automatic weather resumes after clear interval");
        Assert.Equal(0, Room["PF_RainMode"]);
        Assert.InRange((double)Room["PF_RainEpoch"] - PhotonNetwork.Time, 29.0, 30.001);
        Photon.Realtime.Player host = PhotonHost.AddRemotePlayer(2, "Host");
        host.SetCustomProperties(new Hashtable { { "PF_RainTrial", Mine("PF_RainTrial") }, { "PF_RainInside", true } });
        PhotonHost.SetMaster(host);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "PF_RainEpoch", 0.0 } });
        Engine.Frames(5, 0.1f);
        Assert.Equal(0.0, Room["PF_RainEpoch"]);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "PF_RainEpoch", PhotonNetwork.Time - 1.0 } });
        Engine.Frames(3, 0.1f);
        Assert.EndsWith("raining=True", Regex.Matches(game.Log, @"inside=True raining=\w+").Last().Value);
    }

    [Fact]
    public void RainPoisonsAnExposedPlayerOnlyAfterTheGracePeriod()
    {
        Game game = Climb();
        Character player = Player();
        Until(game, "raining=True");
        Engine.Frames(15, 0.1f);
        Assert.Equal(0f, Poison(player));
        Engine.Frames(45, 0.1f);
        Assert.InRange(Poison(player), 0.036f, 0.044f);
    }

    [Theory]
    [InlineData("summit")]
    [InlineData("roof")]
    public void SheltersKeepTheRainsPoisonOff(string shelter)
    {
        Game game = Climb();
        Character player = Player(lift: shelter == "summit" ? 45f : 0f);
        if (shelter == "roof") new GameObject("Roof") { transform = { position = player.Center + Vector3.up * 3f } }.AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 3f);
        Until(game, "raining=True");
        Engine.Frames(40, 0.1f);
        Assert.Equal(0f, Poison(player));
    }

    [Fact]
    public void RainStreaksAndAudioSurroundThePlayerOnlyWhileItRains()
    {
        Game game = Climb(Settings("warningSeconds", "0", "wetSeconds", "3", "clearSeconds", "3"));
        Character player = Player();
        Until(game, "raining=True");
        Engine.Frames(5, 0.1f);
        ParticleSystem drops = Resources.FindObjectsOfTypeAll<ParticleSystem>().Single(p => p.name == "PF_PoisonRain_Drops");
        Assert.Empty(drops.GetComponentsInChildren<MonoBehaviour>(true));
        ParticleSystem.Particle[] particles = new ParticleSystem.Particle[5000];
        int count = drops.GetParticles(particles);
        Assert.InRange(count, 50, 5000);
        Vector3 center = player.Center;
        Assert.All(particles.Take(count), p =>
        {
            Assert.InRange(p.position.x - center.x, -8f, 8f);
            Assert.InRange(p.position.z - center.z, -8f, 8f);
            Assert.Equal(center.y + 14f, p.position.y, 3);
            Assert.Equal(Vector3.down * 22f, p.velocity);
            Assert.InRange(p.startLifetime, 0.025f, 36f / 22f);
        });
        AudioSource audio = drops.transform.parent.GetComponent<AudioSource>();
        Assert.True(audio.isPlaying);
        Assert.Equal("Au_Ambience_Rain_Heavy", audio.clip.name);
        Assert.InRange(audio.volume, 0.05f, 0.4f);
        Until(game, "raining=False");
        Engine.Frames(1, 0.1f);
        Assert.Equal(0, drops.particleCount);
        Assert.False(audio.isPlaying);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HazeSkyAndLightingAreSwappedInForEachFrameAndRestoredAfter(bool intactStormSky)
    {
        Action<string> settings = Settings("warningSeconds", "0", "hazeFadeSeconds", "0.5", "skyFadeSeconds", "0.5");
        Game game = Climb(intactStormSky ? settings : root => { settings(root); File.AppendAllText(Session.PluginFile(root, "MilaLioRain", "pf-stormsky"), "#\n"); });
        DayNightManager day = new GameObject("DayNight").AddComponent<DayNightManager>();
        day.sun = new GameObject("Sun").AddComponent<Light>();
        day.sun.intensity = 1.2f;
        Material sky = new Material(World.Shader("GD/Lit Clouds Sky", "_SunIntensity", "_cloudscale", "_CloudTightness")) { name = "NativeSky" };
        sky.SetFloat("_SunIntensity", 1f); sky.SetFloat("_cloudscale", 1f);
        RenderSettings.skybox = sky;
        RenderSettings.ambientMode = AmbientMode.Skybox;
        Shader.SetGlobalFloat("_WeatherBlend", 0.1f);
        Shader.SetGlobalFloat("WindFogDensity", 10f);
        Player();
        Until(game, "raining=True");
        Engine.Frames(10, 0.1f);
        float blend = 0, fog = 0, sun = 0; Material shown = null; AmbientMode ambient = default;
        Action<ScriptableRenderContext, Camera[]> look = (context, cameras) =>
        {
            blend = Shader.GetGlobalFloat("_WeatherBlend"); fog = Shader.GetGlobalFloat("WindFogDensity");
            sun = day.sun.intensity; shown = RenderSettings.skybox; ambient = RenderSettings.ambientMode;
        };
        RenderPipelineManager.beginFrameRendering += look;
        try { Engine.Frames(1, 0.1f); } finally { RenderPipelineManager.beginFrameRendering -= look; }
        Assert.Equal(0.75f, blend);
        Assert.Equal(80f, fog);
        Assert.Equal(0f, sun);
        Assert.Equal(AmbientMode.Flat, ambient);
        if (intactStormSky)
        {
            Assert.Equal("MilaLio/StormCloudSky", shown.shader.name);
            Assert.Equal(1f, shown.GetFloat("_SkyBlend"));
        }
        else
        {
            Assert.Contains("storm-sky-assets: System.Exception: Storm sky asset checksum differs", game.Log);
            Assert.Equal("PF_OvercastSky_RuntimeCopy", shown.name);
            Assert.Equal(0f, shown.GetFloat("_SunIntensity"));
            Assert.Equal(0.38f, shown.GetFloat("_cloudscale"), 4);
        }
        Assert.Equal(0.1f, Shader.GetGlobalFloat("_WeatherBlend"));
        Assert.Equal(10f, Shader.GetGlobalFloat("WindFogDensity"));
        Assert.Equal(1.2f, day.sun.intensity);
        Assert.Same(sky, RenderSettings.skybox);
        Assert.Equal(AmbientMode.Skybox, RenderSettings.ambientMode);
    }

    [Fact]
    public void CloudLightningFlashesOverheadWhileThePlayerIsInTheBiome()
    {
        Game game = Climb();
        Camera camera = Camera.main;
        Character player = Player();
        camera.transform.position = player.Center;
        MonoBehaviour[] ribbons = new MonoBehaviour[0];
        for (int i = 0; i < 60 && ribbons.Length == 0; i++) { Engine.Frames(1, 0.1f); ribbons = Ribbons(); }
        Assert.Equal(10, ribbons.Length);
        Transform flash = ribbons[0].transform.parent;
        Assert.StartsWith("PF_CloudLightning_", flash.name);
        Assert.All(ribbons, r => Assert.Same(flash, r.transform.parent));
        Engine.Frames(3, 0.1f);
        Assert.All(ribbons, r => Assert.InRange(r.GetComponent<MeshRenderer>().bounds.center.y - camera.transform.position.y, 100f, 200f));
        Assert.True(RenderSettingsDuringFrame().GetFloat("_FlashStrength") > 0f);
        Engine.Frames(20, 0.1f);
        Assert.False(flash);
        player.transform.position = new Vector3(0f, 100f, 200f);
        Engine.Frames(40, 0.1f);
        Assert.Empty(Ribbons());
    }

    static Material RenderSettingsDuringFrame()
    {
        Material shown = null;
        Action<ScriptableRenderContext, Camera[]> look = (context, cameras) => shown = RenderSettings.skybox;
        RenderPipelineManager.beginFrameRendering += look;
        try { Engine.Frames(1, 0.1f); } finally { RenderPipelineManager.beginFrameRendering -= look; }
        return shown;
    }

    [Fact]
    public void SoloPointsTheShelterCacheAtTheAssembledBiomeAndDiagnosticsRecordTheRain() => Session.Diagnosed(() =>
    {
        Game game = Session.Solo(0, Quick);
        GameObject canopy = World.Node("PF_FoliageCanopy", Biome, new Vector3(20f, 30f, 300f));
        canopy.AddComponent<MeshFilter>().sharedMesh = World.Quad("Canopy", 3f);
        canopy.AddComponent<MeshRenderer>();
        Engine.Frames(20);
        Assert.Contains("Mivanix ready", game.Log);
        Assert.Equal(new[] { 1f, 0f, 1f }, Shelter(Biome.TransformPoint(new Vector3(20f, 25f, 300f)), Biome.TransformPoint(new Vector3(20f, 25f, 310f))));
        Player(20f, 300f);
        Until(game, "raining=True");
        Engine.Frames(12, 0.1f);
        string state = File.ReadAllText(Path.Combine(Folder, "rain-state.json"));
        foreach (string field in new[] { "\"insideCustomBiome\": true", "\"raining\": true", "\"preciseCanopies\": 1", "\"exposure\": 0,", "\"message\": \"Sheltered from rain\"" })
            Assert.Contains(field, state);
        Assert.True(File.Exists(Path.Combine(Folder, "rain-last-active.json")));
        string[] events = File.ReadAllLines(Path.Combine(Folder, "events.tsv")).Select(l => l.Split('\t')[1]).ToArray();
        Assert.Equal(new[] { "started", "biome-found", "haze-configured", "visuals-ready", "weather-start", "weather-phase" }, events);
    });
}
