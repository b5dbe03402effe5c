using HarmonyLib;
using Photon.Pun;
using PLL.Library;
using UnityEngine;
using Xunit;

public class BiomeEntryTests
{
    static object Field(OrbFogHandler fog, string name) => AccessTools.Field(typeof(OrbFogHandler), name).GetValue(fog);

    // The game's fog: one origin per segment at the segment's root, the sphere, on a networked object.
    [Fact]
    public void FogWaitsUntilThePlayerClimbsPastTheCustomBiomeThresholds()
    {
        Game game = Session.Solo();
        GameObject handler = new GameObject("OrbFogHandler");
        handler.AddComponent<PhotonView>();
        FogSphereOrigin[] origins = new FogSphereOrigin[5];
        for (int i = 0; i < origins.Length; i++)
        {
            origins[i] = World.Node("FogOrigin_" + i, handler.transform).AddComponent<FogSphereOrigin>();
            origins[i].transform.position = MapHandler.Instance.segments[i].segmentParent.transform.position;
        }
        World.Node("FogSphere", handler.transform).AddComponent<FogSphere>();
        OrbFogHandler fog = handler.AddComponent<OrbFogHandler>();
        Character scout = Body.Player(World.Origin + new Vector3(0, 2, 150));
        fog.InitNewSphere(origins[World.Segment - 1]);
        Assert.Equal(0f, Field(fog, "currentStartHeight"));
        fog.InitNewSphere(origins[World.Segment]);
        Engine.Frames(60);
        // 35 % of the way from the fog anchor (height 100, z 1150) to the camp (height 180, z 1800).
        Assert.Equal((128f, 1377.5f), ((float)Field(fog, "currentStartHeight"), (float)Field(fog, "currentStartForward")));
        Assert.False((bool)Field(fog, "isMoving"));
        scout.transform.position = World.Origin + new Vector3(0, 8, 400);
        Engine.Frames(2);
        Assert.True((bool)Field(fog, "isMoving"));
        Assert.Contains("Mivanix mist native start: ", game.Log);
        Assert.Contains("startReason=all living players crossed progress thresholds", game.Log);
    }

    [Fact]
    public void TheRidgeDayNightProfileBecomesTheCachedOvercastCycleUntilTheIslandUnloads()
    {
        Game game = Session.Solo();
        DayNightManager manager = new GameObject("DayNightManager").AddComponent<DayNightManager>();
        DayNightProfile ridge = new DayNightProfile { name = "first-ridgeDayNightProfile" }, beach = new DayNightProfile { name = "BeachDayNightProfile" };
        Color grey = new Color(.5f, .5f, .5f);
        ridge.skyTopGradient.SetKeys(new[] { new GradientColorKey(grey, 0), new GradientColorKey(grey, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
        manager.BlendProfiles(ridge);
        DayNightProfile overcast = manager.currentProfile;
        Assert.Equal("Mivanix_OvercastDayNightCycle", overcast.name);
        Assert.Equal(.06f, overcast.skyTopGradient.Evaluate(0f).r, 4);
        Assert.Equal(grey, overcast.skyTopGradient.Evaluate(.5f));
        Assert.Equal((0f, 1f), (overcast.sunGradient.Evaluate(0f).a, overcast.sunGradient.Evaluate(.5f).a));
        Assert.Equal(grey, ridge.skyTopGradient.Evaluate(0f));
        manager.BlendProfiles(ridge);
        Assert.Same(overcast, manager.currentProfile);
        manager.BlendProfiles(beach);
        Assert.Same(beach, manager.currentProfile);
        Assert.Contains("Mivanix overcast day/night cycle selected: day=1 hour=9", game.Log);
        game.Load("Title", 2);
        Assert.False(overcast);
    }

    [Fact]
    public void TheRidgeTitleIsRenamedAndShownOncePerRun() => Titles(Session.Solo());

    static void Titles(Game game)
    {
        try
        {
            GUIManager gui = GUIManager.instance;
            PllBiomeDefinition ridge = new PllBiomeDefinition { BiomeId = new BiomeIdentifier("prototype/first-ridge"), title = "喵喵" };
            PllBiomeDefinition other = new PllBiomeDefinition { BiomeId = new BiomeIdentifier("prototype/other-ridge"), title = "Other" };
            Assert.Equal(("Mivanix", "Other"), (ridge.DisplayTitle, other.DisplayTitle));
            gui.SetHeroTitle(ridge.DisplayTitle, null, true);
            Assert.Equal("Mivanix", gui.heroTitle);
            gui.SetHeroTitle("Volcano", null, true);
            gui.SetHeroTitle("喵喵", null, true);
            Assert.Equal("Volcano", gui.heroTitle);
            game.Load("WilIsland", 2);
            gui = new GameObject("GUIManager").AddComponent<GUIManager>();
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.SimplifiedChinese;
            Assert.Equal("雷鸣瘴泽", ridge.DisplayTitle);
            gui.SetHeroTitle("喵喵", null, true);
            Assert.Equal("雷鸣瘴泽", gui.heroTitle);
            Assert.Contains("Biome-entry title: 喵喵 -> 雷鸣瘴泽", game.Log);
        }
        finally { LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English; }
    }
}
