/*
 * Schedules and draws overhead lightning flashes while a storm is active. CloudClock decides when
 * a flash fires. CloudLightningModel supplies the seeded path shape and the brightness-over-time
 * curve. CloudLightning turns each firing into a root GameObject holding a main stroke and four
 * branch strokes, and draws each stroke as two CloudRibbon layers. Tick must run every frame: it
 * advances the clock, grows each stroke's visible points, fades their colours, reports the
 * brightest flash as Glow, and destroys flashes that reach Duration. Dispose releases any
 * remaining flashes and the private material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MilaLioRain
{
    /// <summary>
    /// Next of zero means no flash is scheduled. Any inactive step resets it, so the next
    /// activation waits 2.5 s again.
    /// </summary>
    public sealed class CloudClock
    {
        public double Next { get; private set; }
        public int Events { get; private set; }

        // first=2.5 s, then uniform on the requested lower/upper interval
        public bool Step(bool active, double now, double unit, double min, double max)
        {
            if (!active) { Next = 0; return false; }
            // The first active step after a reset schedules the first flash 2.5 s ahead instead of
            // firing at once.
            if (Next == 0) Next = now + 2.5;
            if (now < Next) return false;
            // unit is clamped to 0..1 and maps linearly onto min..max. For example, min 8, max 20
            // and unit 0.25 schedule the next flash 11 s after now.
            Next = now + min + (max - min) * Math.Max(0, Math.Min(1, unit));
            Events++; return true;
        }
    }

    public static class CloudLightningModel
    {
        /// <summary>
        /// Lifetime in seconds of a flash and of each stroke's envelope. Tick destroys a flash at
        /// this age.
        /// </summary>
        public const double Duration = 2.0;
        public struct Point { public float x, y, z;
            public Point(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } }

        // Overhead path of 35 points running sideways across the view.
        public static Point[] Path(int seed)
        {
            var random = new System.Random(seed);
            var result = new Point[35];
            for (int i = 0; i < result.Length; i++)
            {
                // t runs from 0 to 1 over the points, so x spans -105 to 105 sideways. y stays
                // near 150 (±15 sine, ±4.5 noise) and z stays near 155 (±26 sine, ±6.5 noise). The
                // same seed always gives the same jitter.
                double t = i / (double)(result.Length - 1);
                result[i] = new Point(
                    (float)(-105 + 210 * t),
                    (float)(150 + Math.Sin(t * 5.5) * 15 + (random.NextDouble() - .5) * 9),
                    (float)(155 + Math.Sin(t * 4) * 26 + (random.NextDouble() - .5) * 13));
            }
            return result;
        }

        /// <summary>
        /// Fraction of a stroke that is drawn, rising linearly from 0 to 1 over 0.7 s. Negative
        /// ages, which occur while a branch is still delayed, give 0.
        /// </summary>
        public static float Reveal(double age)
        { return (float)Math.Max(0, Math.Min(1, age / .7)); }

        // Brightness over a flash's lifetime; reduced mode caps it at 30%.
        public static float Envelope(double age, bool reduced)
        {
            if (age < 0 || age >= Duration) return 0;
            // Ramps in over 0.1 s and out over the last 0.5 s. For example, age 1.8 gives
            // min(1,18)·min(1,0.4) = 0.4.
            double fade = Math.Min(1, age / .10) * Math.Min(1, (Duration - age) / .50);
            if (reduced) return (float)(fade * .30);
            // A 0.38 baseline, plus a 0.62 Gaussian peak at 0.25 s, plus a 0.48 restrike peak at
            // 1.05 s. The result reaches about 1.0 at the first peak and about 0.86 at the second.
            double body = .38 + .62 * Math.Exp(-Math.Pow((age - .25) / .12, 2))
                + .48 * Math.Exp(-Math.Pow((age - 1.05) / .20, 2));
            return (float)Math.Max(0, Math.Min(1, fade * body));
        }
    }

    public sealed class CloudLightning : IDisposable
    {
        readonly RainTrial.Settings settings;
        readonly CloudClock clock = new CloudClock();
        readonly System.Random random = new System.Random();
        readonly List<Flash> flashes = new List<Flash>();
        Material material;
        /// <summary>
        /// Throttles the shader lookup to once per second while the shader is missing.
        /// </summary>
        float nextFind;
        /// <summary>
        /// Brightest envelope among live flashes this frame, reset to 0 on every Tick.
        /// GlowDirection keeps its last value when Glow is 0.
        /// </summary>
        public float Glow { get; private set; }
        public Vector3 GlowDirection { get; private set; } = Vector3.up;
        /// <summary>
        /// Uses Unity's implicit bool check, so this is true only while the material exists and has
        /// not been destroyed.
        /// </summary>
        public bool Ready { get { return material; } }
        public int Events { get { return clock.Events; } }
        public float NextIn { get; private set; }
        public string Message { get; private set; } = "Waiting for custom storm sky";

        public CloudLightning(RainTrial.Settings s) { settings = s; }

        /// <summary>
        /// Lazily creates the shared material. It tries Shader.Find first, then falls back to a
        /// name match over all loaded shader objects. It returns false while the shader is missing
        /// or unsupported.
        /// </summary>
        bool Ensure(float now)
        {
            if (material) return true;
            if (now < nextFind) return false;
            nextFind = now + 1f;
            Shader shader = Shader.Find("FirstRidge/CampfireParticle") ??
                Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s && s.name ==
                "FirstRidge/CampfireParticle");
            if (!shader || !shader.isSupported) return false;
            material = new Material(shader);
            material.name = "PF_CloudLightning_Private";
            // With HideAndDontSave, Unity won't clean the material up on scene changes, so Dispose
            // destroys it explicitly.
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetColor("_BaseColor", Color.white);
            material.renderQueue = 3100;
            return true;
        }

        public void Tick(bool active, float now)
        {
            Glow = 0;
            // Glow is zeroed before the early returns, so disabled and waiting states report no
            // glow.
            active = active && settings.cloudLightningEnabled;
            if (!active)
            {
                // An inactive step zeroes Next so that re-entry waits 2.5 s again. Clear destroys
                // any flashes still in flight.
                clock.Step(false, now, 0, settings.cloudLightningMinSeconds,
                    settings.cloudLightningMaxSeconds);
                Clear(); NextIn = 0;
                Message = "Outside MilaLio storm sky";
                return;
            }
            Camera camera = Camera.main;
            // While the camera or shader is missing, the clock does not advance and existing
            // flashes are frozen rather than faded.
            if (!camera || !Ensure(now)) { Message = "Waiting for camera and cloud arc shader"; return; }
            if (clock.Step(true, now, random.NextDouble(), settings.cloudLightningMinSeconds,
                settings.cloudLightningMaxSeconds)) Spawn(camera, now);
            NextIn = Mathf.Max(0, (float)clock.Next - now);
            Message = "Cloud lightning ready; automatic overhead flashes";

            // Iterates over a copy because expired flashes are removed inside the loop.
            foreach (Flash flash in flashes.ToArray())
            {
                float age = now - flash.at;
                float glow = CloudLightningModel.Envelope(age, settings.reducedCloudFlashes);
                if (glow > Glow) { Glow = glow; GlowDirection = flash.direction; }
                if (age >= CloudLightningModel.Duration)
                { UnityEngine.Object.Destroy(flash.root); flashes.Remove(flash); continue; }
                foreach (var stroke in flash.strokes)
                {
                    // Branch strokes use their own delayed age. It is negative before they start,
                    // and Envelope returns 0 there, which hides them.
                    float local = age - stroke.delay;
                    float reveal = CloudLightningModel.Reveal(local);
                    float alpha = CloudLightningModel.Envelope(local, settings.reducedCloudFlashes);
                    // Visible point count runs from 2 up to the full path, so each ribbon always
                    // has a segment. For example, a 35-point stroke at reveal 0.5 shows
                    // (int)(0.5·34)+2 = 19 points.
                    int count = Math.Max(2, Math.Min(stroke.path.Length,
                        (int)(reveal * (stroke.path.Length - 1)) + 2));
                    var visible = stroke.path.Take(count).ToArray();
                    for (int i = 0; i < stroke.layers.Length; i++)
                    {
                        var ribbon = stroke.layers[i];
                        ribbon.SetPositions(visible);
                        // Layer 0 is the violet halo and layer 1 the white core. The envelope
                        // scales each layer's base alpha.
                        Color color = i == 0 ? new Color(.67f, .58f, 1, .55f) : new Color(.92f, .95f, 1, .95f);
                        color.a *= alpha;
                        ribbon.startColor = ribbon.endColor = color;
                    }
                }
            }
        }

        void Spawn(Camera camera, float now)
        {
            // Heading is the camera's forward vector flattened to horizontal. When looking almost
            // straight up or down, it falls back to world forward.
            Vector3 direction = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
            if (direction.sqrMagnitude < .1f) direction = Vector3.forward;
            // Random yaw within ±37.5° of that heading.
            direction = Quaternion.AngleAxis((float)(random.NextDouble() - .5) * 75f, Vector3.up) * direction;
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            var flash = new Flash(){ root = new GameObject("PF_CloudLightning_" + clock.Events), at = now,
                direction = (direction * 155f + Vector3.up * 150f).normalized };
            var centerPath = CloudLightningModel.Path(random.Next());
            var mainPath = centerPath
                .Select(p => camera.transform.position + side * p.x + Vector3.up * p.y + direction * p.z).ToArray();
            Add(flash, mainPath, 0, 1);

            // Four side branches, delayed by where they leave the main path.
            for (int branch = 0; branch < 4; branch++)
            {
                // Branches leave the main path at points 6, 12, 18 and 24.
                int index = 6 + branch * 6;
                Vector3 origin = mainPath[index];
                Vector3 end = origin + side * (float)((random.NextDouble() - .5) * 105) +
                    direction * (float)((random.NextDouble() - .5) * 90) +
                    Vector3.up * (float)(random.NextDouble() * 18 - 9);
                var path = new Vector3[12];
                for (int i = 0; i < path.Length; i++)
                {
                    float t = i / (float)(path.Length - 1);
                    // The sine factor makes sideways jitter vanish at both ends. Vertical jitter
                    // of up to ±2 still applies at every point, including the origin.
                    path[i] = Vector3.Lerp(origin, end, t) + side *
                        (float)((random.NextDouble() - .5) * 8) * Mathf.Sin(t * Mathf.PI) +
                        Vector3.up * (float)((random.NextDouble() - .5) * 4);
                }
                // The delay matches Reveal's 0.7 s sweep, so a branch starts about when the main
                // stroke reaches its origin. For example, index 12 gives 12/34·0.7 ≈ 0.247 s. The
                // 0.65 scale narrows branch ribbons.
                Add(flash, path, index / (float)(mainPath.Length - 1) * .7f, .65f);
            }
            flashes.Add(flash);
        }

        sealed class Flash { public GameObject root; public Vector3 direction; public float at;
            public List<Stroke> strokes = new List<Stroke>(); }
        sealed class Stroke { public CloudRibbon[] layers; public Vector3[] path; public float delay; }
        /// <summary>
        /// Creates the two ribbons for a stroke as children of the flash root, sharing the
        /// material. Each ribbon starts clear on the first two points, so nothing shows until Tick
        /// colours it.
        /// </summary>
        void Add(Flash flash, Vector3[] path, float delay, float scale)
        {
            var stroke = new Stroke { path = path, delay = delay, layers = new CloudRibbon[2] };
            for (int layer = 0; layer < 2; layer++)
            {
                var go = new GameObject(layer == 0 ? "VioletArc" : "WhiteCore");
                go.transform.SetParent(flash.root.transform, false);
                var ribbon = go.AddComponent<CloudRibbon>();
                ribbon.sharedMaterial = material;
                ribbon.widthMultiplier = (layer == 0 ? 3.4f : .85f) * scale;
                ribbon.startColor = ribbon.endColor = Color.clear;
                ribbon.sortingOrder = layer;
                ribbon.SetPositions(path.Take(2).ToArray());
                stroke.layers[layer] = ribbon;
            }
            flash.strokes.Add(stroke);
        }
        /// <summary>
        /// Destroying a flash's root also removes its child ribbons.
        /// </summary>
        void Clear()
        {
            foreach (Flash f in flashes) if (f.root) UnityEngine.Object.Destroy(f.root);
            flashes.Clear();
        }
        public void Dispose()
        {
            Clear();
            if (material) UnityEngine.Object.Destroy(material);
            material = null;
        }
    }
}
