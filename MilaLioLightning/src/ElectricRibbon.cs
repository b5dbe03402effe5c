/*
 * Draws a camera-facing ribbon mesh along a polyline, such as a lightning bolt path. SetPositions
 * copies the points and sizes the mesh buffers at four vertices and two triangles per segment.
 * LateUpdate then rebuilds the vertex positions and colors every frame. Each segment is widened
 * sideways relative to the current camera. The camera lookup is shared by all instances through
 * static fields and runs once per frame. Awake must run before SetPositions, because SetPositions
 * writes into the mesh that Awake creates.
 */
using UnityEngine;

namespace MilaLioLightning {
 public sealed class ElectricRibbon : MonoBehaviour {
  /// <summary>
  /// These setters only reach the renderer once Awake has created it; a value set earlier is
  /// dropped and not replayed.
  /// </summary>
  public Material sharedMaterial { set { if (renderer) renderer.sharedMaterial = value; } }
  public int sortingOrder { set { if (renderer) renderer.sortingOrder = value; } }
  public float widthMultiplier = .03f; public Color startColor = Color.white, endColor = Color.white; public int positionCount;
  Mesh mesh; MeshRenderer renderer; Vector3[] points, vertices; Color[] colors; Vector2[] uv; int[] indices; static Camera view; static int cameraFrame = -1;
  void Awake() { mesh = new Mesh { name="PF_ElectricalRibbon" }; mesh.MarkDynamic(); gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = gameObject.AddComponent<MeshRenderer>(); renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false; }
  /// <summary>
  /// Needs at least two points. With fewer, the sizes are zero, and LateUpdate skips drawing.
  /// </summary>
  public void SetPositions(Vector3[] value) { points = (Vector3[])value.Clone(); positionCount = points.Length; int v = Mathf.Max(0, points.Length - 1) * 4; if (vertices != null && vertices.Length == v) return; vertices = new Vector3[v]; colors = new Color[v]; uv = new Vector2[v]; indices = new int[v / 4 * 6];
   // When the segment count is unchanged, the old arrays and triangle layout are kept and only the
   // points change. Example: 5 points give 4 segments, so 16 vertices and 24 indices. Each
   // segment's two triangles are (i, i+2, i+1) and (i+1, i+2, i+3). V runs 0 to 1 across the
   // width.
   for (int s = 0; s < points.Length - 1; s++) { int i = s * 4, j = s * 6; uv[i] = uv[i + 2] = new Vector2(.5f, 0f); uv[i + 1] = uv[i + 3] = new Vector2(.5f, 1f); indices[j] = i; indices[j + 1] = i + 2; indices[j + 2] = i + 1; indices[j + 3] = i + 1; indices[j + 4] = i + 2; indices[j + 5] = i + 3; }
   // Clearing first drops the old triangles, so a shorter vertex array does not clash with indices
   // from the previous size.
   mesh.Clear(); mesh.vertices = vertices; mesh.triangles = indices; mesh.uv = uv; }
  /// <summary>
  /// Whichever instance updates first in a frame does the camera search and stores the result in
  /// the statics. It falls back to the first enabled camera when there is no main camera.
  /// </summary>
  void LateUpdate() { if (points == null || points.Length < 2) return; if (cameraFrame != Time.frameCount) { cameraFrame = Time.frameCount; view = Camera.main; if (!view) foreach (var c in Camera.allCameras) if (c && c.enabled) { view = c; break; } }
   // The cross product of the segment and the direction to the camera points sideways across the
   // view. When the camera lies on the segment's line, that cross product is near zero, so the
   // camera's right axis is used instead. Each side is offset by half of widthMultiplier. Points
   // are in world space, so they are moved into this object's local space.
   if (!view) { renderer.enabled = false; return; } renderer.enabled = true; var local = transform.worldToLocalMatrix; for (int s = 0; s < points.Length - 1; s++) { var a = points[s]; var b = points[s + 1]; var normal = Vector3.Cross(b - a, view.transform.position - (a + b) * .5f).normalized; if (normal.sqrMagnitude < .0001f) normal = view.transform.right; normal *= widthMultiplier * .5f; int i = s * 4;
    vertices[i] = local.MultiplyPoint3x4(a - normal); vertices[i + 1] = local.MultiplyPoint3x4(a + normal); vertices[i + 2] = local.MultiplyPoint3x4(b - normal); vertices[i + 3] = local.MultiplyPoint3x4(b + normal);
    // Color runs along the whole line. Example: with 3 points, segment 0 blends from 0 to 0.5 and
    // segment 1 from 0.5 to 1.
    colors[i] = colors[i + 1] = Color.Lerp(startColor, endColor, (float)s / (points.Length - 1));
    colors[i + 2] = colors[i + 3] = Color.Lerp(startColor, endColor, (float)(s + 1) / (points.Length - 1)); }
   // Triangles and UVs were set in SetPositions, so only positions and colors change here. The
   // bounds are recalculated so that culling follows the moving vertices.
   mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds(); }
  /// <summary>
  /// The mesh was created in Awake and is owned by this component, so it is destroyed along with
  /// it.
  /// </summary>
  void OnEnable() { if (renderer) renderer.enabled = true; } void OnDisable() { if (renderer) renderer.enabled = false; } void OnDestroy() { if (mesh) Destroy(mesh); } } }
