using System.Linq;
using MilaLio;
using MilaLioLightning;
using MilaLioSolo;
using Photon.Pun;
using RenbeBex;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The cave swarms (008) as the chain loader starts it, in the two chambers of cave-bugs.bin (Caves.cs).
public class CaveSwarmTests
{
    public CaveSwarmTests() => Session.Start();

    [Fact]
    public void SwarmCloudsAreBuiltInTheChambersWhenTheTerrainAppearsAndRebuiltForANewRun()
    {
        Caves.Climb(out _);
        Assert.Contains("Generated cave swarms: 12 in 2 chambers, seed=20261214.", Electrical.Log);
        Assert.True(Shader.Find("Mivanix/OwlberryGlow") && Resources.FindObjectsOfTypeAll<Material>().Any(m => m.name == "CaveBugParticles"));
        Assert.Equal(Caves.Catalog.sites.Select(s => s.position), Enumerable.Range(0, 12).Select(i => Caves.Swarm(i).localPosition));
        Transform swarm = Caves.Swarm(2);
        ParticleSystem cloud = swarm.GetComponent<ParticleSystem>();
        ParticleSystemRenderer look = swarm.GetComponent<ParticleSystemRenderer>();
        Assert.True(cloud.particleCount == 144 && look.enabled && look.sharedMaterial.name == "PF_CaveBugParticles_Owned" && look.renderMode == ParticleSystemRenderMode.Billboard);
        Light light = swarm.GetComponent<Light>();
        Assert.True(light.enabled && light.intensity > 3f && light.range > 30f && light.shadows == LightShadows.Soft);
        Assert.Equal(new[] { "DischargeArc", "CloudSpark_0", "CloudSpark_1", "CloudSpark_2", "CloudSpark_3" }, swarm.Cast<Transform>().Select(t => t.name));
        Assert.Contains(swarm.GetComponentsInChildren<ElectricRibbon>(), r => r.enabled && r.name.StartsWith("CloudSpark") && r.positionCount == 7);
        Electrical.Run(5f);
        Assert.True(light.enabled && light.intensity == .28f && light.range == 7f && light.shadows == LightShadows.None);
        Assert.False(Caves.Swarm(11).GetComponent<Light>().enabled);

        RunData.Revision++;
        Electrical.Run(.6f);
        Assert.False(swarm);
        Assert.Equal(2, Electrical.Log.Split("Generated cave swarms: 12").Length - 1);
        Assert.True(Caves.Swarm(2).GetComponent<ParticleSystem>());
    }

    static object[][] Doses => PhotonHost.Sent.Where(e => e.Code == 180).Select(e => (object[])e.Content).Where(c => c[2] as string == "charge").Select(c => (object[])c[4]).ToArray();

    [Fact]
    public void SwarmsDoseNearbyPlayersByTheLocalClockSoloAndThroughTheHostOnlineWithAStrikeOnEveryPeer()
    {
        Character me = Caves.Climb(out _);
        ElectricalModel model = ElectricalTrial.Instance.Model;
        float before = model.Charge;
        Electrical.Run(2f);
        Assert.Equal(before + .1f, model.Charge, 2);
        Assert.Contains("Swarm 2 discharged 5.0 electrical points", Electrical.Log);
        Assert.DoesNotContain("Swarm 9 discharged", Electrical.Log);
        ElectricRibbon arc = Caves.Swarm(2).Find("DischargeArc").GetComponent<ElectricRibbon>();
        Assert.True(arc.enabled && arc.positionCount == 13);

        me = Caves.Climb(out _, online: true);
        int view = me.photonView.ViewID;
        Electrical.Run(2f);
        Assert.Contains(Doses, d => d[0] as string == "swarm:2" && (int)d[1] == view && (float)d[2] == .05f);
        Assert.DoesNotContain(Doses, d => d[0] as string != "swarm:2");
        Assert.True(ElectricalTrial.Instance.Model.Charge >= .05f && Caves.Swarm(2).Find("DischargeArc").GetComponent<ElectricRibbon>().enabled);

        Photon.Realtime.Player host = PhotonHost.AddRemotePlayer(2, "Host");
        PhotonHost.SetMaster(host);
        int sent = Doses.Length;
        arc = Caves.Swarm(9).Find("DischargeArc").GetComponent<ElectricRibbon>();
        Electrical.Run(1.5f);
        Assert.Equal(sent, Doses.Length);
        Assert.False(arc.enabled);
        PhotonHost.Deliver(2, 180, new object[] { "MivanixMP1", SharedWorld.Epoch, "charge", "2:1", new object[] { "swarm:9", view, .05f, PhotonNetwork.Time, 1L } });
        Electrical.Run(.05f);
        Assert.True(arc.enabled);
    }

    [Fact]
    public void TheLightVolumeIsCopiedDarkenedInTheChambersAndSwappedInForEachFrameWithThePersonalLightHandedOver()
    {
        Caves.Climb(out Light personal);
        Texture source = Shader.GetGlobalTexture("_LightMap");
        ComputeShader darken = Resources.FindObjectsOfTypeAll<ComputeShader>().Single(c => c.name == "NativeCaveDarkness(Clone)");
        RenderTexture copy = (RenderTexture)darken.values["_CaveLightMap"];
        Assert.Contains(Graphics.copies, c => c.Key == source && c.Value == copy);
        Assert.True(copy.name == "PF_Cave_NativeLightVolume_Copy" && copy.descriptor.dimension == TextureDimension.Tex3D && copy.descriptor.volumeDepth == 200 && copy.descriptor.enableRandomWrite);
        Assert.Same(source, darken.values["_NativeLightMap"]);
        Assert.Equal(new object[] { .025f, 4f, 12 }, new[] { darken.values["_DarkLevel"], darken.values["_NativeSpacing"], darken.values["_SwarmCount"] });
        Assert.Equal(new[] { 100, 40, 200 }, darken.values["_NativeDimensions"]);
        // Chamber 0 spans voxels 42..76, 1..33, 29..65 with its passages and a voxel of padding; chamber 1 34..72, 2..33, 72..109.
        Assert.Equal(new[] { 0, 5, 5, 10 }, darken.dispatches[0]);
        Assert.Equal(new[] { 0, 5, 4, 10 }, darken.dispatches[1]);
        Assert.Equal(new[] { 34, 2, 72 }, darken.values["_RegionStart"]);
        Assert.Equal(new[] { 39, 32, 38 }, darken.values["_RegionSize"]);
        Vector3 local = Caves.Swarm(2).localPosition;
        // Swarm 2 is bursting: its fill reaches 44 m at the full .16.
        Vector4 reach = ((Vector4[])darken.values["_SwarmSources"])[2], fill = ((Vector4[])darken.values["_SwarmFill"])[2];
        Assert.True(Vector3.Distance(reach, local) < .001f && reach.w > 43.9f && (Vector3)fill == new Vector3(.58f, .66f, 1) && fill.w > .159f);
        int dispatched = darken.dispatches.Count;
        Electrical.Run(.2f);
        Assert.True(darken.dispatches.Count > dispatched);

        object[] Look() => new object[] { Shader.GetGlobalTexture("_LightMap"), Shader.GetGlobalFloat("_AmbienceMin"), personal.enabled, personal.intensity, personal.range, personal.shadows };
        Assert.Equal(new object[] { copy, Mathf.Lerp(.05f, .008f, 1), true, .28f, 7f, LightShadows.None }, Caves.Rendered(Look));
        Assert.Equal(new object[] { source, .05f, false, 2f, 15f, LightShadows.Soft }, Look());
    }

    // What the renderer sees of a light: on, colour, shadows.
    static object Seen(Light l) => (l.enabled, (Vector4)l.color, l.shadows);

    [Fact]
    public void EachFrameShowsOnlyCaveLanternsTintedAndLitFlaresWithTrueLightsThenRestoresThem()
    {
        Caves.Climb(out _);
        Vector3 cave = Caves.Swarm(2).position + Vector3.down * 3;
        Lantern warm = Caves.Lantern("Lantern", cave), faerie = Caves.Lantern("Lantern_Faerie", cave + Vector3.right), outside = Caves.Lantern("Lantern", World.Origin + new Vector3(0, 3, 160));
        Flare flare = Caves.Flare(cave + Vector3.forward, new Color(1, .2f, .1f, .5f));
        Electrical.Run(1.1f);
        Light flareLight = flare.transform.Find("TF_Flare_TrueLight").GetComponent<Light>();
        Renderer[] glows = { warm.lightParticle.GetComponent<Renderer>(), warm.transform.Find("FakeLight").GetComponent<Renderer>(), outside.lightParticle.GetComponent<Renderer>() };
        Light[] lights = { warm.lanternLight, faerie.lanternLight, outside.lanternLight, flareLight };
        object[] before = lights.Select(Seen).ToArray(), seen = Caves.Rendered(() => lights.Select(Seen).Concat(glows.Select(g => (object)g.enabled)).Append(warm.fireParticle.GetComponent<Renderer>().enabled).ToArray());
        Assert.Equal(new object[] { (true, (Vector4)ItemLampAPI.WarmColor, LightShadows.Soft), (true, (Vector4)ItemLampAPI.FaerieColor, LightShadows.Soft), (false, (Vector4)Color.white, LightShadows.Hard), (true, new Vector4(1, .2f, .1f, 1), LightShadows.None), false, false, false, true }, seen);
        Assert.Equal(before, lights.Select(Seen));
        Assert.True(glows.All(g => g.enabled));

        flare.transform.Find("Sparks").GetComponent<ParticleSystem>().Stop();
        Electrical.Run(.05f);
        Assert.False(flareLight.enabled);
    }

    [Fact]
    public void ItemLampsRegisteredByOtherPartsFillTheCaveAndAColdlightMultiplierTintsItCold()
    {
        Caves.Climb(out _);
        Vector3 cave = Caves.Swarm(2).position + Vector3.down * 3;
        Lantern coldlight = Caves.Lantern("Lantern", cave);
        Light berry = World.Node("OwlberryGlow", null, cave + Vector3.right).AddComponent<Light>(), gone = World.Node("OwlberryGlow", null, cave + Vector3.left).AddComponent<Light>();
        berry.color = Color.green; berry.intensity = 2;
        ItemLampAPI.Register(coldlight.lanternLight, 2f);
        ItemLampAPI.RegisterFill(berry);
        ItemLampAPI.RegisterFill(gone);
        Object.Destroy(gone.gameObject);
        Electrical.Run(1.1f);
        ComputeShader darken = Resources.FindObjectsOfTypeAll<ComputeShader>().Single(c => c.name == "NativeCaveDarkness(Clone)");
        Vector4[] Fills() => ((Vector4[])darken.values["_ItemFill"]).Take((int)darken.values["_ItemCount"]).ToArray();
        Assert.Equal(new[] { berry }, ItemLampAPI.FillLights.Where(l => l.name == "OwlberryGlow"));
        Assert.Equal(1.5f, ItemLampAPI.Multiplier(coldlight.lanternLight));
        Assert.Equal(new[] { new Vector4(.6f, .82f, 1, .025f), new Vector4(0, 1, 0, .05f) }, Fills().OrderBy(f => f.w));
        Assert.Equal(ItemLampAPI.ColdColor, Caves.Rendered(() => coldlight.lanternLight.color));

        ItemLampAPI.Remove(coldlight.lanternLight);
        ItemLampAPI.RemoveFill(berry);
        Electrical.Run(1.1f);
        Assert.Equal(new[] { new Vector4(1, .72f, .42f, .025f) }, Fills());
    }

    [Fact]
    public void DiagnosticsReportTheBuiltCavesTheLightCopyAndTheDoses()
    {
        string file = System.IO.Path.Combine(Session.Root, "AppData", "MivanixCave", "cave-bugs-state.json");
        Session.Diagnosed(() =>
        {
            Caves.Climb(out _);
            Electrical.Run(2.1f);
            string state = System.IO.File.ReadAllText(file);
            foreach (string field in new[] { "\"message\": \"Cave swarms: steady glow between illumination bursts\"", "\"seed\": 20261214", "\"clusters\": 12", "\"nativeLightMapCopyReady\": true", "\"personalLightFound\": true", "\"lightFormat\": \"R16G16B16A16_SFloat\"", "\"lightVoxels\": 90159", "\"inside\": true", "\"caveWeight\": 1,", "\"version\": \"1.0.0\"" })
                Assert.Contains(field, state);
            Assert.Matches("\"transfers\": [1-9]", state);
        });
    }

    [Theory]
    [InlineData("{\"darkness\":0.5}", "Cave swarm settings outside supported ranges")]
    [InlineData(null, "FileNotFoundException")]
    [InlineData("bundle", "Cave lighting bundle missing")]
    public void SettingsOutOfTheirRangesOrAMissingFileOrBundleStopThePlugin(string settings, string error)
    {
        Game game = Session.Start(root =>
        {
            if (settings == null) System.IO.File.Delete(Caves.Settings(root));
            else if (settings == "bundle") System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Caves.Settings(root)), "pf-cavebugs"));
            else System.IO.File.WriteAllText(Caves.Settings(root), settings);
        });
        Assert.Contains(error, game.Log);
        Assert.DoesNotContain("Cave swarms ready", game.Log);
        Assert.Equal("Mivanix Cave Swarms", SharedWorld.UnhealthyModule());
    }

    [Fact]
    public void ASwarmCatalogOfAnotherSeedThanTheFreshTerrainStopsThePlugin()
    {
        Caves.Climb(out _);
        RunData.Seed++;
        RunData.Revision++;
        Electrical.Run(.6f);
        Assert.Contains("Swarm seed differs from fresh terrain", Electrical.Log);
        Assert.False(Caves.Swarm(2));
        Assert.Equal("Mivanix Cave Swarms", SharedWorld.UnhealthyModule());
    }

    [Theory]
    [InlineData(13, 0, "Invalid swarm catalog count")]
    [InlineData(12, 1, "Incomplete swarm catalog")]
    public void TheCatalogHoldsNoMoreSwarmsThanTheFillLightSlotsAndNothingAfterTheLastSite(int sites, int trailing, string error)
    {
        byte[] data = Session.Data("cave-bugs.bin");
        byte[] site = data[^44..];
        System.BitConverter.GetBytes(12).CopyTo(site, 0);
        data = data.Concat(sites > 12 ? site : new byte[0]).Concat(new byte[trailing]).ToArray();
        System.BitConverter.GetBytes(sites).CopyTo(data, 320);
        Assert.Equal(error, Assert.ThrowsAny<System.Exception>(() => SwarmCatalog.Read(data)).Message);
    }
}
