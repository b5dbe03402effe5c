using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using MilaLioGeneration;
using MilaLioPools;
using UnityEngine;
using Xunit;

public class PoolsTests
{
    // The part's types come from the plug-in the chain loader loads, so a game is started before a test names them.
    public PoolsTests() => Session.Start();

    static readonly PoolField Catalog = PoolField.Read(Session.Data("pool-catalog.bin"));

    // Feet on the pool bed at a frame point (x, z) of the first pool, which is 1.25 deep at its centre.
    static Vector3 Bed(float x, float z) { Catalog.Query(x, z, out float bottom, out _); return Body.Frame(x, bottom, z); }

    [Fact]
    public void WadingRaisesInWaterByHipOrKneeDepth()
    {
        Session.Solo();
        Character c = Body.Player(Body.Frame(-60, 4.4f, 340));
        float InWater(Vector3 feet) { c.transform.position = feet; c.data.inWater = 0; Engine.Frames(2); return c.data.inWater; }
        Assert.Equal(0f, InWater(Body.Frame(-60, 4.4f, 340)));
        Assert.Equal(0.25f, InWater(Bed(-60, 300)));
        Assert.Equal(0.3f, InWater(Bed(-52, 300)));
        Assert.Equal(0f, InWater(Bed(-60, 300) + Vector3.up * 1.5f));
    }

    [Fact]
    public void WadingHalvesTheLocalCharactersMovementAfterEachReset()
    {
        Session.Solo();
        Character c = Body.Player(Bed(-60, 300));
        Character other = Body.Peer(Bed(-58, 300), 1, bot: true);
        Engine.Frames(2);
        Assert.Equal(0.5f, c.refs.movement.movementModifier);
        Assert.Equal(Mathf.Sqrt(0.5f), c.refs.movement.jumpModifier);
        Assert.False(c.refs.movement.waterFlag);
        Assert.Equal(1f, other.refs.movement.movementModifier);
        c.transform.position = Body.Frame(-60, 4.4f, 340);
        Engine.Frames(2);
        Assert.Equal(1f, c.refs.movement.movementModifier);
    }

    [Fact]
    public void PoolWaterGetsATintedPrivateCopyUntilDisposedAndIsReported()
    {
        Session.Diagnosed(() =>
        {
            Game game = Session.Solo();
            Character c = Body.Player(Bed(-60, 300));
            Material onsen = Resources.FindObjectsOfTypeAll<Material>().Single(m => m.name == "M_Water_Onsen (Instance)");
            Engine.Frames(130);
            MeshRenderer[] pools = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(r => r.name.StartsWith("PF_PoolWater_")).ToArray();
            Assert.Equal(3, pools.Length);
            Material copy = pools[0].sharedMaterial;
            Assert.Equal("PF_PrivateNativePoolWater", copy.name);
            Assert.All(pools, r => Assert.Same(copy, r.sharedMaterial));
            Assert.Equal(new Color(0.86f, 1f, 0.79f, 0.4f), copy.GetColor("_WaterTint"));
            Assert.Equal(0.6f, copy.GetFloat("_FoamDepth"), 5);
            Assert.False(copy.IsKeywordEnabled("_USERADIALMASK_ON"));
            Assert.True(onsen.IsKeywordEnabled("_USERADIALMASK_ON"));
            Assert.Contains("Native animated water: M_Water_Onsen (Instance)", game.Log);
            string state = File.ReadAllText(Path.Combine(Application.persistentDataPath, "MilaLioPools", "pool-runtime-state.json"));
            Assert.Contains("\"nativeWaterReady\": true", state);
            Assert.Contains("\"nativeWaterRenderers\": 3", state);
            Assert.Contains("\"immersion\": 2", state);
            Assert.Contains("\"catalogSha256\": \"" + BitConverter.ToString(System.Security.Cryptography.SHA256.HashData(Session.Data("pool-catalog.bin"))).Replace("-", "") + "\"", state);

            UnityEngine.Object.Destroy(Chainloader.PluginInfos["local.peak.milalio.pools"].Instance);
            Engine.Frames(2);
            Assert.All(pools, r => Assert.Equal("M_Water", r.sharedMaterial.name));
            Assert.False(copy);
        });
    }

    [Fact]
    public void CatalogRejectsWrongTotalsAndTrailingBytesAndQueriesTheCellTriangle()
    {
        byte[] data = Session.Data("pool-catalog.bin");
        byte[] totals = (byte[])data.Clone(); totals[8] = 4;
        Assert.Equal("Pool catalog totals/trailing data", Assert.Throws<InvalidDataException>(() => PoolField.Read(totals)).Message);
        Assert.Equal("Pool catalog totals/trailing data", Assert.Throws<InvalidDataException>(() => PoolField.Read(data.Concat(new byte[4]).ToArray())).Message);
        PoolPatch patch = new PoolPatch { nx = 2, nz = 2, dx = 1, dz = 1, bed = new[] { 0f, 1f, 2f, 3f }, water = new[] { 5f, 6f } };
        Assert.True(patch.Query(0.25f, 0.25f, out float bottom, out float level));
        Assert.Equal((0.75f, 5f), (bottom, level));
        Assert.True(patch.Query(0.75f, 0.75f, out bottom, out level));
        Assert.Equal((2.25f, 6f), (bottom, level));
        Assert.False(patch.Query(1f, 0.5f, out _, out _));
    }
}
