/*
 * Three independent helpers for the rain effect. StormSkyAssets verifies a file's hash before
 * loading a sky material from it. RainColumnCache stores ground heights on a grid with
 * least-recently-used eviction and caps new lookups per frame through BeginFrame.
 * DiffuseOvercastLighting saves the sun, moon and ambient settings, overrides them with flat
 * light, and puts them back on Restore or Dispose.
 */
using BepInEx;
using ExitGames.Client.Photon;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace MilaLioRain
{
    // Loads the storm sky material from the asset bundle beside the plugin after
    // checking the bundle's SHA-256; any failure is kept in Error.
    public sealed class StormSkyAssets : IDisposable
    {
        public const string ExpectedSha = "D344BDAB4BACD07A2FA479E5DA33C868AD7E57D0D811265047C2E186DFAF1BA1";
        AssetBundle bundle;
        public Material Template { get; private set; }
        public string Error { get; private set; }
        public bool Ready => Template && Template.shader && Template.shader.isSupported;
        public StormSkyAssets()
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
                    typeof(StormSkyAssets).Assembly.Location), "pf-stormsky");
                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // The hex from BitConverter is uppercase with dashes, so removing the dashes
                // matches ExpectedSha's format. The hash is checked before the bundle is loaded.
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") != ExpectedSha)
                        throw new Exception("Storm sky asset checksum differs");
                bundle = AssetBundle.LoadFromFile(path);
                if (!bundle) throw new Exception("Storm sky bundle did not load");
                Template = bundle.LoadAsset<Material>("Assets/milalio/StormSky/StormCloudSky.mat");
                // If this check fails, Template and the bundle can stay set, but Error is filled
                // and Dispose still unloads them.
                if (!Ready || Template.shader.name != "MilaLio/StormCloudSky")
                    throw new Exception("Storm sky shader is unavailable");
            }
            catch (Exception error)
            {
                // The full exception text is kept, including the stack trace.
                Error = error.ToString();
            }
        }
        public void Dispose()
        {
            Template = null;
            // Unload(true) also destroys the assets loaded from the bundle, including Template.
            if (bundle) bundle.Unload(true);
            bundle = null;
        }
    }

    // Caches ground heights per cell with least-recently-used eviction. A miss beyond
    // the per-frame query budget is deferred, so a frame never does more lookups.
    public sealed class RainColumnCache
    {
        public const float CellSize = .75f;
        public const int QueriesPerFrame = 8, Capacity = 8192;
        struct Key : IEquatable<Key>
        {
            public int x, z, y;
            public bool Equals(Key e) => x == e.x && z == e.z && y == e.y;
            public override bool Equals(object other) => other is Key && Equals((Key)other);
            /// <summary>
            /// Each coordinate is multiplied by a large constant and the results are XORed to
            /// spread neighbouring cells.
            /// </summary>
            public override int GetHashCode() => x * 73856093 ^ z * 19349663 ^ y * 83492791;
        }
        /// <summary>
        /// The entry keeps its list node, so a hit moves it to the newest end without searching.
        /// </summary>
        struct Entry { public float height; public LinkedListNode<Key> node; }
        readonly Dictionary<Key, Entry> data = new Dictionary<Key, Entry>();
        readonly LinkedList<Key> order = new LinkedList<Key>();
        int budget;
        public long Hits { get; private set; }
        public long Misses { get; private set; }
        public long Queries { get; private set; }
        public long Deferred { get; private set; }
        public int Count => data.Count;
        /// <summary>
        /// Budget starts at 0, so no queries run until the first BeginFrame call.
        /// </summary>
        public void BeginFrame() { budget = QueriesPerFrame; }
        public void Clear() { data.Clear(); order.Clear(); }
        public bool Get(float x, float z, float y, Func<float, float, float, float> query, out float height)
        {
            // Cells are 0.75 wide in x and z and 32 tall in y. For example, x = -0.1 maps to cell
            // -1, x = 1.6 to cell 2, and y = 70 to band 2.
            Key key = new Key { x = (int)Math.Floor(x / CellSize), z = (int)Math.Floor(z / CellSize),
                                y = (int)Math.Floor(y / 32) };
            Entry entry;
            if (data.TryGetValue(key, out entry))
            {
                Hits++;
                // The list runs from oldest at the front to newest at the back.
                order.Remove(entry.node);
                order.AddLast(entry.node);
                height = entry.height;
                return true;
            }
            Misses++;
            // A deferred miss caches nothing and returns false with height 0, so the caller must
            // ask again in a later frame.
            if (budget <= 0)
            {
                Deferred++;
                height = 0;
                return false;
            }
            budget--;
            Queries++;
            // The query samples the cell center and the band's bottom. Cell 2 gives 1.875, and
            // band 2 gives 64.
            height = query((key.x + .5f) * CellSize, (key.z + .5f) * CellSize, key.y * 32);
            // Evicting before adding keeps Count at most Capacity.
            if (data.Count >= Capacity)
            {
                LinkedListNode<Key> oldest = order.First;
                data.Remove(oldest.Value);
                order.RemoveFirst();
            }
            data.Add(key, new Entry { height = height, node = order.AddLast(key) });
            return true;
        }
    }

    // Turns off sun and moon light and sets a flat overcast ambient scaled by daylight;
    // Restore puts the saved lights and ambient settings back.
    public sealed class DiffuseOvercastLighting : IDisposable
    {
        Light sun, moon;
        float sunIntensity, moonIntensity, ambientIntensity;
        UnityEngine.Rendering.AmbientMode mode;
        Color ambient;
        UnityEngine.Rendering.SphericalHarmonicsL2 probe;
        bool applied;
        public bool Applied => applied;
        public float Daylight { get; private set; }
        public Color Diffuse { get; private set; }
        public void Apply(Light sunLight, Light moonLight, float daylight)
        {
            // Restoring first means a repeated Apply saves the original settings, not this class's
            // overrides.
            Restore();
            sun = sunLight; moon = moonLight;
            sunIntensity = sun ? sun.intensity : 0; moonIntensity = moon ? moon.intensity : 0;
            mode = RenderSettings.ambientMode; ambient = RenderSettings.ambientLight;
            ambientIntensity = RenderSettings.ambientIntensity; probe = RenderSettings.ambientProbe;
            applied = true;
            Daylight = Mathf.Clamp01(daylight);
            // At daylight 0 the color is scaled by 0.65 to (0.403, 0.429, 0.468), and at 1 it is
            // the base color. Multiplying a Color scales its alpha too, so alpha is reset to 1.
            Color diffuse = new Color(.62f, .66f, .72f) * Mathf.Lerp(.65f, 1, Daylight);
            diffuse.a = 1;
            Diffuse = diffuse;
            if (sun) sun.intensity = 0;
            if (moon) moon.intensity = 0;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = Diffuse;
            RenderSettings.ambientIntensity = 1;
            // The probe gets the same flat color, so objects lit through ambient probes match the
            // flat ambient light.
            var harmonics = new UnityEngine.Rendering.SphericalHarmonicsL2();
            harmonics.AddAmbientLight(Diffuse);
            RenderSettings.ambientProbe = harmonics;
        }
        public void Restore()
        {
            // Restore does nothing unless Apply ran, so calling it or Dispose twice is harmless.
            if (!applied) return;
            applied = false;
            if (sun) sun.intensity = sunIntensity;
            if (moon) moon.intensity = moonIntensity;
            RenderSettings.ambientMode = mode;
            RenderSettings.ambientLight = ambient;
            RenderSettings.ambientIntensity = ambientIntensity;
            RenderSettings.ambientProbe = probe;
            sun = moon = null;
        }
        public void Dispose() => Restore();
    }
}
