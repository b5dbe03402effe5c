// Stand-in for UnityEngine's physics queries. There is no simulation: colliders answer ray, sphere
// and capsule queries from their own geometry (box, sphere, capsule, mesh) at their current pose;
// rigidbodies and joints hold the state the plug-ins set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds
        {
            get
            {
                Vector3[] corners = Corners();
                Bounds b = new Bounds(corners[0], Vector3.zero);
                foreach (Vector3 c in corners) b.Encapsulate(c);
                return b;
            }
        }
        internal bool Queryable(int mask, QueryTriggerInteraction triggers) =>
            enabled && gameObject.activeInHierarchy && (mask & 1 << gameObject.layer) != 0 && !(isTrigger && triggers == QueryTriggerInteraction.Ignore);

        // Nearest point of the collider's volume to a world point (the point itself when inside).
        public abstract Vector3 ClosestPoint(Vector3 position);
        // Distance along the ray to the entry point, and the surface normal there.
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
        internal abstract Vector3[] Corners();
        internal static Vector3[] Box(Matrix4x4 m, Vector3 center, Vector3 half)
        {
            List<Vector3> points = new List<Vector3>();
            for (int i = 0; i < 8; i++) points.Add(m.MultiplyPoint3x4(center + Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return points.ToArray();
        }
        // The collider point nearest to the segment a-b, and the point of the segment it is nearest to;
        // exact within reach of the segment.
        internal virtual Vector3 Nearest(Vector3 a, Vector3 b, float reach, out Vector3 onPath) => Shapes.Nearest(ClosestPoint, a, b, out onPath);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 local = m.inverse.MultiplyPoint3x4(position) - center, half = size * 0.5f;
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return m.MultiplyPoint3x4(local + center);
        }
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Matrix4x4 m = transform.localToWorldMatrix, inv = m.inverse;
            Vector3 o = inv.MultiplyPoint3x4(origin) - center, d = inv.MultiplyVector(direction), half = size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -half[i] || o[i] > half[i]) { distance = 0; normal = default; return false; } continue; }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > near) { near = t1; axis = i; sign = s; }
                far = Mathf.Min(far, t2);
            }
            distance = 0; normal = default;
            if (near > far || far < 0f || near < 0f) return false;
            Vector3 hit = m.MultiplyPoint3x4(o + d * near + center);
            distance = Vector3.Distance(origin, hit);
            Vector3 n = Vector3.zero; n[axis] = sign;
            normal = m.MultiplyVector(n).normalized;
            return true;
        }
        internal override Vector3[] Corners() => Box(transform.localToWorldMatrix, center, size * 0.5f);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) =>
            Shapes.RaySphere(origin, direction, WorldCenter, WorldRadius, out distance, out normal);
        internal override Vector3[] Corners() => Box(Matrix4x4.identity, WorldCenter, Vector3.one * WorldRadius);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero; axis[direction] = 1f;
            float along = Mathf.Abs(s[direction]), across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = Shapes.OnSegment(a, b, position), d = position - s;
            return d.magnitude <= r ? position : s + d.normalized * r;
        }
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Shapes.RayCapsule(origin, direction, a, b, r, out distance, out normal);
        }
        internal override Vector3[] Corners()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Box(Matrix4x4.identity, a, Vector3.one * r).Concat(Box(Matrix4x4.identity, b, Vector3.one * r)).ToArray();
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        // World-space triangles with their bounds, kept while the mesh's arrays and the pose stay the same.
        (Vector3 a, Vector3 b, Vector3 c, Vector3 min, Vector3 max)[] world = new (Vector3, Vector3, Vector3, Vector3, Vector3)[0];
        (Mesh, Vector3[], int[], Matrix4x4) worldKey;
        (Vector3 a, Vector3 b, Vector3 c, Vector3 min, Vector3 max)[] Triangles()
        {
            if (!sharedMesh) return new (Vector3, Vector3, Vector3, Vector3, Vector3)[0];
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.Vertices; int[] t = sharedMesh.Triangles;
            if (worldKey.Item1 == sharedMesh && worldKey.Item2 == v && worldKey.Item3 == t && worldKey.Item4 == m) return world;
            world = new (Vector3, Vector3, Vector3, Vector3, Vector3)[t.Length / 3];
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[t[i]]), b = m.MultiplyPoint3x4(v[t[i + 1]]), c = m.MultiplyPoint3x4(v[t[i + 2]]);
                world[i / 3] = (a, b, c, Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c)));
            }
            worldKey = (sharedMesh, v, t, m);
            return world;
        }
        // Distance from the box lo-hi to the triangle's bounds, per axis (0 where they overlap on it).
        static float Gap((Vector3 a, Vector3 b, Vector3 c, Vector3 min, Vector3 max) t, Vector3 lo, Vector3 hi) =>
            Math.Max(Math.Max(Math.Max(t.min.x - hi.x, lo.x - t.max.x), Math.Max(Math.Max(t.min.y - hi.y, lo.y - t.max.y), Math.Max(t.min.z - hi.z, lo.z - t.max.z))), 0f);
        public override Vector3 ClosestPoint(Vector3 position) => Closest(Triangles(), position);
        static Vector3 Closest((Vector3 a, Vector3 b, Vector3 c, Vector3 min, Vector3 max)[] triangles, Vector3 position)
        {
            Vector3 best = position; float bestDistance = float.PositiveInfinity;
            foreach (var t in triangles)
            {
                float g = Gap(t, position, position);
                if (g * g >= bestDistance) continue;
                Vector3 p = Shapes.OnTriangle(position, t.a, t.b, t.c);
                float d = (p - position).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = p; }
            }
            return best;
        }
        // The ray is taken into the mesh's own space once; its direction keeps its scale there, so the
        // distance along it is still the world distance.
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = default;
            foreach ((Vector3 a, Vector3 b, Vector3 c, Vector3 _, Vector3 _) in Triangles())
                if (Shapes.RayTriangle(origin, direction, a, b, c, out float t) && t < distance)
                {
                    distance = t;
                    normal = Vector3.Cross(b - a, c - a).normalized;
                    if (Vector3.Dot(normal, direction) > 0f) normal = -normal;
                }
            return !float.IsPositiveInfinity(distance);
        }
        internal override Vector3[] Corners()
        {
            if (!sharedMesh) return new[] { transform.position };
            return Box(transform.localToWorldMatrix, sharedMesh.bounds.center, sharedMesh.bounds.extents);
        }
        // Only the triangles whose bounds come within reach of the segment's take part; with none, the
        // point nearest to a is farther than reach.
        internal override Vector3 Nearest(Vector3 a, Vector3 b, float reach, out Vector3 onPath)
        {
            Vector3 lo = Vector3.Min(a, b), hi = Vector3.Max(a, b);
            var all = Triangles(); var near = all.Where(t => Gap(t, lo, hi) <= reach).ToArray();
            if (near.Length == 0) { onPath = a; return Closest(all, a); }
            return Shapes.Nearest(p => Closest(near, p), a, b, out onPath);
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public RigidbodyInterpolation interpolation { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        // Forces change the velocity at once, as one physics step would; kinematic bodies ignore them.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * Time.fixedDeltaTime / mass; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
    }

    public sealed class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public JointProjectionMode projectionMode { get; set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }
    // Handed to OnCollision messages; the host makes one for a contact it wants to play.
    public sealed class Collision
    {
        readonly ContactPoint[] contacts;
        public Collision(Collider collider, params Vector3[] points) { this.collider = collider; contacts = points.Select(p => new ContactPoint { point = p }).ToArray(); }
        public Collider collider { get; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers)
        {
            if (triggers == QueryTriggerInteraction.UseGlobal) triggers = queriesHitTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore;
            return Engine.Live<Collider>().Where(c => c.Queryable(mask, triggers));
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Raycast(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t, normal = n });
            return hits.ToArray();
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // A sphere swept along a ray hits what lies within its radius of the path.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized, end = origin + d * maxDistance;
            List<RaycastHit> hits = new List<RaycastHit>();
            Bounds swept = new Bounds(origin, Vector3.one * radius * 2f); swept.Encapsulate(new Bounds(end, Vector3.one * radius * 2f));
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (!swept.Intersects(c.bounds)) continue;
                if (c.Raycast(origin, d, out float t, out Vector3 n) && t <= maxDistance) { hits.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t, normal = n }); continue; }
                Vector3 near = c.Nearest(origin, end, radius, out Vector3 onPath);
                if ((near - onPath).magnitude <= radius)
                    hits.Add(new RaycastHit { collider = c, distance = Vector3.Distance(origin, onPath), point = near, normal = (onPath - near).normalized });
            }
            return Fill(hits.ToArray(), results);
        }
        static int Fill(RaycastHit[] hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits.OrderBy(h => h.distance).ToArray(), results, n);
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Colliders(layerMask, QueryTriggerInteraction.UseGlobal).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => { Vector3 near = c.Nearest(point0, point1, radius, out Vector3 onPath); return (near - onPath).magnitude <= radius; }).ToArray();

        // Overlap of two colliders placed at the given poses: the direction and distance that move the
        // first one out of the second.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Transform ta = colliderA.transform, tb = colliderB.transform;
            Vector3 pa = ta.position, pb = tb.position; Quaternion ra = ta.rotation, rb = tb.rotation;
            ta.SetPositionAndRotation(positionA, rotationA); tb.SetPositionAndRotation(positionB, rotationB);
            try
            {
                Vector3 ca = colliderA.bounds.center;
                Vector3 onB = colliderB.ClosestPoint(ca), onA = colliderA.ClosestPoint(onB);
                Vector3 gap = onA - onB;
                bool inside = (onB - ca).sqrMagnitude < 1e-12f;
                direction = inside ? (ca - colliderB.bounds.center).normalized : -gap.normalized;
                distance = inside ? (colliderA.ClosestPoint(ca - direction * 1000f) - ca).magnitude : (colliderA.ClosestPoint(onB) - onB).magnitude;
                bool overlap = inside || (onB - colliderA.ClosestPoint(onB)).sqrMagnitude < 1e-10f;
                if (!overlap) { direction = Vector3.zero; distance = 0f; }
                return overlap;
            }
            finally { ta.SetPositionAndRotation(pa, ra); tb.SetPositionAndRotation(pb, rb); }
        }

        public static void SyncTransforms() { }
        public static void BakeMesh(int meshID, bool convex) { }
    }

    static class Shapes
    {
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
        // The collider point nearest to the segment a-b, found by refining along the segment.
        internal static Vector3 Nearest(Func<Vector3, Vector3> closest, Vector3 a, Vector3 b, out Vector3 onPath)
        {
            float lo = 0f, hi = 1f; Vector3 best = closest(a); onPath = a;
            for (int i = 0; i < 24; i++)
            {
                float m1 = Mathf.Lerp(lo, hi, 1f / 3f), m2 = Mathf.Lerp(lo, hi, 2f / 3f);
                Vector3 p1 = Vector3.Lerp(a, b, m1), p2 = Vector3.Lerp(a, b, m2);
                if ((closest(p1) - p1).sqrMagnitude <= (closest(p2) - p2).sqrMagnitude) hi = m2; else lo = m1;
            }
            foreach (Vector3 p in new[] { a, b, Vector3.Lerp(a, b, (lo + hi) * 0.5f) })
            {
                Vector3 q = closest(p);
                if ((q - p).sqrMagnitude <= (best - onPath).sqrMagnitude) { best = q; onPath = p; }
            }
            return best;
        }
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            Vector3 m = o - c; float b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r;
            t = 0; n = default;
            if (k > 0f && b > 0f) return false;
            float disc = b * b - k;
            if (disc < 0f) return false;
            t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            n = (o + d * t - c).normalized;
            return true;
        }
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = default;
            foreach (Vector3 c in new[] { a, b })
                if (RaySphere(o, d, c, r, out float ts, out Vector3 ns) && ts < t) { t = ts; n = ns; }
            Vector3 axis = b - a; float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 w = axis / len, oc = o - a;
                Vector3 dp = d - w * Vector3.Dot(d, w), op = oc - w * Vector3.Dot(oc, w);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = Mathf.Max(0f, (-qb - Mathf.Sqrt(disc)) / (2f * qa));
                    float along = Vector3.Dot(oc + d * tc, w);
                    if (along >= 0f && along <= len && tc < t) { t = tc; n = (o + d * tc - (a + w * along)).normalized; }
                }
            }
            return !float.IsPositiveInfinity(t);
        }
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1f / det; Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
        internal static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
