// The game's part for the cave swarms (008): the island's baked light volume as the game's lighting
// publishes it (the _LightMap texture with its grid globals), a main camera, the player's own light
// under Scout/Misc, and lanterns and flares as items in the scene.
using System.IO;
using RenbeBex;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

static class Caves
{
    public static string Settings(string root) => Session.PluginFile(root, "RenbeBex", "RenbeBex.settings.json");
    public static Transform Frame => Lightning.Biome.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");
    public static Transform Swarm(int i) => Frame.Find("PF_ElectricalSwarm_" + i.ToString("D2"));
    public static SwarmCatalog Catalog => SwarmCatalog.Read(World.Data("cave-bugs.bin"));

    // A light volume of 4 m voxels over the whole island (world x -200..200, y 80..240, z 1080..1880).
    public static Texture3D LightMap()
    {
        Texture3D map = new Texture3D(100, 40, 200, GraphicsFormat.R16G16B16A16_SFloat, 1) { name = "LightVolume", wrapMode = TextureWrapMode.Clamp };
        Shader.SetGlobalTexture("_LightMap", map);
        Shader.SetGlobalVector("_GridOffset", new Vector4(-200, 80, 1080, 0));
        Shader.SetGlobalFloat("_RaySpacing", 4f);
        Shader.SetGlobalFloat("_AmbienceMin", .05f);
        return map;
    }

    // A climb (solo, or an online room hosted here) with the local player and the main camera beside
    // swarm 2 (the nearest other swarm is more than twice the charge radius away), the light volume
    // published and the personal light off; runs until the lighting has refreshed.
    public static Character Climb(out Light personal, bool online = false)
    {
        Character me = online ? Electrical.Online() : Electrical.Solo();
        LightMap();
        personal = World.Node("CharacterLight", World.Node("Misc", me.transform.Find("Scout")).transform).AddComponent<Light>();
        personal.intensity = 2f; personal.range = 15f; personal.shadows = LightShadows.Soft; personal.enabled = false;
        me.transform.position = Swarm(2).position + new Vector3(1.5f, -2.4f, 0);
        GameObject camera = new GameObject("MainCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.SetParent(me.transform, false);
        Electrical.Run(1.1f);
        return me;
    }
    // Runs one frame and returns what the look saw while the cameras rendered it.
    public static T Rendered<T>(System.Func<T> look)
    {
        T seen = default;
        System.Action<ScriptableRenderContext, Camera> during = (context, camera) => seen = look();
        RenderPipelineManager.beginCameraRendering += during;
        try { Engine.Frame(); }
        finally { RenderPipelineManager.beginCameraRendering -= during; }
        return seen;
    }

    // A lantern item: its light, the glow particles (with a FakeLight renderer beside them) and the fire.
    public static Lantern Lantern(string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<Item>();
        Lantern lantern = go.AddComponent<Lantern>();
        lantern.lanternLight = World.Node("Light", go.transform).AddComponent<Light>();
        lantern.lanternLight.shadows = LightShadows.Hard;
        lantern.lightParticle = World.Node("Glow", go.transform).AddComponent<ParticleSystem>();
        lantern.fireParticle = World.Node("Fire", go.transform).AddComponent<ParticleSystem>();
        World.Node("FakeLight", go.transform).AddComponent<ParticleSystemRenderer>();
        return lantern;
    }

    // A thrown flare: lit with a colour in its item data, its sparks emitting on the tracker.
    public static Flare Flare(Vector3 at, Color color)
    {
        GameObject go = new GameObject("Flare");
        go.transform.position = at;
        Item item = go.AddComponent<Item>();
        item.data.data[DataEntryKey.Lit] = new BoolItemData { Value = true };
        item.data.data[DataEntryKey.Color] = new ColorItemData { Value = color };
        ParticleSystem sparks = World.Node("Sparks", go.transform).AddComponent<ParticleSystem>();
        sparks.Play();
        go.AddComponent<TrackableNetworkObject>().currentTracker = sparks.transform;
        return go.AddComponent<Flare>();
    }
}
