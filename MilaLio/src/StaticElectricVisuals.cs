/*
 * Draws lightning effects. Every other living character whose charge passes
 * StaticBurstRules.Charged gets a crackling aura of short arcs, and Burst adds brief expanding
 * bursts at given points. Tick must run each frame with a charge lookup: it creates, animates and
 * destroys auras keyed by Photon view ID, and ages bursts. All ribbons share one material that
 * Ensure builds lazily from a named shader, and nothing is drawn until that shader is found.
 * Dispose destroys every spawned object and the material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MilaLio {
    public sealed class StaticElectricVisuals : IDisposable {
        sealed class Aura {
            public Character character;
            public GameObject node;
            public StiffSparkRibbon[] arcs;
            public Spark[] sparks;
        }

        sealed class Spark {
            public Vector3 origin, direction;
            public float reach;
            /// <summary>
            /// -1 means no shape has been rolled yet, so the first visible generation always
            /// generates new values.
            /// </summary>
            public int cycle = -1;
            /// <summary>
            /// One offset for each of the five interior points of a seven-point arc.
            /// </summary>
            public readonly Vector3[] offsets = new Vector3[5];
        }

        sealed class Pop {
            public GameObject node;
            public StiffSparkRibbon[] arcs;
            public Vector3 point, axis;
            public float begin, highest;
            public int seed;
        }

        Material material;
        float nextFind;
        readonly Dictionary<int, Aura> auras = new Dictionary<int, Aura>();
        readonly List<Pop> pops = new List<Pop>();
        public int Auras => auras.Count;
        public int Bursts => pops.Count;
        /// <summary>
        /// Counts bursts accepted so far; unlike Bursts, it never drops when bursts expire.
        /// </summary>
        public int Started { get; private set; }

        /// <summary>
        /// Returns whether the shared material exists, creating it on demand. The shader lookup is
        /// retried at most once per unscaled second: Shader.Find first, then a scan of all loaded
        /// shaders by name. It fails while the shader is missing or unsupported.
        /// </summary>
        bool Ensure() {
            if (material) {
                return true;
            }
            if (Time.unscaledTime < nextFind) {
                return false;
            }
            nextFind = Time.unscaledTime + 1f;
            Shader shader = Shader.Find("FirstRidge/CampfireParticle");
            if (shader is null) {
                shader = Resources.FindObjectsOfTypeAll<Shader>()
                    .FirstOrDefault(s => s && s.name == "FirstRidge/CampfireParticle");
            }
            if (!shader || !shader.isSupported) {
                return false;
            }
            // HideAndDontSave keeps the material out of the hierarchy and out of scene unloads, so
            // Dispose has to destroy it. Queue 3100 draws it after the default transparent queue
            // of 3000.
            material = new Material(shader) {
                name = "Mivanix_StaticElectric_Private",
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 3100
            };
            material.SetColor("_BaseColor", Color.white);
            return true;
        }

        /// <summary>
        /// Creates count child ribbons under node, all sharing the material, with a fixed width and
        /// a violet-to-cyan color that the animation code later overwrites.
        /// </summary>
        StiffSparkRibbon[] Arcs(GameObject node, int count, float width) {
            StiffSparkRibbon[] result = new StiffSparkRibbon[count];
            for (var i = 0; i < count; i++) {
                Transform child = new GameObject("Arc_" + i).transform;
                child.SetParent(node.transform, false);
                var arc = child.gameObject.AddComponent<StiffSparkRibbon>();
                arc.sharedMaterial = material;
                arc.widthMultiplier = width;
                arc.startColor = new Color(0.77f, 0.62f, 1f, 1f);
                arc.endColor = new Color(0.30f, 0.83f, 1f, 0.7f);
                result[i] = arc;
            }
            return result;
        }

        public void Burst(Vector3 point, Vector3 axis, float highest, int seed) {
            if (!Ensure()) {
                return;
            }
            var node = new GameObject("Mivanix_StaticBurst");
            // Each burst gets 21 ribbons: 18 radial spikes and three rings. A near-zero axis falls
            // back to Vector3.right.
            pops.Add(new Pop {
                node = node, arcs = Arcs(node, 21, 0.055f), point = point,
                axis = axis.sqrMagnitude > .001f ? axis.normalized : Vector3.right,
                begin = Time.unscaledTime, highest = highest, seed = seed
            });
            Started++;
            // At most eight bursts exist at once, and the oldest are destroyed first.
            while (pops.Count > 8) {
                Object.Destroy(pops[0].node);
                pops.RemoveAt(0);
            }
        }

        public void Tick(Func<Character, float> charge, bool inRun) {
            // Collects the view IDs drawn this frame. Any aura not in the set is destroyed below,
            // so auras vanish when inRun is false, when the shader is missing, or when a character
            // loses its charge.
            var live = new HashSet<int>();
            if (inRun && Ensure()) {
                foreach (Character c in Character.AllCharacters) {
                    if (!c || c == Character.localCharacter || !c.data || c.data.dead
                        || !c.photonView || c.refs == null || !c.refs.ragdoll || !StaticBurstRules.Charged(charge(c))) {
                        continue;
                    }
                    int id = c.photonView.ViewID;
                    live.Add(id);
                    // A cached aura whose view ID now maps to a different Character object is
                    // destroyed and rebuilt with 10 ribbons, each with its own spark.
                    if (!auras.TryGetValue(id, out Aura aura) || aura.character != c) {
                        if (aura != null && aura.node) {
                            Object.Destroy(aura.node);
                        }
                        aura = new Aura { character = c, node = new GameObject("Mivanix_ChargedPlayer_" + id) };
                        aura.arcs = Arcs(aura.node, 10, .035f);
                        aura.sparks = new Spark[aura.arcs.Length];
                        for (var i = 0; i < aura.sparks.Length; i++) {
                            aura.sparks[i] = new Spark();
                        }
                        auras[id] = aura;
                    }
                    TickAura(aura, id, Time.unscaledTime);
                }
            }
            foreach (int id in auras.Keys.Where(id => !live.Contains(id)).ToArray()) {
                if (auras[id].node) {
                    Object.Destroy(auras[id].node);
                }
                auras.Remove(id);
            }

            for (int i = pops.Count - 1; i >= 0; i--) {
                Pop pop = pops[i];
                // A burst lasts 0.65 s, with t running from 0 to 1. Expired, out-of-run and
                // externally destroyed bursts are removed while iterating backwards, which keeps
                // RemoveAt indices valid.
                float t = (Time.unscaledTime - pop.begin) / .65f;
                if (!inRun || t >= 1f || !pop.node) {
                    if (pop.node) {
                        Object.Destroy(pop.node);
                    }
                    pops.RemoveAt(i);
                    continue;
                }
                // The radius grows quickly, then slows. Example: with highest 0 and t 0.25, it is
                // (0.22 + 2.6 * 0.5) * 0.85 = 1.292; with highest 1, the factor becomes 1.3.
                float radius = (.22f + 2.6f * Mathf.Sqrt(t)) * Mathf.Lerp(.85f, 1.3f, pop.highest);
                // The multiply binds before the XOR, and the seed changes in 18 steps over the
                // burst's life, so spikes flicker in steps rather than every frame.
                var jitter = new System.Random(pop.seed ^ (int)(t * 18f) * 397);
                for (var j = 0; j < pop.arcs.Length; j++) {
                    if (j < 18) {
                        // Each spike's direction depends only on seed and index, so it stays fixed
                        // while the spike spans 45% to 100% of the radius.
                        Vector3 d = Unit(new System.Random(pop.seed + j * 931));
                        Vector3 a = pop.point + d * radius * .45f, b = pop.point + d * radius;
                        pop.arcs[j].SetPositions(Jagged(a, b, jitter, .12f));
                        Fade(pop.arcs[j], t);
                        continue;
                    }
                    Vector3[] ring = new Vector3[25];
                    // Ribbons 18, 19 and 20 are rings around world up, around the burst axis, and
                    // around the cross product of up and the axis. right falls back to
                    // Vector3.right when up is nearly parallel to forward.
                    Vector3 up = j == 18 ? Vector3.up : j == 19 ? pop.axis : Vector3.Cross(Vector3.up, pop.axis).normalized;
                    Vector3 right = Vector3.Cross(up, Vector3.forward);
                    if (right.sqrMagnitude < .01f) right = Vector3.right;
                    right.Normalize();
                    Vector3 lift = Vector3.Cross(up, right).normalized;
                    for (var k = 0; k < ring.Length; k++) {
                        // 25 points, with the last at 2π, close the ring back onto its first
                        // point.
                        var angle = (float)k / (ring.Length - 1) * Mathf.PI * 2f;
                        ring[k] = pop.point + (right * Mathf.Cos(angle) + lift * Mathf.Sin(angle)) * radius;
                    }
                    pop.arcs[j].SetPositions(ring);
                    Fade(pop.arcs[j], t);
                }
            }
        }

        /// <summary>
        /// Animates each aura ribbon on its own cycle. Phase advances 3.1 + 0.13·i per second,
        /// offset by 0.37·i; its integer part is the generation and its fraction the age. A ribbon
        /// shows only for the first 74% of each cycle, or 58% for indices 5 and up, so arcs blink.
        /// </summary>
        static void TickAura(Aura aura, int id, float now) {
            Character c = aura.character;
            List<Bodypart> parts = c.refs.ragdoll.partList;
            for (var i = 0; i < aura.arcs.Length; i++) {
                StiffSparkRibbon arc = aura.arcs[i];
                Spark spark = aura.sparks[i];
                float phase = now * (3.1f + i * .13f) + i * .37f;
                var generation = Mathf.FloorToInt(phase);
                float age = phase - generation;
                // Ribbons 0 to 4 are thick arcs that restart from the current anchor every frame.
                // Ribbons 5 to 9 are thin arcs fixed at the origin chosen when their generation
                // began.
                bool located = i >= 5;
                bool visible = age < (located ? .58f : .74f);
                if (arc.gameObject.activeSelf != visible) {
                    arc.gameObject.SetActive(visible);
                }
                if (!visible) {
                    continue;
                }
                // The anchor moves to the next body part each generation. With no parts, the
                // character center is used.
                Bodypart anchor = parts.Count > 0 ? parts[(i + generation) % parts.Count] : null;
                Vector3 origin = anchor ? anchor.transform.position : c.Center;
                if (spark.cycle != generation) {
                    // Seeded from view ID, ribbon index and generation, so a spark's direction,
                    // reach and offsets are rolled once per generation and repeat for the same
                    // inputs.
                    var r = new System.Random(id * 701 + i * 809 + generation * 397);
                    spark.cycle = generation;
                    Vector3 d = Unit(r);
                    // Flattens and lifts the direction: y is scaled by 0.55 and raised by 0.16
                    // before renormalizing.
                    d.y = d.y * .55f + .16f;
                    spark.direction = d.normalized;
                    spark.origin = origin + spark.direction * .16f;
                    spark.reach = .55f + (float)r.NextDouble() * .55f;
                    for (var j = 0; j < spark.offsets.Length; j++) {
                        spark.offsets[j] = Unit(r);
                    }
                }
                // life runs from 0 to 1 across the visible window. pulse fades from about 1 to 0
                // with a fast shimmer, and the arc grows from 32% to 100% of reach.
                float life = age / (located ? .58f : .74f);
                float pulse = (1f - life) * (.82f + .18f * Mathf.Sin(life * 28f + i));
                Vector3 start = located ? spark.origin : origin + spark.direction * .16f;
                Vector3 end = start + spark.direction * (spark.reach * (.32f + .68f * life));
                // Thin arcs begin 45% to 80% of the way along their length as life grows, so they
                // appear to travel outward.
                Vector3 bend = located
                    ? Vector3.Lerp(start, end, .45f + .35f * life)
                    : start;
                arc.startColor = new Color(.92f, .86f, 1f, pulse);
                arc.endColor = new Color(.29f, .76f, 1f, pulse * .48f);
                arc.widthMultiplier = (located ? .027f : .052f) * (.55f + .45f * pulse);
                Vector3[] points = new Vector3[7];
                points[0] = bend;
                points[^1] = end;
                var sway = (located ? .026f : .12f) * (.8f + .2f * Mathf.Sin(life * 34f));
                for (var j = 1; j < points.Length - 1; j++) {
                    points[j] = Vector3.Lerp(bend, end, j / (float)(points.Length - 1)) + spark.offsets[j - 1] * sway;
                }
                arc.SetPositions(points);
            }
        }

        static void Fade(StiffSparkRibbon arc, float t) {
            arc.startColor = new Color(.84f, .73f, 1f, 1f - t);
            arc.endColor = new Color(.2f, .8f, 1f, (1f - t) * .65f);
            arc.widthMultiplier = .055f * (1f - t * .6f);
        }

        /// <summary>
        /// Turns a random point in the cube from -1 to 1 into a unit vector; a near-zero sample
        /// returns up.
        /// </summary>
        static Vector3 Unit(System.Random r) {
            Vector3 v = new Vector3((float)r.NextDouble() * 2f - 1f,
                (float)r.NextDouble() * 2f - 1f, (float)r.NextDouble() * 2f - 1f);
            return v.sqrMagnitude > .001f ? v.normalized : Vector3.up;
        }

        /// <summary>
        /// Seven points from a to b, with the five interior points displaced by up to jitter.
        /// </summary>
        static Vector3[] Jagged(Vector3 a, Vector3 b, System.Random r, float jitter) {
            Vector3[] p = new Vector3[7];
            for (var i = 0; i < p.Length; i++) {
                p[i] = Vector3.Lerp(a, b, i / (float)(p.Length - 1));
                if (i is > 0 and < 6) {
                    p[i] += Unit(r) * jitter;
                }
            }
            return p;
        }

        public void Dispose() {
            foreach (Aura a in auras.Values) {
                if (a.node) Object.Destroy(a.node);
            }
            auras.Clear();
            foreach (Pop p in pops) {
                if (p.node) Object.Destroy(p.node);
            }
            pops.Clear();
            if (material) {
                Object.Destroy(material);
            }
            material = null;
        }
    }
}
