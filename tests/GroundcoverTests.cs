using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MilaLioGroundcover;
using UnityEngine;
using Xunit;

public class GroundcoverTests
{
    static readonly string[] Native = { "M_Grass_GD 1", "Fern", "Fern Dark purple" };
    static Transform Terrain => MapHandler.Instance.segments[World.Segment].segmentParent.transform.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");
    static Transform Cover => Terrain.parent.Find("PF_Groundcover");

    // The game's foliage materials that the cover copies (World.cs).
    static Material[] Foliage => Resources.FindObjectsOfTypeAll<Material>().Where(m => Native.Contains(m.name)).ToArray();

    // Frames of 0.1 s until the cover is built.
    static Match Built(Game game)
    {
        for (int i = 0; i < 3000 && !game.Log.Contains("Groundcover built"); i++) Engine.Frames(1, 0.1f);
        return Regex.Match(game.Log, @"Groundcover built: (\d+) grass clumps, (\d+) ferns / (\d+) batches");
    }

    [Fact]
    public void CatalogIsReadAtStartAndAgainForEachNewRun()
    {
        Game game = Session.Solo(0);
        Assert.Contains("[Info   :Mivanix Groundcover] Groundcover ready: 600 seeded cosmetic grass/fern candidates", game.Log);
        File.AppendAllText(Path.Combine(Session.Plugins, "Mivanix", "MilaLioGeneratedData", "groundcover-catalog.bin"), "x");
        Engine.Frames(30, 0.1f);
        Assert.Contains("Mivanix ready", game.Log);
        Assert.Contains("Generated data mismatch: groundcover-catalog.bin", game.Log.Split('\n').Single(l => l.StartsWith("[Error  :Mivanix Groundcover]")));
        Assert.Null(Cover);
    }

    [Fact]
    public void FindsTheBiomeTerrainAndCopiesTheNativeFoliageMaterials()
    {
        // One of them is not loaded yet when the map is assembled.
        Session.Solo(0);
        Material[] native = Foliage;
        Material purple = native.Single(m => m.name == "Fern Dark purple");
        purple.name = "Loading";
        Engine.Frames(20);
        Engine.Frames(15, 0.1f);
        Assert.Null(Cover);
        purple.name = "Fern Dark purple";
        Engine.Frames(15, 0.1f);
        Assert.Equal(2, Cover.gameObject.layer);
        Material[] copies = Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name.StartsWith("PF_Groundcover_")).OrderBy(m => m.name).ToArray();
        Assert.Equal(new[] { "PF_Groundcover_0_M_Grass_GD 1", "PF_Groundcover_1_Fern", "PF_Groundcover_2_Fern Dark purple", "PF_Groundcover_3_M_Grass_GD 1" }, copies.Select(m => m.name));
        Assert.All(copies, m => { Assert.False(m.IsKeywordEnabled("_USECLOSEDITHER_ON")); Assert.Equal(0f, m.GetFloat("_Cull")); });
        Assert.Equal(new[] { 0f, 2f, 2f, 0f }, copies.Select(m => m.GetVector("_VertexWindAmount").y));
        Assert.Equal(new Color(.38f, .29f, .45f, .5f), copies[3].GetColor("_TopColor"));
        Assert.Equal(new Color(.2f, .8f, .2f, .5f), copies[0].GetColor("_TopColor"));
        Assert.All(native, m => { Assert.True(m.IsKeywordEnabled("_USECLOSEDITHER_ON")); Assert.Equal(2f, m.GetFloat("_Cull")); Assert.Equal(2f, m.GetVector("_VertexWindAmount").y); });
    }

    [Fact]
    public void BuildsGrassAndFernBatchesOnTheTerrainAcrossFrames()
    {
        Game game = Session.Solo();
        for (int i = 0; i < 30 && !Cover; i++) Engine.Frames(1, 0.1f);
        int early = Cover.GetComponentsInChildren<MeshRenderer>(true).Length;
        Assert.DoesNotContain("Groundcover built", game.Log);
        Match built = Built(game);
        int grass = int.Parse(built.Groups[1].Value), ferns = int.Parse(built.Groups[2].Value);
        Assert.InRange(grass + ferns, 500, 600);
        Assert.InRange(ferns, 150, grass);
        MeshRenderer[] chunks = Cover.GetComponentsInChildren<MeshRenderer>(true);
        Assert.Equal(int.Parse(built.Groups[3].Value), chunks.Length);
        Assert.InRange(early, 0, chunks.Length / 2);
        Assert.InRange(chunks.Length, 100, grass + ferns - 50);
        Assert.All(chunks, c => Assert.Matches(@"^PF_GroundcoverChunk_\d{3}_[0-3]$", c.name));
        Assert.Empty(Cover.GetComponentsInChildren<Collider>(true));
        // Each clump's first vertex is its foot, on the ground.
        foreach (MeshRenderer chunk in chunks.Take(40))
        {
            Vector3 foot = chunk.transform.TransformPoint(chunk.GetComponent<MeshFilter>().sharedMesh.vertices[0]);
            float ground = foot.y + 2f - Physics.RaycastAll(foot + Vector3.up * 2f, Vector3.down, 10f, 1 << World.TerrainLayer, QueryTriggerInteraction.Ignore).Min(h => h.distance);
            Assert.InRange(foot.y - ground, -0.15f, 0.15f);
        }
        Terrain.localPosition = new Vector3(0f, 5f, 0f);
        Engine.Frames(1);
        Assert.Equal(Terrain.localPosition, Cover.localPosition);
    }

    [Fact]
    public void BatchesAreCulledByCameraDistanceAndTheStateIsRecorded()
    {
        Session.Diagnosed(() =>
        {
            Game game = Session.Solo();
            Camera camera = Camera.main;
            camera.transform.position = Terrain.TransformPoint(new Vector3(0f, 5f, 400f));
            Match built = Built(game);
            Engine.Frames(4, 0.1f);
            MeshRenderer[] chunks = Cover.GetComponentsInChildren<MeshRenderer>(true);
            Vector3 eye = camera.transform.position;
            Assert.All(chunks, c => Assert.Equal((c.bounds.ClosestPoint(eye) - eye).magnitude < (c.name.EndsWith("_1") || c.name.EndsWith("_2") ? 120f : 80f), c.enabled));
            Assert.Contains(chunks, c => c.enabled && (c.bounds.ClosestPoint(eye) - eye).magnitude > 80f);
            Assert.Contains(chunks, c => !c.enabled);
            string state = File.ReadAllText(Path.Combine(Application.persistentDataPath, "MilaLioGroundcover", "groundcover-runtime-state.json"));
            foreach (string field in new[] { "\"complete\": true", "\"batches\": " + chunks.Length + ",", "\"activeBatches\": " + chunks.Count(c => c.enabled) + ",", "\"colliders\": 0,", "\"ferns\": " + built.Groups[2].Value + "," })
                Assert.Contains(field, state);
            camera.transform.position += Vector3.up * 500f;
            Engine.Frames(4, 0.1f);
            Assert.DoesNotContain(chunks, c => c.enabled);
        });
    }

    [Theory]
    [InlineData("trailing", "Trailing groundcover data")]
    [InlineData("outside", "Plant placement outside approved bounds")]
    [InlineData("nonfinite", "Nonfinite plant data")]
    [InlineData("index", "Plant mesh index")]
    public void CatalogRejectsMalformedData(string fault, string reason)
    {
        Session.Start();
        byte[] bytes = Session.Data("groundcover-catalog.bin");
        int last = bytes.Length - 36, name = BitConverter.ToInt32(bytes, 16), vertices = BitConverter.ToInt32(bytes, 20 + name);
        switch (fault)
        {
            case "trailing": bytes = bytes.Append((byte)0).ToArray(); break;
            case "outside": BitConverter.TryWriteBytes(bytes.AsSpan(last + 8), 200f); break;
            case "nonfinite": BitConverter.TryWriteBytes(bytes.AsSpan(last + 32), float.NaN); break;
            case "index": BitConverter.TryWriteBytes(bytes.AsSpan(28 + name + vertices * 12 * 4), vertices); break;
        }
        Assert.Equal(reason, Read(bytes));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static string Read(byte[] bytes) => Assert.Throws<InvalidDataException>(() => CoverCatalog.Read(bytes)).Message;
}
