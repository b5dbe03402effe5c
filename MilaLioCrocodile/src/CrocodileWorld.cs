using System.Linq;
using UnityEngine;

namespace MilaLioCrocodile
{
    /// <summary>A point in the terrain frame (PF_HybridTerrain local space).</summary>
    [System.Serializable]
    public struct P { public float x, y, z; public P(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } }
    /// <summary>
    /// The navigation grid of crocodile-navigation.bin: square cells over the pools, row-major with z
    /// outer, each holding the walkable ground height and the water level (-90000 or below: not
    /// walkable / no water), plus the nests. Cells marked by ObstacleMemory are closed while marked.
    /// </summary>
    public sealed class NavGrid
    {
        internal int nx, nz; internal float x0, z0, cell; internal float[] ground; internal bool[] blocked;
        public float[] water; public P[] nests;
        static float F(System.IO.BinaryReader r) { float v = r.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v) || System.Math.Abs(v) > 100000) throw new System.IO.InvalidDataException("Navigation coordinate"); return v; }
        public static NavGrid Read(byte[] bytes)
        {
            if (null == bytes || bytes.Length > 4000000) throw new System.IO.InvalidDataException("Navigation byte size");
            using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes)))
            {
                if (0x4E434650u != r.ReadUInt32()) throw new System.IO.InvalidDataException("Navigation signature");
                var g = new NavGrid { nx = r.ReadInt32(), nz = r.ReadInt32(), x0 = F(r), z0 = F(r), cell = F(r) };
                if (g.nx < 2 || g.nx > 1024 || g.nz < 2 || g.nz > 1024 || g.cell <= 0 || (long)g.nx * g.nz * 8 > r.BaseStream.Length - r.BaseStream.Position) throw new System.IO.InvalidDataException("Navigation grid size");
                int n = g.nx * g.nz; g.ground = new float[n]; g.water = new float[n]; g.blocked = new bool[n];
                for (int i = 0; i < n; i++) g.ground[i] = F(r);
                for (int i = 0; i < n; i++) g.water[i] = F(r);
                int count = r.ReadInt32(); if (count < 1 || count > 64) throw new System.IO.InvalidDataException("Navigation nest count");
                g.nests = new P[count];
                for (int i = 0; i < count; i++) { g.nests[i] = new P(F(r), F(r), F(r)); int c = g.Index(g.nests[i]); if (c < 0 || g.ground[c] <= -90000) throw new System.IO.InvalidDataException("Nest outside navigation"); }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new System.IO.InvalidDataException("Trailing navigation data");
                return g;
            }
        }
        public int Index(P p)
        {
            float fx = (p.x - x0) / cell, fz = (p.z - z0) / cell;
            if (float.IsNaN(fx) || float.IsNaN(fz) || fx < 0 || fz < 0 || fx >= nx || fz >= nz) return -1;
            return (int)fz * nx + (int)fx;
        }
        internal bool Open(int i) { return i >= 0 && ground[i] > -90000 && !blocked[i]; }
        internal P Centre(int i) { return new P(x0 + (i % nx + .5f) * cell, ground[i], z0 + (i / nx + .5f) * cell); }
        /// <summary>The open cell whose centre lies nearest to p, within radius on the ground plane.</summary>
        public int Snap(P p, float radius)
        {
            int c = Index(p); if (Open(c)) return c;
            int reach = (int)System.Math.Ceiling(radius / cell) + 1, cx = (int)System.Math.Floor((p.x - x0) / cell), cz = (int)System.Math.Floor((p.z - z0) / cell), best = -1; float bestDistance = radius * radius;
            for (int z = cz - reach; z <= cz + reach; z++) for (int x = cx - reach; x <= cx + reach; x++)
            {
                if (x < 0 || z < 0 || x >= nx || z >= nz || !Open(z * nx + x)) continue;
                P q = Centre(z * nx + x); float d = (q.x - p.x) * (q.x - p.x) + (q.z - p.z) * (q.z - p.z);
                if (d <= bestDistance) { bestDistance = d; best = z * nx + x; }
            }
            return best;
        }
        /// <summary>Ground height at (x, z), bilinear between the surrounding cell centres where all four are walkable.</summary>
        internal float Height(float x, float z)
        {
            float fx = System.Math.Max(0, System.Math.Min(nx - 1.001f, (x - x0) / cell - .5f)), fz = System.Math.Max(0, System.Math.Min(nz - 1.001f, (z - z0) / cell - .5f));
            int i = (int)fx, j = (int)fz, c = j * nx + i; float lx = fx - i, lz = fz - j;
            float a = ground[c], b = ground[c + 1], d = ground[c + nx], e = ground[c + nx + 1];
            if (a <= -90000 || b <= -90000 || d <= -90000 || e <= -90000) { int k = Index(new P(x, 0, z)); return k >= 0 ? ground[k] : a; }
            return (a * (1 - lx) + b * lx) * (1 - lz) + (d * (1 - lx) + e * lx) * lz;
        }
    }
    /// <summary>
    /// Cells where a sweep hit a solid collider stay closed for Seconds. A hit in the cell the sweep
    /// started from closes the next cell along the sweep instead, so a crocodile never shuts itself in.
    /// </summary>
    public sealed class ObstacleMemory
    {
        public const double Seconds = 12;
        readonly NavGrid nav; readonly System.Collections.Generic.Dictionary<int, double> until = new System.Collections.Generic.Dictionary<int, double>();
        public ObstacleMemory(NavGrid nav) { this.nav = nav; }
        public int Count { get { return until.Count; } }
        public void Mark(P hit, P from, double now)
        {
            int c = nav.Index(hit);
            if (c >= 0 && c == nav.Index(from)) { float dx = hit.x - from.x, dz = hit.z - from.z, l = (float)System.Math.Sqrt(dx * dx + dz * dz); c = l < .001f ? -1 : nav.Index(new P(hit.x + dx / l * nav.cell, hit.y, hit.z + dz / l * nav.cell)); }
            if (c < 0) return;
            until[c] = now + Seconds; nav.blocked[c] = true;
        }
        public void Expire(double now) { foreach (int c in until.Where(e => e.Value <= now).Select(e => e.Key).ToList()) { until.Remove(c); nav.blocked[c] = false; } }
    }
    public sealed class ModelPart { public string name; public Vector3[] vertices, normals; public Color[] colors; public int[] triangles; }
    /// <summary>The crocodile body of crocodile-model.bin, with the mesh cache its visuals share.</summary>
    public sealed class CreatureModel
    {
        public ModelPart[] parts; public SharedCrocMeshes sharedMeshes = new SharedCrocMeshes();
        static Vector3[] Points(float[] f) { var v = new Vector3[f.Length / 3]; for (int i = 0; i < v.Length; i++) v[i] = new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]); return v; }
        static Color[] Colours(float[] f) { var c = new Color[f.Length / 4]; for (int i = 0; i < c.Length; i++) c[i] = new Color(f[i * 4], f[i * 4 + 1], f[i * 4 + 2], f[i * 4 + 3]); return c; }
        public static CreatureModel FromBinary(byte[] bytes) { return new CreatureModel { parts = ModelData.Read(bytes).Select(m => new ModelPart { name = m.name, vertices = Points(m.positions), normals = Points(m.normals), colors = Colours(m.colors), triangles = m.triangles }).ToArray() }; }
    }
}
