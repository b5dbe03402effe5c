/*
 * Builds a thin ribbon mesh along a polyline and turns it toward the camera every frame.
 * SetPositions copies the points and rebuilds the buffers and the fixed triangle list only when
 * the point count changes. LateUpdate then recomputes every vertex position and color in local
 * space. All ribbons share one camera lookup, made once per frame. The ribbon narrows and fades
 * toward both ends.
 */
using UnityEngine;

namespace MilaLioRain
{
    // A camera-facing two-triangle line mesh with the LineRenderer API this mod uses.
    public sealed class CloudRibbon : MonoBehaviour
    {
        public int positionCount;
        public float widthMultiplier = .03f;
        public Color startColor = Color.white, endColor = Color.white;
        Mesh mesh; MeshRenderer renderer;
        Vector3[] points, vertices; Color[] colors; Vector2[] uv; int[] indices;
        /// <summary>
        /// Static, so the camera search runs once per frame however many ribbons exist.
        /// </summary>
        static int cameraFrame = -1;
        static Camera view;
        public Material sharedMaterial { set { if (renderer) renderer.sharedMaterial = value; } }
        public int sortingOrder { set { if (renderer) renderer.sortingOrder = value; } }
        void Awake()
        {
            mesh = new Mesh { name = "PF_CloudLightningRibbon" };
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        }
        public void SetPositions(Vector3[] value)
        {
            // Cloned, so the caller can reuse its array without moving this ribbon.
            points = (Vector3[])value.Clone();
            positionCount = points.Length;
            int n = points.Length * 2;
            // The indices and UVs depend only on the point count, so the same count reuses them
            // and only the positions change in LateUpdate.
            if (vertices != null && vertices.Length == n) return;
            vertices = new Vector3[n]; colors = new Color[n]; uv = new Vector2[n];
            // Each segment is one quad of two triangles, so 3 points give 6 vertices and 12
            // indices.
            indices = new int[(points.Length - 1) * 6];
            for (int i = 0; i < points.Length; i++)
            {
                uv[i * 2] = new Vector2(.5f, 0); uv[i * 2 + 1] = new Vector2(.5f, 1);
                if (i == points.Length - 1) continue;
                int v = i * 2, q = i * 6;
                // Vertex v is the point's minus-side edge and v+1 its plus-side edge, and each
                // quad joins them to the next point's pair.
                indices[q] = v; indices[q + 1] = v + 2; indices[q + 2] = v + 1;
                indices[q + 3] = v + 1; indices[q + 4] = v + 2; indices[q + 5] = v + 3;
            }
            // Clear drops the old triangles first, so no index points past a shorter vertex array.
            mesh.Clear(); mesh.vertices = vertices; mesh.triangles = indices; mesh.uv = uv;
        }
        void LateUpdate()
        {
            // A tangent needs at least two points.
            if (points == null || points.Length < 2) return;
            if (cameraFrame != Time.frameCount)
            {
                cameraFrame = Time.frameCount;
                view = Camera.main;
                // Without a main camera, the first enabled camera is used.
                if (!view) foreach (Camera camera in Camera.allCameras) if (camera && camera.enabled) { view = camera; break; }
            }
            if (!view) { renderer.enabled = false; return; }
            renderer.enabled = true;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            for (int i = 0; i < points.Length; i++)
            {
                // The end points use their single segment, and inner points add the two normalized
                // segment directions, giving the bisector.
                Vector3 tangent = i == 0 ? points[1] - points[0] : i == points.Length - 1 ? points[i] - points[i - 1]
                    : (points[i] - points[i - 1]).normalized + (points[i + 1] - points[i]).normalized;
                // The side vector is perpendicular to both the tangent and the view direction, so
                // the ribbon faces the camera.
                Vector3 side = Vector3.Cross(tangent, view.transform.position - points[i]).normalized;
                // When the line points straight at the camera, the cross product vanishes and the
                // camera's right axis is used instead.
                if (side.sqrMagnitude < .0001f) side = view.transform.right;
                float along = i / (float)(points.Length - 1);
                // The envelope reaches 1 within one eighth of the length from each end. With 5
                // points, along 0.25 gives 2, which clamps to 1, while the ends get 0. The ends
                // keep 10% of the width and zero alpha.
                float envelope = Mathf.SmoothStep(0, 1, Mathf.Min(along, 1 - along) * 8);
                side *= widthMultiplier * .5f * Mathf.Lerp(.1f, 1, envelope);
                int v = i * 2;
                // The points are given in world space and converted, so the mesh stays correct
                // under any transform.
                vertices[v] = toLocal.MultiplyPoint3x4(points[i] - side);
                vertices[v + 1] = toLocal.MultiplyPoint3x4(points[i] + side);
                Color color = Color.Lerp(startColor, endColor, along);
                color.a *= envelope;
                colors[v] = colors[v + 1] = color;
            }
            // Without this, culling would use bounds from the previous vertex positions.
            mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds();
        }
        void OnEnable() { if (renderer) renderer.enabled = true; }
        void OnDisable() { if (renderer) renderer.enabled = false; }
        /// <summary>
        /// The mesh was created in Awake and belongs to this component.
        /// </summary>
        void OnDestroy() { if (mesh) Destroy(mesh); }
    }
}
