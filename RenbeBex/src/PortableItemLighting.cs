/*
 * Adds lighting for lanterns and flares found in loaded scenes. Lanterns are tinted through
 * ItemLampAPI. Each flare gets its own child point light, which turns on only while the flare is
 * lit and emitting. Scan matches the tracked state to the current objects, then calls Tick to set
 * each light's on state and colour. Dispose destroys the created light objects and clears the
 * tints this instance set.
 */
using System.Linq;

namespace RenbeBex;

public sealed class PortableItemLighting : System.IDisposable
{
    private readonly System.Collections.Generic.Dictionary<Flare, UnityEngine.Light> flares = new();
    private readonly System.Collections.Generic.HashSet<UnityEngine.Light> tinted = new();
    public UnityEngine.Light[] LanternLights { get; private set; } = new UnityEngine.Light[0];
    public UnityEngine.Light[] FlareLights => flares.Values.Where(l => l).ToArray();
    public int LitFlares { get; private set; }
    public void Scan()
    {
        // FindObjectsOfTypeAll also returns prefabs and assets, so objects whose scene is not
        // valid are filtered out.
        var lamps = UnityEngine.Resources.FindObjectsOfTypeAll<Lantern>().Where(l => l && l.gameObject.scene.IsValid()).ToArray();
        var sources = UnityEngine.Resources.FindObjectsOfTypeAll<Flare>().Where(f => f && f.gameObject.scene.IsValid()).ToArray();
        Scan(lamps, sources);
    }
    public void Scan(Lantern[] lamps, Flare[] sources)
    {
        var live = new System.Collections.Generic.HashSet<UnityEngine.Light>();
        foreach (var lamp in lamps)
        {
            if (!lamp || !lamp.lanternLight) continue;
            var l = lamp.lanternLight;
            live.Add(l);
            var item = lamp.GetComponent<Item>();
            // Lanterns whose Item has this itemID are not given a tint here.
            bool explicitColor = item && item.itemID == 62104;
            if (!explicitColor)
            {
                // A lantern gets the faerie colour when its name starts with "Lantern_Faerie"
                // (ignoring case) or when it has a child named "FaerieLantern"; every other
                // lantern gets the warm colour.
                ItemLampAPI.SetTint(l, lamp.name.StartsWith("Lantern_Faerie", System.StringComparison.OrdinalIgnoreCase) || lamp.transform.Find("FaerieLantern") ? ItemLampAPI.FaerieColor : ItemLampAPI.WarmColor);
                tinted.Add(l);
            }
        }
        // Clears only the tints this instance set on lights that were not found in this scan.
        foreach (var stale in tinted.ToArray()) if (!live.Contains(stale)) { ItemLampAPI.RemoveTint(stale); tinted.Remove(stale); }
        LanternLights = live.ToArray();

        var liveKeys = new System.Collections.Generic.HashSet<Flare>(sources.Where(f => f));
        // Drops entries whose flare was destroyed or was not passed in, and destroys the object
        // holding their light.
        foreach (var pair in flares.ToArray()) if (!pair.Key || !liveKeys.Contains(pair.Key)) { if (pair.Value) UnityEngine.Object.Destroy(pair.Value.gameObject); flares.Remove(pair.Key); }
        foreach (var flare in liveKeys)
        {
            // A flare whose tracked light was destroyed reaches the code below and gets its light
            // rebuilt.
            if (flares.TryGetValue(flare, out var existing) && existing) continue;
            var marker = flare.transform.Find("TF_Flare_TrueLight");
            // Reusing a child that already exists stops repeated scans from stacking duplicate
            // light objects.
            var go = marker ? marker.gameObject : new UnityEngine.GameObject("TF_Flare_TrueLight");
            go.transform.SetParent(flare.transform, false);
            go.transform.localPosition = UnityEngine.Vector3.zero;
            var light = go.GetComponent<UnityEngine.Light>();
            if (!light) light = go.AddComponent<UnityEngine.Light>();
            light.type = UnityEngine.LightType.Point;
            light.range = 9f; light.intensity = 1.2f;
            light.shadows = UnityEngine.LightShadows.None; light.renderMode = UnityEngine.LightRenderMode.ForcePixel;
            // New lights start off so that Tick alone decides whether they shine.
            light.enabled = false;
            flares[flare] = light;
        }
        Tick();
    }
    /// <summary>
    /// Returns false when the item is missing or not lit. The colour starts as the fallback and is
    /// replaced by any stored colour, and the result is true only if every channel is finite and
    /// within 0 to 1; a stored colour of (1.2, 0.5, 0) gives false.
    /// </summary>
    public static bool ReadFlare(Item item, UnityEngine.Color fallback, out UnityEngine.Color color)
    {
        color = fallback;
        if (!item || item.data is null || !item.data.TryGetDataEntry(DataEntryKey.Lit, out BoolItemData lit) || !lit.Value) return false;
        if (item.data.TryGetDataEntry(DataEntryKey.Color, out ColorItemData colorData)) color = colorData.Value;
        return InUnitRange(color.r) && InUnitRange(color.g) && InUnitRange(color.b);
    }
    private static bool InUnitRange(float n) => !float.IsNaN(n) && !float.IsInfinity(n) && n >= 0f && n <= 1f;
    public static bool Emitting(Flare flare)
    {
        if (!flare) return false;
        var tracked = flare.GetComponent<TrackableNetworkObject>();
        var tracker = tracked ? tracked.currentTracker : null;
        // A flare counts as emitting only when its tracker exists, is active and has a particle
        // system that is emitting.
        if (!tracker || !tracker.gameObject.activeInHierarchy) return false;
        var particles = tracker.GetComponent<UnityEngine.ParticleSystem>();
        return particles && particles.isEmitting;
    }
    public void Tick()
    {
        LitFlares = 0;
        foreach (var pair in flares)
        {
            if (!pair.Value) continue;
            var flare = pair.Key;
            UnityEngine.Color color = UnityEngine.Color.white;
            // The flare's own flareColor is the fallback, so a lit flare with no stored colour
            // shines in that colour.
            bool on = flare && flare.gameObject.activeInHierarchy && ReadFlare(flare.GetComponent<Item>(), flare.flareColor, out color) && Emitting(flare);
            pair.Value.enabled = on;
            // Alpha is forced to 1 whatever alpha the stored colour has.
            if (on) { color.a = 1f; pair.Value.color = color; LitFlares++; }
        }
    }
    public void Dispose() { foreach (var pair in flares) if (pair.Value) UnityEngine.Object.Destroy(pair.Value.gameObject); flares.Clear(); foreach (var l in tinted) ItemLampAPI.RemoveTint(l); tinted.Clear(); LanternLights = new UnityEngine.Light[0]; }
}
