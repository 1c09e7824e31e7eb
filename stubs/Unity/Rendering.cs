// Stand-in for UnityEngine's rendering types: renderers, Material, Shader, Mesh, textures, Camera, Light, GL (the engine can't be had here; nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum IndexFormat { UInt32 = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off }
    public enum CompareFunction { LessEqual = 4 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None }
    public enum ColorSpace { Gamma, Linear }

    // The project's colour space; the stand-in draws nothing, so it keeps the engine's default.
    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        MaterialPropertyBlock _block;
        public bool enabled = true;
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => _mats.FirstOrDefault(); set => _mats = new[] { value }; }
        public virtual Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                var b = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Collider.WorldBounds(transform, b);
            }
        }
        public void SetPropertyBlock(MaterialPropertyBlock p) => _block = p?.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock p) { p.Clear(); if (_block != null) foreach (var kv in _block.Values) p.Values[kv.Key] = kv.Value; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public override Bounds bounds => Collider.WorldBounds(transform, sharedMesh != null ? sharedMesh.bounds : default);
    }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class SpriteRenderer : Renderer { }
    public class BillboardRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
    public struct LOD
    {
        public Renderer[] renderers;
    }
    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public bool enabled = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        static readonly List<string> Ids = new List<string>();
        internal readonly List<(string n, ShaderPropertyType t)> Props = new List<(string, ShaderPropertyType)>();
        /// <summary>
        /// An unknown name creates and keeps a new empty shader, where Unity returns null.
        /// </summary>
        public static Shader Find(string name) { if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name }; return s; }
        /// <summary>
        /// Ids are list indices from 0, in the order names are first asked for. Only such ids can
        /// be passed to the int overloads of Material, since IdName indexes this list.
        /// </summary>
        public static int PropertyToID(string name) { int i = Ids.IndexOf(name); if (i < 0) { Ids.Add(name); i = Ids.Count - 1; } return i; }
        internal static string IdName(int id) => Ids[id];
        public int GetPropertyCount() => Props.Count;
        public string GetPropertyName(int i) => Props[i].n;
        public ShaderPropertyType GetPropertyType(int i) => Props[i].t;
        internal void Declare(string n, ShaderPropertyType t) { if (!Props.Exists(p => p.n == n)) Props.Add((n, t)); }
    }

    // Properties a material is given are declared on its shader, so the shader lists them.
    public class Material : Object
    {
        Dictionary<string, object> _v = new Dictionary<string, object>();
        Shader _shader;
        public int renderQueue = 2000;
        public string[] shaderKeywords = new string[0];
        public Material(Shader shader) { _shader = shader ?? Shader.Find("Standard"); name = _shader.name; }
        public Material(Material m) { _shader = m._shader; name = m.name; renderQueue = m.renderQueue; shaderKeywords = (string[])m.shaderKeywords.Clone(); _v = new Dictionary<string, object>(m._v); }
        protected override Object CloneAsset() { var c = (Material)base.CloneAsset(); c._v = new Dictionary<string, object>(_v); return c; }
        public Shader shader { get => _shader; set => _shader = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Set declares every property it is given on the shader, so after one material sets a
        /// name, HasProperty is true for every material sharing that shader. In Unity, only the
        /// shader source decides this.
        /// </summary>
        public bool HasProperty(string n) => _v.ContainsKey(n) || _shader.Props.Exists(p => p.n == n);
        void Set(string n, object v, ShaderPropertyType t) { _v[n] = v; _shader.Declare(n, t); }
        T Get<T>(string n) => _v.TryGetValue(n, out var v) && v is T t ? t : default;
        public void SetColor(string n, Color c) => Set(n, c, ShaderPropertyType.Color);
        public void SetColor(int id, Color c) => SetColor(Shader.IdName(id), c);
        public Color GetColor(string n) => _v.TryGetValue(n, out var v) && v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : Get<Color>(n);
        public void SetFloat(string n, float f) => Set(n, f, ShaderPropertyType.Float);
        public void SetFloat(int id, float f) => SetFloat(Shader.IdName(id), f);
        public float GetFloat(string n) => _v.TryGetValue(n, out var v) && v is int i ? i : Get<float>(n);
        public void SetInt(string n, int i) => SetFloat(n, i);
        public void SetInt(int id, int i) => SetFloat(id, i);
        public void SetVector(string n, Vector4 v) => Set(n, v, ShaderPropertyType.Vector);
        public Vector4 GetVector(string n) => _v.TryGetValue(n, out var v) && v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : Get<Vector4>(n);
        public void SetTexture(string n, Texture t) => Set(n, t, ShaderPropertyType.Texture);
        public Texture GetTexture(string n) => Get<Texture>(n);
        public string[] GetTexturePropertyNames() => _shader.Props.Where(p => p.t == ShaderPropertyType.Texture).Select(p => p.n).ToArray();
        internal readonly Dictionary<string, string> Tags = new Dictionary<string, string>();
        /// <summary>
        /// Tags are read only from this material's dictionary; searchFallbacks is ignored.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => Tags.TryGetValue(tag, out var v) ? v : defaultValue;
        /// <summary>
        /// This always reports success and draws nothing.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        internal MaterialPropertyBlock Copy() { var c = new MaterialPropertyBlock(); foreach (var kv in Values) c.Values[kv.Key] = kv.Value; return c; }
        public void Clear() => Values.Clear();
        public bool HasProperty(int id) => Values.ContainsKey(id);
        T Get<T>(int id) => Values.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetColor(int id, Color c) => Values[id] = c;
        public Color GetColor(int id) => Values.TryGetValue(id, out var v) && v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : Get<Color>(id);
        public void SetFloat(int id, float f) => Values[id] = f;
        public void SetFloat(string n, float f) => SetFloat(Shader.PropertyToID(n), f);
        public float GetFloat(int id) => Get<float>(id);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetInt(int id, int i) => SetFloat(id, i);
        public void SetVector(int id, Vector4 v) => Values[id] = v;
        public void SetVector(string n, Vector4 v) => SetVector(Shader.PropertyToID(n), v);
        public Vector4 GetVector(int id) => Values.TryGetValue(id, out var v) && v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : Get<Vector4>(id);
    }

    public class Mesh : Object
    {
        Vector3[] _v = new Vector3[0];
        List<int[]> _sub = new List<int[]> { new int[0] };
        public IndexFormat indexFormat;
        public Bounds bounds;
        public bool isReadable = true;
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
        /// <summary>
        /// Setting triangles here leaves bounds unchanged; Unity recalculates them on assignment.
        /// </summary>
        public int[] triangles { get => _sub.SelectMany(s => s).ToArray(); set { _sub = new List<int[]> { (int[])value.Clone() }; } }
        public int vertexCount => _v.Length;
        public int subMeshCount { get => _sub.Count; set { while (_sub.Count < value) _sub.Add(new int[0]); if (_sub.Count > value) _sub.RemoveRange(value, _sub.Count - value); } }
        public void SetVertices(Vector3[] v) => _v = (Vector3[])v.Clone();
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals() { } // normals are not kept: nothing reads them
        // Each instance's submesh becomes its own submesh unless merged; vertices are moved by the instance's matrix.
        public void CombineMeshes(CombineInstance[] ci, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var sub = new List<int[]>();
            foreach (var c in ci)
            {
                int o = v.Count;
                v.AddRange(c.mesh._v.Select(p => useMatrices ? c.transform.MultiplyPoint3x4(p) : p));
                sub.Add(c.mesh._sub[c.subMeshIndex].Select(i => i + o).ToArray());
            }
            _v = v.ToArray();
            _sub = mergeSubMeshes ? new List<int[]> { sub.SelectMany(s => s).ToArray() } : sub;
            RecalculateBounds();
        }
    }
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] Px;
        public Texture2D(int width, int height) { Reinitialize(width, height); }
        /// <summary>
        /// The format and mipChain arguments are ignored, so every texture is a plain colour array.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        protected override Object CloneAsset() { var c = (Texture2D)base.CloneAsset(); c.Px = (Color[])Px.Clone(); return c; }
        internal void Reinitialize(int w, int h) { width = w; height = h; Px = new Color[w * h]; }
        public Color GetPixel(int x, int y) => Px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) Px[y * width + x] = c; }
        public void Apply() { }
        /// <summary>
        /// Nothing is copied, so the pixels stay as they were. In Unity, this reads from the active
        /// render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public class Font : Object { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// If no enabled camera is tagged MainCamera, this falls back to any enabled camera, where
        /// Unity returns null.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")) ?? FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public static Camera current { get; internal set; }
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public RenderTexture targetTexture;
        /// <summary>
        /// Nothing is rendered, so targetTexture keeps its old pixels.
        /// </summary>
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public int cullingMask = -1;
        public float intensity = 1f, range = 10f, spotAngle = 30f;
        public LightShadows shadows;
    }

    // Immediate-mode drawing draws nothing here.
    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
    }
}
