using System.Linq;
using MilaLioSolo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class NoticeTests
{
    [Fact]
    public void ModuleStartupFailureIsNoticedOnTheOverlayInAirportAndIslandOnly()
    {
        Game game = Session.Start();
        game.Load("Airport", 2);
        try
        {
            SharedWorld.MarkStartupFailure("Mivanix Pools");
            SharedWorld.MarkStartupFailure("Mivanix Rain");
            Engine.Frames(1);
            Assert.Equal("Mivanix Pools could not start. See BepInEx/LogOutput.log.", Rooms.Notice);
            Text text = Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();
            Canvas canvas = text.transform.parent.GetComponent<Canvas>();
            CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
            Assert.Equal((RenderMode.ScreenSpaceOverlay, 25000, CanvasScaler.ScaleMode.ScaleWithScreenSize, 1920f, .5f), (canvas.renderMode, canvas.sortingOrder, scaler.uiScaleMode, scaler.referenceResolution.x, scaler.matchWidthOrHeight));
            Assert.Equal((21, TextAnchor.UpperRight, "LegacyRuntime.ttf"), (text.fontSize, text.alignment, text.font.name));
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.SimplifiedChinese;
            Engine.Frames(1);
            Assert.Equal("Mivanix Pools 无法启动。详情见 BepInEx/LogOutput.log。", Rooms.Notice);
            Assert.Equal("Microsoft YaHei", Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single().font.name);
            game.Load("Title", 1);
            Assert.Null(Rooms.Notice);
        }
        finally { LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English; }
    }

    [Fact]
    public void StallIsNoticedAfterTwentySecondsInTheBiomeAndClearsOnceAssembled()
    {
        Game game = Session.Solo(0);
        MeshRenderer ground = MapHandler.Instance.segments[World.Segment].segmentParent.transform.Find("FloorRoot/RootsTerrain/PF_HybridTerrain/PF_PoolRaisedGround").GetComponent<MeshRenderer>();
        Material rock = ground.sharedMaterial;
        ground.sharedMaterial = new Material(rock.shader);
        Engine.Frames(19, 1f);
        Assert.Null(Rooms.Notice);
        Engine.Frames(2, 1f);
        const string reason = "the prepared map was not assembled (Prepared layout ready; Waiting for native terrain materials (1 renderers))";
        Assert.Equal("Mivanix 1.0.7 did not finish loading this biome: " + reason + ". The terrain here is incomplete. If this does not clear, return to the Airport, restart PEAK on every PC and try again. Details: BepInEx/LogOutput.log.", Rooms.Notice);
        ground.sharedMaterial = rock;
        Engine.Frames(20);
        Engine.Frames(1, 1f);
        Assert.Null(Rooms.Notice);
        Assert.Contains("Biome load stalled: " + reason, game.Log);
        Assert.Contains("Biome load stall cleared.", game.Log);
    }
}
