// Stand-in for UnityEngine's rendering types. Nothing is drawn: meshes, materials, shaders, textures,
// renderers, cameras and lights hold the state the plug-ins set, and each frame the engine raises the
// render-pipeline callbacks for the enabled cameras. Shaders and materials are supplied by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal readonly HashSet<string> properties;
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        // Host side: a shader of this name that declares these material properties.
        public Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }

        public bool isSupported => true;
        public static Shader Find(string name) => Engine.Live<Shader>().FirstOrDefault(s => s.name == name);

        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public static Color GetGlobalColor(string name) => globals.TryGetValue(name, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public static Vector4 GetGlobalVector(string name) => globals.TryGetValue(name, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public static Texture GetGlobalTexture(string name) => globals.TryGetValue(name, out object v) ? v as Texture : null;
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        int? queue;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); queue = source.queue; }

        public Shader shader { get; set; }
        public int renderQueue { get => queue ?? 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        // A property counts when the shader declares it or a value has been set for it.
        public bool HasProperty(string name) => values.ContainsKey(name) || shader != null && shader.properties.Contains(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material source)
        {
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }
        internal override void CopiedFrom(Object original) => CopyPropertiesFromMaterial((Material)original);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verticesValue = new Vector3[0], normalsValue = new Vector3[0];
        Vector2[] uvValue = new Vector2[0];
        Color[] colorsValue = new Color[0];
        int[] trianglesValue = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public int vertexCount => verticesValue.Length;
        public int subMeshCount { get; set; } = 1;
        public Vector3[] vertices { get => (Vector3[])verticesValue.Clone(); set => verticesValue = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalsValue.Clone(); set => normalsValue = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvValue.Clone(); set => uvValue = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colorsValue.Clone(); set => colorsValue = (Color[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])trianglesValue.Clone();
            set
            {
                if (value.Any(i => i < 0 || i >= verticesValue.Length)) throw new ArgumentException("Mesh.triangles is out of bounds.");
                trianglesValue = (int[])value.Clone();
                RecalculateBounds();
            }
        }
        public void SetVertices(List<Vector3> values) => vertices = values.ToArray();
        public void SetNormals(List<Vector3> values) => normals = values.ToArray();
        public void SetColors(List<Color> values) => colors = values.ToArray();
        public void SetUVs(int channel, List<Vector2> values) { if (channel == 0) uv = values.ToArray(); }
        public void SetTriangles(List<int> values, int submesh) => triangles = values.ToArray();
        public void MarkDynamic() { }
        public void Clear()
        {
            verticesValue = new Vector3[0]; normalsValue = new Vector3[0]; uvValue = new Vector2[0]; colorsValue = new Color[0]; trianglesValue = new int[0];
            bounds = default;
        }
        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(verticesValue[0], Vector3.zero);
            foreach (Vector3 v in verticesValue) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verticesValue.Length];
            for (int i = 0; i + 2 < trianglesValue.Length; i += 3)
            {
                int a = trianglesValue[i], b = trianglesValue[i + 1], c = trianglesValue[i + 2];
                Vector3 face = Vector3.Cross(verticesValue[b] - verticesValue[a], verticesValue[c] - verticesValue[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            normalsValue = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateTangents() { }
        internal override void CopiedFrom(Object original) { }
        internal int[] Triangles => trianglesValue;
        internal Vector3[] Vertices => verticesValue;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public GraphicsFormat graphicsFormat { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white, gray;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
            graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
        }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public TextureFormat format { get; }
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture."); pixels = (Color[])colors.Clone(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public static Texture2D whiteTexture => white ? white : white = Plain("UnityWhite", Color.white);
        public static Texture2D grayTexture => gray ? gray : gray = Plain("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        static Texture2D Plain(string name, Color color)
        {
            Texture2D t = new Texture2D(4, 4) { name = name, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels(Enumerable.Repeat(color, 16).ToArray());
            return t;
        }
    }

    public sealed class Texture3D : Texture
    {
        public Texture3D(int width, int height, int depth, GraphicsFormat format, int mipCount)
        {
            this.width = width; this.height = height; this.depth = depth; graphicsFormat = format;
        }
        public int depth { get; }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this() { this.width = width; this.height = height; msaaSamples = 1; volumeDepth = 1; dimension = TextureDimension.Tex2D; }
        public int width { get; set; }
        public int height { get; set; }
        public TextureDimension dimension { get; set; }
        public int volumeDepth { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public bool enableRandomWrite { get; set; }
        public int msaaSamples { get; set; }
        public int mipCount { get; set; }
        public int depthBufferBits { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(RenderTextureDescriptor descriptor)
        {
            this.descriptor = descriptor;
            width = descriptor.width; height = descriptor.height; graphicsFormat = descriptor.graphicsFormat;
        }
        public RenderTextureDescriptor descriptor { get; }
        bool created;
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG header; the pixels of a placeholder image are not needed.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.Resize(Read(16), Read(20));
            return true;
        }
    }

    public static class Graphics
    {
        // Copies texture contents between GPU textures; the stand-in records the source on the destination.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? "src" : "dst");
            if (src.width != dst.width || src.height != dst.height) throw new ArgumentException("CopyTexture needs textures of the same size.");
            copies.Add(new KeyValuePair<Texture, Texture>(src, dst));
        }
        internal static readonly List<KeyValuePair<Texture, Texture>> copies = new List<KeyValuePair<Texture, Texture>>();
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => true;
        public static bool supports3DRenderTextures => true;
    }

    public sealed class ComputeShader : Object
    {
        internal readonly List<string> kernels;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly List<int[]> dispatches = new List<int[]>();

        internal ComputeShader(IEnumerable<string> kernels) { this.kernels = kernels.ToList(); }
        public int FindKernel(string name)
        {
            int index = kernels.IndexOf(name);
            if (index < 0) throw new ArgumentException("Kernel '" + name + "' not found.");
            return index;
        }
        public void SetTexture(int kernel, string name, Texture texture) => values[name] = texture;
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetInts(string name, params int[] values) => this.values[name] = values.ToArray();
        public void SetVectorArray(string name, Vector4[] values) => this.values[name] = values.ToArray();
        public void Dispatch(int kernel, int x, int y, int z)
        {
            if (kernel < 0 || kernel >= kernels.Count) throw new ArgumentException("Invalid kernel index.");
            dispatches.Add(new[] { kernel, x, y, z });
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        bool enabledValue = true;
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = value == null ? new Material[0] : new[] { value }.Concat(materials.Skip(1)).ToArray(); }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        MaterialPropertyBlock block;
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) foreach (KeyValuePair<string, object> v in block.values) properties.values[v.Key] = v.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            if (properties != null) foreach (KeyValuePair<string, object> v in properties.values) block.values[v.Key] = v.Value;
        }
        // World bounds of what the renderer draws: the mesh of its MeshFilter, or its own points.
        public Bounds bounds
        {
            get
            {
                Vector3[] points = LocalPoints();
                Matrix4x4 m = WorldSpacePoints ? Matrix4x4.identity : transform.localToWorldMatrix;
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds b = new Bounds(m.MultiplyPoint3x4(points[0]), Vector3.zero);
                foreach (Vector3 p in points) b.Encapsulate(m.MultiplyPoint3x4(p));
                return b;
            }
        }
        internal virtual bool WorldSpacePoints => false;
        internal virtual Vector3[] LocalPoints()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) return new Vector3[0];
            Bounds b = mesh.bounds; Vector3 min = b.min, max = b.max;
            return new[] { min, max, new Vector3(min.x, min.y, max.z), new Vector3(min.x, max.y, min.z), new Vector3(max.x, min.y, min.z), new Vector3(max.x, max.y, min.z), new Vector3(max.x, min.y, max.z), new Vector3(min.x, max.y, max.z) };
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        internal override bool WorldSpacePoints => useWorldSpace;
        internal override Vector3[] LocalPoints() => positions;
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }
    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => Engine.Live<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public int pixelWidth => targetTexture ? targetTexture.width : 1920;
        public int pixelHeight => targetTexture ? targetTexture.height : 1080;
        public float aspect => (float)pixelWidth / pixelHeight;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        internal static void RenderFrame()
        {
            Camera[] cameras = allCameras;
            ScriptableRenderContext context = default;
            RenderPipelineManager.RaiseBeginFrame(context, cameras);
            foreach (Camera camera in cameras)
            {
                if (!camera.isActiveAndEnabled) continue;
                RenderPipelineManager.RaiseBeginCamera(context, camera);
                onPreCull?.Invoke(camera);
            }
            RenderPipelineManager.RaiseEndFrame(context, cameras);
        }
    }

    public static class GeometryUtility
    {
        // The six planes of a perspective camera's view volume, normals pointing inwards.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            float halfV = camera.fieldOfView * 0.5f * Mathf.Deg2Rad, halfH = Mathf.Atan(Mathf.Tan(halfV) * camera.aspect);
            planes[0] = new Plane(Quaternion.AngleAxis(-halfH * Mathf.Rad2Deg, u) * r, p);
            planes[1] = new Plane(Quaternion.AngleAxis(halfH * Mathf.Rad2Deg, u) * -r, p);
            planes[2] = new Plane(Quaternion.AngleAxis(halfV * Mathf.Rad2Deg, r) * u, p);
            planes[3] = new Plane(Quaternion.AngleAxis(-halfV * Mathf.Rad2Deg, r) * -u, p);
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal, e = bounds.extents;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(bounds.center) + reach < 0f) return false;
            }
            return true;
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public bool useColorTemperature { get; set; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Material skybox { get; set; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52, R16_SFloat = 45 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4 }

    public struct ScriptableRenderContext { }

    // Ambient lighting as spherical harmonics; the stand-in keeps the flat colour added to it.
    public struct SphericalHarmonicsL2
    {
        Color ambient;
        public void AddAmbientLight(Color color) => ambient += color;
        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.ambient == b.ambient;
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !(a == b);
        public override bool Equals(object other) => other is SphericalHarmonicsL2 s && s == this;
        public override int GetHashCode() => ambient.GetHashCode();
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void RaiseBeginFrame(ScriptableRenderContext context, Camera[] cameras) => Raise(() => beginFrameRendering?.Invoke(context, cameras));
        internal static void RaiseEndFrame(ScriptableRenderContext context, Camera[] cameras) => Raise(() => endFrameRendering?.Invoke(context, cameras));
        internal static void RaiseBeginCamera(ScriptableRenderContext context, Camera camera) => Raise(() => beginCameraRendering?.Invoke(context, camera));
        static void Raise(Action raise) { try { raise(); } catch (Exception e) { Debug.LogException(e); } }
    }
}
