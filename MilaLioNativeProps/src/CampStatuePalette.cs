/*
 * Recolours a camp's rock and fake-ground meshes with material copies that have a new top colour.
 * Each copy is kept so it can be destroyed along with the component.
 */
using System.Linq;
using UnityEngine;

namespace MilaLioNativeProps;

public sealed class CampStatuePalette : MonoBehaviour
{
    readonly System.Collections.Generic.List<Material> owned = new System.Collections.Generic.List<Material>();

    public void Apply(Transform camp)
    {
        Material source = camp.Find("RetainedHybridSummit").GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(r => r.sharedMaterials).FirstOrDefault(m => m && m.HasProperty("_TopColor"));
        if (!source) throw new System.Exception("Native summit rock material unavailable");
        foreach (var target in GetComponentsInChildren<MeshRenderer>(true))
        {
            var original = target.sharedMaterial;
            if (!original) continue;
            // The fake ground plane gets a copy of the summit rock material. Other renderers get a
            // copy of their own material, and those whose material name lacks the M_Rock prefix
            // are left untouched.
            bool ground = target.name == "Fake Ground Plane";
            if (!ground && !original.name.StartsWith("M_Rock", System.StringComparison.Ordinal)) continue;
            var material = new Material(ground ? source : original);
            material.name = "Mivanix camp stone (owned)";
            if (material.HasProperty("_TopColor")) material.SetColor("_TopColor", new Color(.62f,.40f,.76f,1));
            owned.Add(material);
            new PSM_SetMaterial { mat = material }.ModifyObject(target.gameObject, new PropSpawner.SpawnData());
        }
    }

    /// <summary>
    /// Materials created with new Material are not freed with their renderers, so the owned copies
    /// are destroyed here.
    /// </summary>
    void OnDestroy() { foreach (var m in owned) if (m) Destroy(m); }
}
