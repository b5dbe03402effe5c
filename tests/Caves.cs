// For the cave swarms (008): climbs beside a swarm, and lanterns and flares as items in the scene.
using System.IO;
using RenbeBex;
using UnityEngine;
using UnityEngine.Rendering;

static class Caves
{
    public static string Settings(string root) => Session.PluginFile(root, "RenbeBex", "RenbeBex.settings.json");
    public static Transform Frame => Lightning.Biome.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");
    public static Transform Swarm(int i) => Frame.Find("PF_ElectricalSwarm_" + i.ToString("D2"));
    public static SwarmCatalog Catalog => SwarmCatalog.Read(Session.Data("cave-bugs.bin"));

    // A climb (solo, or an online room hosted here) with the local player and the main camera beside
    // swarm 2 (the nearest other swarm is more than twice the charge radius away); runs until the
    // lighting has refreshed.
    public static Character Climb(out Light personal, bool online = false)
    {
        Character me = online ? Electrical.Online() : Electrical.Solo();
        personal = me.transform.Find("Scout/Misc/CharacterLight").GetComponent<Light>();
        me.transform.position = Swarm(2).position + new Vector3(1.5f, -2.4f, 0);
        Camera.main.transform.SetParent(me.transform, false);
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
