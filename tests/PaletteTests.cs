using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using MilaLioSolo;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class PaletteTests
{
    static readonly Color Grey = new Color(.5f, .5f, .5f, .25f), Purple = new Color(.62f, .40f, .76f, .25f);
    static Transform Biome => MapHandler.Instance.segments[World.Segment].segmentParent.transform;
    static Transform Frame => Biome.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");
    static MeshRenderer Piece(string name) => Frame.Find(name).GetComponent<MeshRenderer>();
    static string State(string file) => File.ReadAllText(Path.Combine(Application.persistentDataPath, "MilaLioPalette", file));

    // A solo climb seen by two cameras (the main one and the map's).
    static Material Island(Action<string> prepare = null)
    {
        Session.Solo(0, prepare);
        Material rock = Piece("PF_PoolRaisedGround").sharedMaterial;
        new GameObject("MapCamera").AddComponent<Camera>().depth = 1;
        Engine.Frames(20);
        return rock;
    }

    [Fact]
    public void TerrainTopColourGoesPurpleThroughOneSharedCopyReinstalledBeforeEachCamera()
    {
        Material rock = Island();
        MeshRenderer ground = Piece("PF_PoolRaisedGround");
        Material copy = ground.sharedMaterial;
        Assert.Equal("PF_PurpleTerrain_" + rock.GetInstanceID(), copy.name);
        Assert.Equal((Purple, Grey), (copy.GetColor("_TopColor"), rock.GetColor("_TopColor")));
        Assert.Same(rock.GetTexture("_Texture1"), copy.GetTexture("_Texture1"));
        Assert.All(new[] { Piece("PF_MountainV2_05"), Piece("PF_PoolBankRock_03"), Biome.Find("CampfireRoot/RetainedHybridSummit").GetComponent<MeshRenderer>() }, r => Assert.Same(copy, r.sharedMaterial));
        Assert.Equal("PF_PrivateNativePoolWater", Piece("PF_PoolWater_00").sharedMaterial.name);

        // The game puts its own material back after LateUpdate and after each camera has culled.
        var seen = new System.Collections.Generic.List<Material>();
        Action<ScriptableRenderContext, Camera[]> reset = (context, cameras) => ground.sharedMaterial = rock;
        Camera.CameraCallback look = camera => { seen.Add(ground.sharedMaterial); ground.sharedMaterial = rock; };
        RenderPipelineManager.beginFrameRendering += reset;
        Camera.onPreCull += look;
        try { Engine.Frames(1); }
        finally { RenderPipelineManager.beginFrameRendering -= reset; Camera.onPreCull -= look; }
        Assert.Equal(new[] { copy, copy }, seen);

        // A copy whose top colour was reset is written back.
        copy.SetColor("_TopColor", Color.white);
        Engine.Frames(1);
        Assert.Equal((copy, Purple), (ground.sharedMaterial, copy.GetColor("_TopColor")));
    }

    [Fact]
    public void AmuletStatueRockSlotsTakeAPrivateCopyOfTheNearestTerrainStone()
    {
        Island();
        MeshRenderer mountain = Piece("PF_MountainV2_02");
        Material summit = World.Rock(), stone = World.Rock(), gold = new Material(World.Shader("W/Peak_Metal", "_TopColor")) { name = "Gold" };
        summit.SetTexture("_Texture1", new Texture2D(4, 4) { name = "Summit_Albedo" });
        summit.SetColor("_TopColor", new Color(.3f, .3f, .3f, .75f));
        gold.SetColor("_TopColor", Grey);
        mountain.sharedMaterial = summit;
        GameObject statue = World.Node("TF_NativeAmuletStatue", Biome.Find("FloorRoot")), body = World.Node("Statue", statue.transform);
        statue.transform.position = mountain.bounds.max + Vector3.one;
        body.AddComponent<MeshFilter>().sharedMesh = World.Quad("Statue");
        body.AddComponent<MeshRenderer>().sharedMaterials = new[] { stone, gold };
        Engine.Frames(2, 1f);

        Material[] slots = body.GetComponent<MeshRenderer>().sharedMaterials;
        Assert.Equal(("TF_StatueBiomeStone_Private", "Summit_Albedo", new Color(.62f, .40f, .76f, .75f)), (slots[0].name, slots[0].GetTexture("_Texture1").name, slots[0].GetColor("_TopColor")));
        Assert.Same(gold, slots[1]);
        Assert.Equal((Grey, Grey), (stone.GetColor("_TopColor"), gold.GetColor("_TopColor")));
    }

    [Fact]
    public void OriginalsReturnWhenTheBiomeIsRebuiltOrThePluginStopsAndTheLastActiveStateIsKept()
    {
        Session.Diagnosed(() =>
        {
            Island();
            Engine.Frames(1, 2f);
            Assert.Contains("\"clonedMaterials\": 1", State("palette-last-active.json"));
            Biome.Find("FloorRoot").gameObject.SetActive(false);
            Engine.Frames(1, 2f);
            Assert.Contains("\"floorActive\": false", State("palette-state.json"));
            Assert.Contains("\"floorActive\": true", State("palette-last-active.json"));

            // The level loader builds the biome again: the old copy goes, the new rock gets its own.
            Material old = Piece("PF_PoolRaisedGround").sharedMaterial;
            UnityEngine.Object.Destroy(Biome.parent.parent.gameObject);
            UnityEngine.Object.Destroy(MapHandler.Instance.gameObject);
            Engine.Frames(1);
            World.BuildIsland();
            Material rock = Piece("PF_PoolRaisedGround").sharedMaterial;
            Engine.Frames(1, 2f);
            Assert.False(old);
            Assert.Equal("PF_PurpleTerrain_" + rock.GetInstanceID(), Piece("PF_PoolRaisedGround").sharedMaterial.name);
            Assert.Contains("\"clonedMaterials\": 1", State("palette-state.json"));

            // The plug-in stops: our slots get their originals; a slot the game has changed is left alone.
            Material copy = Piece("PF_PoolRaisedGround").sharedMaterial, own = new Material(rock) { name = "GameRock" };
            Piece("PF_MountainV2_00").sharedMaterial = own;
            UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos["local.peak.milalio.palette"].Instance);
            Engine.Frames(1);
            Assert.Equal((rock, own), (Piece("PF_PoolRaisedGround").sharedMaterial, Piece("PF_MountainV2_00").sharedMaterial));
            Assert.False(copy);
        });
    }

    [Theory]
    [InlineData(null, .62f, null)]
    [InlineData("{\"topColor\":{\"r\":0.1,\"g\":0.2,\"b\":0.3,\"a\":1}}", .1f, null)]
    [InlineData("{\"topColor\":{\"r\":1.5,\"g\":0.2,\"b\":0.3,\"a\":1}}", 0f, "Palette RGB must be within 0..1.")]
    [InlineData("", 0f, "Palette settings missing.")]
    public void SettingsGiveTheTopColourOrStopThePluginWithTheTerrainNative(string json, float red, string error)
    {
        Material rock = Island(root =>
        {
            string file = Session.PluginFile(root, "MilaLioPalette", "MilaLioPalette.settings.json");
            if (json == null) File.Delete(file); else File.WriteAllText(file, json);
        });
        Material ground = Piece("PF_PoolRaisedGround").sharedMaterial;
        if (error == null) Assert.Equal(red, ground.GetColor("_TopColor").r);
        else
        {
            Assert.Same(rock, ground);
            Assert.Contains(error, File.ReadAllText(Path.Combine(Session.Root, "BepInEx", "LogOutput.log")));
            Assert.Equal("Mivanix Terrain Palette", SharedWorld.UnhealthyModule());
        }
    }

    // A biome of the bundle's older layout, without the hybrid frame: FloorRoot/RootsTerrain holds the
    // ground in 40 x 74 tiles, the mountains and the pool bank rocks, reached by the embedded routes.
    [Fact]
    public void WithoutTheHybridFrameTheEmbeddedRoutesBindTilesMatchedByIndexAndName()
    {
        Session.Diagnosed(() =>
        {
            Game game = Session.Start();
            game.Load("WilIsland", 1);
            Material rock = World.Rock();
            Transform biome = World.Node("prototype-first-ridge", World.Node("Global", new GameObject("Map").transform).transform).transform;
            World.Node("CampfireRoot", biome);
            Transform roots = World.Node("RootsTerrain", World.Node("FloorRoot", biome).transform).transform;
            var names = Enumerable.Range(0, 2960).Select(i => $"PF_Tile_{i / 40:D2}_{i % 40:D2}").Concat(Enumerable.Range(0, 8).Select(i => $"PF_MountainV2_{i:D2}")).Concat(Enumerable.Range(0, 6).Select(i => $"PF_PoolBankRock_{i:D2}"));
            foreach (string name in names.Append("PF_Unlisted")) World.Node(name, roots).AddComponent<MeshRenderer>().sharedMaterial = rock;
            roots.GetChild(41).name = "PF_Tile_01_01_Old";
            Engine.Frames(1, 2f);

            Assert.StartsWith("PF_PurpleTerrain_", roots.Find("PF_PoolBankRock_05").GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.Same(rock, roots.GetChild(41).GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Same(rock, roots.Find("PF_Unlisted").GetComponent<MeshRenderer>().sharedMaterial);
            string state = State("palette-state.json");
            Assert.Contains("\"renderers\": 2973", state);
            Assert.Contains("\"unresolvedTargets\": 1", state);
        });
    }
}
