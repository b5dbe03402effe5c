/*
 * Reads a fixed-size binary catalog of twelve placement entries, keeps its five tree entries and
 * rebuilds the matching scene trees from a template library. Read checks the signature, version 5
 * and site count, skips the per-site records to reach the placement table, and validates each tree
 * entry. Apply calls Read once, then for each tree copies meshes, materials and collider meshes
 * from a numbered template onto the camp tree with the same site index, matched by relative child
 * path, and finally positions and scales that tree in the frame's space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MilaLioSolo;

public static class PreparedCampTrees
{
    public sealed class Tree
    {
        public int site, model;
        public Vector3 position;
        public float yaw, scale;
    }

    public static Tree[] Read(byte[] bytes)
    {
        using BinaryReader r = new BinaryReader(new MemoryStream(bytes));
        if (bytes.Length < 40 || r.ReadInt32() != 0x504E4650) throw new InvalidDataException("Camp tree prop catalog signature");
        int version = r.ReadInt32();
        if (version != 5) throw new InvalidDataException("Prepared camp trees require current prop catalog v5");
        r.ReadInt32();
        int sites = r.ReadInt32();
        if (sites < 1 || sites > 2_000) throw new InvalidDataException("Camp tree world site count");
        // The buffer length must match exactly: with 1 site the table starts at 32 + 48 = 80, and
        // the buffer must be 80 + 8 + 12 × 44 = 616 bytes.
        long tableOffset = 32L + sites * 48, end = tableOffset + 8 + 12 * 44;
        if (tableOffset + 8 > bytes.Length) throw new InvalidDataException("Camp tree table length");
        r.BaseStream.Position = tableOffset;
        if (r.ReadInt32() != 0x50434650 || r.ReadInt32() != 12 || bytes.Length != end)
            throw new InvalidDataException("Camp tree table signature/count");
        List<Tree> trees = new List<Tree>();
        for (int i = 0; i < 12; i++)
        {
            int kind = r.ReadInt32(), model = r.ReadInt32();
            // Each 44-byte entry is eleven 4-byte fields; the unnamed int and the three floats
            // after the position are read only to advance the stream.
            r.ReadInt32();
            Vector3 position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
            float yaw = r.ReadSingle(), scale = r.ReadSingle();
            // Entries of other kinds are skipped unvalidated, but their bytes were already
            // consumed, so the next entry stays aligned.
            if (kind != 0) continue;
            if (model < 0 || model > 11 || !Finite(position.x) || !Finite(position.y) || !Finite(position.z) ||
                !Finite(yaw) || !Finite(scale) || scale < .5f || scale > 2.5f) throw new InvalidDataException("Camp tree placement");
            trees.Add(new Tree { site = i, model = model, position = position, yaw = yaw, scale = scale });
        }
        if (trees.Count != 5) throw new InvalidDataException("Camp tree population");
        return trees.ToArray();
    }
    static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    /// <summary>
    /// Builds the slash-separated name path from just below root down to node, the form
    /// Transform.Find expects; node equal to root gives an empty string.
    /// </summary>
    static string Path(Transform node, Transform root)
    {
        var ordered = new List<string>();
        for (Transform p = node; p != root; p = p.parent)
        { if (!p) throw new InvalidOperationException("Camp tree geometry path"); ordered.Add(p.name); }
        ordered.Reverse();
        return string.Join("/", ordered);
    }
    public static void Apply(Transform frame, byte[] bytes)
    {
        Transform root = MivanixSceneScope.Find(frame.parent.parent.parent);
        if (!root) throw new InvalidOperationException("Camp tree root absent");
        Transform trees = root.Find("CampfireRoot/PF_CampTrees"),
            library = frame.parent.Find("PF_TwistedFanTrees");
        if (!trees || !library) throw new InvalidOperationException("Prepared camp tree library absent");
        // Read finishes before the loop starts, so invalid data throws before any tree is changed.
        foreach (Tree preparedTree in Read(bytes))
        {
            Transform campTree = trees.Find("PF_CampTree_" + preparedTree.site);
            Transform template = library.Find("PF_TwistedFan_" + preparedTree.model.ToString("D3"));
            if (!campTree || !template) throw new InvalidOperationException("Prepared camp tree identity absent");
            foreach (MeshFilter source in template.GetComponentsInChildren<MeshFilter>(true))
            {
                string path = Path(source.transform, template);
                Transform target = string.IsNullOrEmpty(path) ? campTree : campTree.Find(path);
                if (!target || !target.GetComponent<MeshFilter>()) throw new InvalidOperationException("Prepared camp tree mesh hierarchy mismatch");
                target.GetComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>(), targetRenderer = target.GetComponent<MeshRenderer>();
                if (sourceRenderer && targetRenderer) targetRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
                MeshCollider sourceCollider = source.GetComponent<MeshCollider>(), targetCollider = target.GetComponent<MeshCollider>();
                if (sourceCollider && targetCollider) targetCollider.sharedMesh = sourceCollider.sharedMesh;
            }
            // The sink offset is applied in frame space before TransformPoint and grows with
            // scale: at scale 2 the tree drops 7 units along the frame's up axis.
            campTree.SetPositionAndRotation(frame.TransformPoint(preparedTree.position - Vector3.up * (3.5f * preparedTree.scale)),
                frame.rotation * Quaternion.Euler(0, preparedTree.yaw, 0));
            campTree.localScale = Vector3.one * preparedTree.scale;
        }
    }
}
