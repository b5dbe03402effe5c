/*
 * Shows a retained summit wall in place of its cap once a tracked floor is gone. After Configure,
 * Update re-checks every frame. A missing or inactive floor activates the wall object, its
 * renderers and its colliders and deactivates the cap; the floor's return reverses this.
 */
using UnityEngine;

namespace MilaLioNativeProps;

public sealed class RetainedSummitWall : MonoBehaviour
{
    Transform floor, wall, cap;
    Renderer[] visuals;
    Collider[] solids;
    bool configured, shown;

    public bool Shown => configured && shown;

    public void Configure(Transform sourceFloor, Transform body)
    {
        // Configuration happens only once. A null body leaves the component unconfigured, so a
        // later call can try again.
        if (configured || !body) return;
        floor = sourceFloor; wall = body;
        // The cap is the last sibling whose name starts with PF_Summit_WallTop_. If there is none,
        // cap stays null and is skipped.
        foreach (Transform child in body.parent)
            if (child.name.StartsWith("PF_Summit_WallTop_", System.StringComparison.Ordinal)) cap = child;
        visuals = body.GetComponentsInChildren<Renderer>(true);
        solids = body.GetComponentsInChildren<Collider>(true);
        configured = true;
        Apply(!floor || !floor.gameObject.activeInHierarchy);
    }

    public void Refresh() { if (configured) Apply(!floor || !floor.gameObject.activeInHierarchy); }
    void Update() { Refresh(); }

    void Apply(bool value)
    {
        if (cap && cap.gameObject.activeSelf == value) cap.gameObject.SetActive(!value);
        if (wall && wall.gameObject.activeSelf != value) wall.gameObject.SetActive(value);
        foreach (var visual in visuals) if (visual) visual.enabled = value;
        foreach (var collider in solids) if (collider) collider.enabled = value;
        if (shown != value)
        {
            shown = value;
            // One line on an actual presentation transition, never a
            // per-frame status scan.
            UnityEngine.Debug.Log("Mivanix retained summit wall " + (value ? "revealed after floor unload" : "hidden during climb"));
        }
    }
}
