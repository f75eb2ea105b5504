// Stand-in for Unity's rendering objects (UnityEngine): shaders, materials, textures, sprites, renderers, cameras and lights hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        static Shader()
        {
            const string lit = "_BaseMap _BaseColor _MainTex _Color _Cutoff _Smoothness _Metallic _MetallicGlossMap _SpecColor _BumpMap _BumpScale _OcclusionMap _EmissionColor _EmissionMap _Surface _Blend _Cull _ZWrite _SrcBlend _DstBlend _AlphaClip _ReceiveShadows _QueueOffset";
            Builtin("Universal Render Pipeline/Lit", lit);
            Builtin("Universal Render Pipeline/Unlit", "_BaseMap _BaseColor _MainTex _Color _Cutoff _Surface _Blend _Cull");
            Builtin("Standard", "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _Metallic _MetallicGlossMap _BumpMap _OcclusionMap _EmissionColor _EmissionMap _Mode _SrcBlend _DstBlend _ZWrite");
            Builtin("Sprites/Default", "_MainTex _Color _RendererColor");
        }
        static void Builtin(string name, string props) { var s = new Shader { name = name }; s.properties.UnionWith(props.Split(' ')); known[name] = s; }
        internal static void Register(Shader s) { if (!known.ContainsKey(s.name)) known[s.name] = s; }
        /// <summary>
        /// Only the four built-in names and shaders passed to Register are found, unlike Unity,
        /// which finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var s) && s ? s : null;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        /// <summary>
        /// Always true in this stub; in Unity it depends on the graphics device.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        Shader _shader;
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { _shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { name = source.name; _shader = source._shader; values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords); }
        public Shader shader { get => _shader; set => _shader = value; }
        internal override Object CloneAsset() => new Material(this);

        string MainColor => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTex => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        /// <summary>
        /// Also true for any name already set on this material, even if its shader lacks it, unlike
        /// Unity, which checks the shader alone.
        /// </summary>
        public bool HasProperty(string name) => (_shader && _shader.properties.Contains(name)) || values.ContainsKey(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? v is Color c ? c : v is Vector4 x ? (Color)x : default : name.Contains("Color") || name == "_Tint" ? Color.white : default;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) ? v is Vector4 x ? x : v is Color c ? (Vector4)c : default : default;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public string[] GetTexturePropertyNames() => (_shader ? _shader.properties.Where(k => k.EndsWith("Map") || k.EndsWith("Tex")) : Enumerable.Empty<string>()).Concat(values.Where(v => v.Value is Texture).Select(v => v.Key)).Distinct().ToArray();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        internal void CopyTo(MaterialPropertyBlock other) { other.values.Clear(); foreach (var p in values) other.values[p.Key] = p.Value; }
    }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public bool isReadable { get; protected set; } = true;
        internal Color32[] pixels = Array.Empty<Color32>();
        internal void Allocate(int width, int height) { w = width; h = height; pixels = new Color32[Math.Max(0, width * height)]; }
        internal Color32 At(int x, int y)
        {
            if (w == 0 || h == 0) return default;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; } else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return pixels[y * w + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Allocate(width, height); format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Builds a new 4x4 texture on every read, unlike Unity, which returns one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4) { name = "white" }; t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; } }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Always switches to DXT5 and keeps the pixels as they are, unlike Unity, which picks DXT1
        /// for textures without alpha and really compresses.
        /// </summary>
        public void Compress(bool highQuality) => format = TextureFormat.DXT5;
        public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
        /// <summary>
        /// Copies from the active render texture's pixel array; with none active it writes
        /// transparent black, unlike Unity, which then reads from the screen.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                SetPixel(destX + i, destY + j, src ? src.At((int)source.x + i, (int)source.y + j) : default);
        }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.pixels = pixels.ToArray(); return t; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.depth = depth; this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Always allocates a new texture, unlike Unity, which reuses pooled textures of matching
        /// size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        /// <summary>
        /// A nearest-pixel copy that ignores filterMode and uses no material, unlike Unity, which
        /// draws on the GPU.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source || !dest) return;
            for (int y = 0; y < dest.h; y++) for (int x = 0; x < dest.w; x++)
                dest.pixels[y * dest.w + x] = source.At(x * source.w / Math.Max(1, dest.w), y * source.h / Math.Max(1, dest.h));
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds((new Vector2(rect.width / 2f, rect.height / 2f) - pivot) / pixelsPerUnit, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => texture ? new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name } : null;
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data.ToArray();
        public override string ToString() => text;
    }

    public class Renderer : Component
    {
        internal Material[] mats = Array.Empty<Material>();
        internal MaterialPropertyBlock block;
        bool instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool isPartOfStaticBatch { get; internal set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
        public virtual Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        /// <summary>
        /// The setter does nothing here, unlike Unity, where setting localBounds overrides the
        /// bounds taken from the mesh.
        /// </summary>
        public virtual Bounds localBounds { get => (GetComponent<MeshFilter>()?.sharedMesh)?.bounds ?? default; set { } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = mats.Length == 0 ? new Material[1] : mats.ToArray(); mats[0] = value; } }
        public Material[] sharedMaterials { get => mats.ToArray(); set => mats = value?.ToArray() ?? Array.Empty<Material>(); }
        void Instance()
        {
            if (instanced) return;
            instanced = true;
            mats = mats.Select(m => m ? (Material)Instantiate(m) : m).ToArray();
            foreach (var m in mats) if (m) m.name = m.name.Replace("(Clone)", " (Instance)");
        }
        public Material material { get { Instance(); return sharedMaterial; } set { instanced = true; sharedMaterial = value; } }
        public Material[] materials { get { Instance(); return sharedMaterials; } set { instanced = true; sharedMaterials = value; } }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) { block = null; return; } block ??= new MaterialPropertyBlock(); properties.CopyTo(block); }
        /// <summary>
        /// The index is ignored, so the block applies to the whole renderer, unlike Unity, which
        /// keeps a separate block per material.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Bounds lb; bool lbSet;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds localBounds { get => lbSet ? lb : sharedMesh ? sharedMesh.bounds : default; set { lb = value; lbSet = true; } }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// Copies the shared mesh as it is, without deforming it by the bones, unlike Unity, which
        /// bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { if (sharedMesh) mesh.CopyFrom(sharedMesh); else mesh.Clear(); }
    }

    public class MeshFilter : Component
    {
        Mesh shared; bool instanced;
        public Mesh sharedMesh { get => shared; set { shared = value; instanced = false; } }
        public Mesh mesh
        {
            get { if (!instanced && shared) { shared = (Mesh)Instantiate(shared); shared.name = shared.name.Replace("(Clone)", " Instance"); instanced = true; } return shared; }
            set { shared = value; instanced = true; }
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public bool generateLightingData { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix; Vector3 W(Vector3 p) => useWorldSpace ? p : m.MultiplyPoint3x4(p);
                var b = new Bounds(W(points[0]), Vector3.zero); foreach (var p in points) b.Encapsulate(W(p)); return b;
            }
        }
    }

    public class TrailRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public int boneIndex0 { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
