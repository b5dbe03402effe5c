/*
 * Decides whether two characters' ragdolls are touching and produces an approximate contact point.
 * StaticBodyContacts keeps the colliders attached to each character's ragdoll rigidbodies, caches
 * them per Photon view ID for half a second, and rejects pairs whose centers are more than 5 units
 * apart. StaticBurstContact then checks each usable collider pair in three steps: a grown-bounds
 * test, a penetration test, and finally an iterated closest-point search within a small skin gap.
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
    public static class StaticBurstContact {
        /// <summary>
        /// Gap tolerance: surfaces up to 0.04 units apart count as touching.
        /// </summary>
        public const float Skin = 0.04f;

        public static bool Touching(Collider[] a, Collider[] b, out Vector3 point) {
            point = Vector3.zero;
            if (a == null || b == null) {
                return false;
            }
            foreach (Collider left in a) {
                if (!Usable(left)) {
                    continue;
                }
                foreach (Collider right in b) {
                    if (!Usable(right)) {
                        continue;
                    }
                    Bounds grown = left.bounds;
                    // Expand adds to the full size, so each face moves out by 0.04, which matches
                    // the skin.
                    grown.Expand(Skin * 2f);
                    if (!grown.Intersects(right.bounds)) {
                        continue;
                    }
                    if (Physics.ComputePenetration(left, left.transform.position, left.transform.rotation,
                            right, right.transform.position, right.transform.rotation,
                            out _, out _)) {
                        // For overlapping colliders, the contact point is the midpoint between
                        // each collider's closest point to the other's bounds center.
                        point = (left.ClosestPoint(right.bounds.center) + right.ClosestPoint(left.bounds.center)) * 0.5f;
                        return true;
                    }
                    // Without overlap, four alternating closest-point queries converge toward the
                    // nearest pair of surface points, and that pair must lie within the skin
                    // distance.
                    Vector3 a0 = left.ClosestPoint(right.bounds.center);
                    Vector3 b0 = right.ClosestPoint(a0);
                    for (var i = 0; i < 3; i++) {
                        a0 = left.ClosestPoint(b0);
                        b0 = right.ClosestPoint(a0);
                    }
                    if ((a0 - b0).sqrMagnitude <= Skin * Skin) {
                        point = (a0 + b0) * 0.5f;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only box, capsule, sphere and convex mesh colliders pass, the shapes these closest-point
        /// queries accept. Triggers and disabled or inactive colliders are skipped.
        /// </summary>
        private static bool Usable(Collider c) =>
            c && c.enabled && c.gameObject.activeInHierarchy && !c.isTrigger
            && (c is BoxCollider or CapsuleCollider or SphereCollider
                || (c is MeshCollider mesh && mesh.convex));
    }

    public sealed class StaticBodyContacts {
        sealed class Body {
            public Character character;
            public Collider[] colliders;
            public float refresh;
        }
        readonly Dictionary<int, Body> bodies = new();

        /// <summary>
        /// Rebuilds the entry in three cases: when it is missing, when the view ID now belongs to
        /// another Character object, or 0.5 s of unscaled time after the last build. Colliders on
        /// inactive children are included if their rigidbody belongs to a ragdoll part.
        /// </summary>
        Collider[] Parts(Character c) {
            int id = c.photonView.ViewID;
            if (!bodies.TryGetValue(id, out Body body) || body.character != c || Time.unscaledTime >= body.refresh) {
                HashSet<Rigidbody> rigs = new HashSet<Rigidbody>(
                    c.refs.ragdoll.partList.Where(p => p && p.Rig).Select(p => p.Rig));
                body = new Body {
                    character = c,
                    refresh = Time.unscaledTime + 0.5f,
                    colliders = c.GetComponentsInChildren<Collider>(true)
                        .Where(col => col && col.attachedRigidbody && rigs.Contains(col.attachedRigidbody))
                        .ToArray(),
                };
                bodies[id] = body;
            }
            return body.colliders;
        }

        public bool Touching(Character a, Character b, out Vector3 point) {
            point = Vector3.zero;
            return a && b
                   && a.refs != null && b.refs != null
                   && a.refs.ragdoll && b.refs.ragdoll
                   && (a.Center - b.Center).sqrMagnitude <= 25f
                   && StaticBurstContact.Touching(Parts(a), Parts(b), out point);
        }

        public void Clear() => bodies.Clear();
    }
}
