/*
 * Drapes a plant mesh over terrain: each vertex's local x and z are scaled, turned by the yaw and
 * offset from the root, the ground is sampled there, and the scaled local height is added on top.
 */
using System;
using System.Collections.Generic;

namespace MilaLioGroundcover;

public static class GroundFit {
    public const float Clearance = .025f;

    public static float[] Grass(PlantMesh mesh, Plant p, float rootX, float rootY, float rootZ, Func<float, float, float?> sample) {
        int n = mesh.positions.Length / 3; var outs = new float[n];
        double yaw = p.yaw * Math.PI / 180d; float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
        // Vertices that share a local x and z sample the ground only once, and the origin uses
        // rootY without clearance.
        var ground = new Dictionary<(float, float), float> { [(0f, 0f)] = rootY };
        for (int i = 0; i < n; i++) {
            float lx = mesh.positions[i * 3], ly = mesh.positions[i * 3 + 1], lz = mesh.positions[i * 3 + 2];
            float g; var key = (lx, lz);
            if (!ground.TryGetValue(key, out g)) {
                float x = rootX + lx * p.sx * cos + lz * p.sz * sin, z = rootZ - lx * p.sx * sin + lz * p.sz * cos;
                float? y = sample(x, z);
                // Rejects the whole plant if any sample is missing, non-finite or too far from the
                // root; for example, sy 0.5 allows 0.325.
                if (y == null || float.IsNaN(y.Value) || float.IsInfinity(y.Value) || Math.Abs(y.Value - rootY) > Math.Max(.22f, p.sy * .65f)) return null;
                g = y.Value + Clearance; ground[key] = g;
            }
            outs[i] = g + ly * p.sy;
        }
        return outs;
    }
}
