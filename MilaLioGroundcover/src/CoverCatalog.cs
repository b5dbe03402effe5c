/*
 * Parses a binary groundcover catalog from a byte array into a seed, two meshes and a list of
 * placed plants, and throws on malformed input. Read works through the stream in a fixed order:
 * signature and version, seed, mesh count, each mesh's name, counts and per-vertex arrays, then
 * the plant records. Floats reads runs of singles and rejects non-finite values. Leftover bytes
 * after the last plant also fail the parse.
 */
using System;
using System.IO;
using System.Text;

namespace MilaLioGroundcover {
    public sealed class PlantMesh {
        public string name; public float[] positions, normals, uv, colors; public int[] triangles;
    }

    public sealed class Plant {
        public int kind, zone; public float x, y, z, sx, sy, sz, yaw;
        /// <summary>
        /// Kinds 1 and 2 count as ferns; Read also accepts kinds 0 and 3, which do not.
        /// </summary>
        public bool Fern { get { return kind == 1 || kind == 2; } }
    }

    public sealed class CoverCatalog {
        public int seed;
        public PlantMesh[] meshes;
        public Plant[] plants;

        static float[] Floats(BinaryReader r, int n) {
            float[] a = new float[n];
            // Each value is checked as soon as it is read, so the first NaN or infinity aborts the
            // whole read.
            for (int i = 0; i < n; i++) { a[i] = r.ReadSingle(); if (float.IsNaN(a[i]) || float.IsInfinity(a[i])) throw new InvalidDataException("Nonfinite plant data"); }
            return a;
        }

        public static CoverCatalog Read(byte[] bytes) {
            // The size cap is applied before any parsing, and a null array is rejected here too.
            if (bytes == null || bytes.Length > 5000000) throw new InvalidDataException("Groundcover catalog size");
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8)) {
                if (new string(r.ReadChars(4)) != "PFG1" || r.ReadInt32() != 1) throw new InvalidDataException("Groundcover signature");
                CoverCatalog c = new CoverCatalog { seed = r.ReadInt32() };
                int meshCount = r.ReadInt32();
                if (meshCount != 2) throw new InvalidDataException("Expected grass and fern meshes");
                c.meshes = new PlantMesh[meshCount];
                for (int k = 0; k < meshCount; k++) {
                    int nameBytes = r.ReadInt32(); if (nameBytes < 1 || nameBytes > 80) throw new InvalidDataException("Plant mesh name size");
                    byte[] nameRaw = r.ReadBytes(nameBytes); if (nameRaw.Length != nameBytes) throw new EndOfStreamException();
                    int vc = r.ReadInt32(), tc = r.ReadInt32();
                    // tc counts indices rather than triangles, so it must be a multiple of 3; for
                    // example, tc 12000 gives 4000 triangles.
                    if (vc < 4 || vc > 1000 || tc < 3 || tc > 12000 || tc % 3 != 0) throw new InvalidDataException("Plant mesh dimensions");
                    // The arrays are read in this order with 3, 3, 2 and 4 floats per vertex, so
                    // vc 4 reads 48 floats.
                    PlantMesh m = new PlantMesh { name = Encoding.UTF8.GetString(nameRaw), positions = Floats(r, vc * 3), normals = Floats(r, vc * 3), uv = Floats(r, vc * 2), colors = Floats(r, vc * 4), triangles = new int[tc] };
                    for (int t = 0; t < tc; t++) { m.triangles[t] = r.ReadInt32(); if (m.triangles[t] < 0 || m.triangles[t] >= vc) throw new InvalidDataException("Plant mesh index"); }
                    c.meshes[k] = m;
                }
                int plantCount = r.ReadInt32();
                if (plantCount < 1 || plantCount > 16000) throw new InvalidDataException("Plant population size");
                c.plants = new Plant[plantCount];
                for (int k = 0; k < plantCount; k++) {
                    int kind = r.ReadInt32(), zone = r.ReadInt32();
                    float[] f = Floats(r, 7);
                    Plant p = new Plant { kind = kind, zone = zone, x = f[0], y = f[1], z = f[2], sx = f[3], sy = f[4], sz = f[5], yaw = f[6] };
                    // Every scale must fall in (0, 2]. Position must satisfy |x| ≤ 160, z in [120,
                    // 820] and y in [-100, 500]. Yaw only has to be finite.
                    if (kind < 0 || kind > 3 || zone < 0 || zone > 1 || p.sx <= 0 || p.sx > 2 || p.sy <= 0 || p.sy > 2 || p.sz <= 0 || p.sz > 2 || Math.Abs(p.x) > 160 || p.z < 120 || p.z > 820 || p.y < -100 || p.y > 500) throw new InvalidDataException("Plant placement outside approved bounds");
                    c.plants[k] = p;
                }
                // This check requires the whole buffer to be consumed exactly.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing groundcover data");
                return c;
            }
        }
    }
}
