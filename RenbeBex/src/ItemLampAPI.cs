/*
 * Keeps three registries keyed by Unity Light objects: fill lights, per-light tints and per-light
 * scale multipliers. Adding an entry requires a live light, while removing one only needs a
 * non-null reference, so lights that Unity has already destroyed can still be dropped. Tint
 * resolves in three steps: any light scaled above 1 gets the cold colour, otherwise its stored
 * tint, otherwise the warm colour.
 */
using System.Linq;

namespace RenbeBex;

public static class ItemLampAPI
{
    public const float NativeCaveLanternIntensity = 3.2f;
    public const float NativeCaveLanternRange = 36f;
    public static readonly UnityEngine.Color WarmColor = new(1f, .72f, .42f);
    public static readonly UnityEngine.Color FaerieColor = new(.16f, 1f, .4f);
    public static readonly UnityEngine.Color ColdColor = new(.6f, .82f, 1f);
    private static readonly System.Collections.Generic.HashSet<UnityEngine.Light> fills = new();
    private static readonly System.Collections.Generic.Dictionary<UnityEngine.Light, UnityEngine.Color> tints = new();
    private static readonly System.Collections.Generic.Dictionary<UnityEngine.Light, float> multipliers = new();
    /// <summary>
    /// Destroyed lights are left out of the returned array but stay in the set until RemoveFill is
    /// called.
    /// </summary>
    public static UnityEngine.Light[] FillLights => fills.Where(l => l).ToArray();

    public static void RegisterFill(UnityEngine.Light l) { if (l) fills.Add(l); }
    public static void RemoveFill(UnityEngine.Light l) { if (l is not null) fills.Remove(l); }
    /// <summary>
    /// The clamp keeps scales between 1 and 1.5, so 2 is stored as 1.5 and 0.5 as 1.
    /// </summary>
    public static void Register(UnityEngine.Light light, float scale) { if (light) multipliers[light] = UnityEngine.Mathf.Clamp(scale, 1f, 1.5f); }
    public static void Remove(UnityEngine.Light light) { if (light is not null) { multipliers.Remove(light); tints.Remove(light); } }
    public static float Multiplier(UnityEngine.Light light) => light && multipliers.TryGetValue(light, out float m) ? m : 1f;
    public static void SetTint(UnityEngine.Light light, UnityEngine.Color color) { if (light) tints[light] = color; }
    public static void RemoveTint(UnityEngine.Light light) { if (light is not null) tints.Remove(light); }
    /// <summary>
    /// For example, a light registered with scale 1.2 returns ColdColor even if SetTint gave it the
    /// faerie colour.
    /// </summary>
    public static UnityEngine.Color Tint(UnityEngine.Light light) => Multiplier(light) > 1f ? ColdColor : light && tints.TryGetValue(light, out var c) ? c : WarmColor;
}
