// Stand-in for Unity's rendering objects (UnityEngine): shaders, materials, textures, sprites, renderers, cameras and lights hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RHalf = 15, RGBAHalf = 17, RFloat = 18, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum LineAlignment { View, Local, TransformZ = 1 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive, BakedEmissive, EmissiveIsBlack = 4, AnyEmissive = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        static Shader()
        {
            const string lit = "_BaseMap _BaseColor _MainTex _Color _Cutoff _Smoothness _Metallic _MetallicGlossMap _SpecColor _BumpMap _BumpScale _OcclusionMap _EmissionColor _EmissionMap _Surface _Blend _Cull _ZWrite _SrcBlend _DstBlend _AlphaClip _ReceiveShadows _QueueOffset";
            Builtin("Universal Render Pipeline/Lit", lit);
            Builtin("Universal Render Pipeline/Simple Lit", lit);
            Builtin("Universal Render Pipeline/Unlit", "_BaseMap _BaseColor _MainTex _Color _Cutoff _Surface _Blend _Cull");
            Builtin("Universal Render Pipeline/Particles/Unlit", "_BaseMap _BaseColor _MainTex _Color _EmissionColor _Surface _Blend");
            Builtin("Standard", "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _Metallic _MetallicGlossMap _BumpMap _OcclusionMap _EmissionColor _EmissionMap _Mode _SrcBlend _DstBlend _ZWrite");
            Builtin("Sprites/Default", "_MainTex _Color _RendererColor");
            Builtin("Unlit/Color", "_Color");
            Builtin("Unlit/Texture", "_MainTex");
            Builtin("Hidden/InternalErrorShader", "");
        }
        static void Builtin(string name, string props) { var s = new Shader { name = name }; s.properties.UnionWith(props.Split(' ', StringSplitOptions.RemoveEmptyEntries)); known[name] = s; }
        internal static void Register(Shader s) { if (!known.ContainsKey(s.name)) known[s.name] = s; }
        public static Shader Find(string name) => known.TryGetValue(name, out var s) && s ? s : null;
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        internal static string NameOf(int id) => ids.FirstOrDefault(p => p.Value == id).Key;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalVector(int id, Vector4 value) => globals[NameOf(id) ?? id.ToString()] = value;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static Vector4 GetGlobalVector(string name) => globals.TryGetValue(name, out var v) && v is Vector4 x ? x : default;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out var v) && v is float x ? x : 0f;
        public bool isSupported => true;
        public int renderQueue => 2000;
        public int GetPropertyCount() => properties.Count;
        public int FindPropertyIndex(string propertyName) => properties.ToList().IndexOf(propertyName);
    }

    public class Material : Object
    {
        Shader _shader;
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { _shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); _shader = source._shader; renderQueue = source.renderQueue; }
        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        public int passCount => 1;
        internal override Object CloneAsset() { var m = new Material(this); return m; }

        string MainColor => Has("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTex => Has("_BaseMap") ? "_BaseMap" : "_MainTex";
        bool Has(string n) => (_shader && _shader.properties.Contains(n)) || values.ContainsKey(n);
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTex); set => SetTextureOffset(MainTex, value); }
        static string N(int id) => Shader.NameOf(id) ?? id.ToString();
        T Get<T>(string n, T fallback) => values.TryGetValue(n, out var v) && v is T t ? t : fallback;

        public bool HasProperty(string name) => Has(name);
        public bool HasProperty(int nameID) => Has(N(nameID));
        public bool HasColor(string name) => Has(name);
        public bool HasFloat(string name) => Has(name);
        public bool HasTexture(string name) => Has(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(N(nameID), value);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? v is Color c ? c : v is Vector4 x ? (Color)x : default : name.Contains("Color") || name == "_Tint" ? Color.white : default;
        public Color GetColor(int nameID) => GetColor(N(nameID));
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(N(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public float GetFloat(int nameID) => GetFloat(N(nameID));
        public void SetInt(string name, int value) => values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => values[name] = (float)value;
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(N(nameID), value);
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) ? v is Vector4 x ? x : v is Color c ? (Vector4)c : default : default;
        public Vector4 GetVector(int nameID) => GetVector(N(nameID));
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(N(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(N(nameID));
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetFloatArray(string name, float[] values) => this.values[name] = values.ToArray();
        public void SetVectorArray(string name, Vector4[] values) => this.values[name] = values.ToArray();
        public void SetBuffer(string name, object value) => values[name] = value;
        public string[] GetTexturePropertyNames() => (_shader ? _shader.properties : new HashSet<string>()).Concat(values.Keys).Where(k => k.EndsWith("Map") || k.EndsWith("Tex")).Distinct().ToArray();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => values["tag:" + tag] = val;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => Get("tag:" + tag, defaultValue);
        public void CopyPropertiesFromMaterial(Material mat) { values = new Dictionary<string, object>(mat.values); keywords = new HashSet<string>(mat.keywords); }
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var k in start.values.Keys.Intersect(end.values.Keys).ToList())
                if (start.values[k] is float a && end.values[k] is float b) values[k] = Mathf.Lerp(a, b, t);
                else if (start.values[k] is Color c && end.values[k] is Color d) values[k] = Color.Lerp(c, d, t);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        static string N(int id) => Shader.NameOf(id) ?? id.ToString();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => values[N(nameID)] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Color GetColor(int nameID) => GetColor(N(nameID));
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => values[N(nameID)] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(N(nameID));
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => values[N(nameID)] = value;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) && v is Vector4 f ? f : default;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => values[N(nameID)] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public bool HasProperty(string name) => values.ContainsKey(name);
        internal void CopyTo(MaterialPropertyBlock other) { other.values.Clear(); foreach (var p in values) other.values[p.Key] = p.Value; }
    }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable { get; protected set; } = true;
        public Vector2 texelSize => new Vector2(w == 0 ? 0 : 1f / w, h == 0 ? 0 : 1f / h);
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
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Allocate(width, height); format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : 1; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1) { }
        public TextureFormat format { get; private set; }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4) { name = "white" }; t.SetPixels32(Enumerable.Repeat((Color32)Color.white, 16).ToArray()); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4) { name = "black" }; t.SetPixels32(Enumerable.Repeat((Color32)Color.black, 16).ToArray()); return t; } }
        public Color GetPixel(int x, int y) => At(x, y);
        public Color GetPixelBilinear(float u, float v) => At((int)(u * w), (int)(v * h));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = At(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => pixels.ToArray();
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public byte[] GetRawTextureData() => pixels.SelectMany(p => new[] { p.r, p.g, p.b, p.a }).ToArray();
        public void LoadRawTextureData(byte[] data) { for (int i = 0; i < Math.Min(pixels.Length, data.Length / 4); i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]); }
        public void Apply() { }
        public void Compress(bool highQuality) => format = TextureFormat.DXT5;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Allocate(width, height); this.format = format; return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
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
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;
        public bool IsCreated() => true;
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) Object.DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source || !dest) return;
            for (int y = 0; y < dest.h; y++) for (int x = 0; x < dest.w; x++)
                dest.pixels[y * dest.w + x] = source.At(x * source.w / Math.Max(1, dest.w), y * source.h / Math.Max(1, dest.h));
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds((new Vector2(rect.width / 2f, rect.height / 2f) - pivot) / pixelsPerUnit, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => texture ? new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name } : null;
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data.ToArray();
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    public class Renderer : Component
    {
        internal Material[] mats = Array.Empty<Material>();
        internal MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool staticShadowCaster { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Transform probeAnchor { get; set; }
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
            set { }
        }
        public virtual Bounds localBounds { get => (GetComponent<MeshFilter>()?.sharedMesh)?.bounds ?? default; set { } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = mats.ToArray(); mats[0] = value; } }
        public Material[] sharedMaterials { get => mats.ToArray(); set => mats = value?.ToArray() ?? Array.Empty<Material>(); }
        bool instanced;
        void Instance() { if (instanced) return; instanced = true; mats = mats.Select(m => m ? (Material)Instantiate(m) : m).ToArray(); for (int i = 0; i < mats.Length; i++) if (mats[i]) mats[i].name = mats[i].name.Replace("(Clone)", " (Instance)"); }
        public Material material { get { Instance(); return sharedMaterial; } set { instanced = true; sharedMaterial = value; } }
        public Material[] materials { get { Instance(); return sharedMaterials; } set { instanced = true; sharedMaterials = value; } }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void GetMaterials(List<Material> m) { Instance(); GetSharedMaterials(m); }
        public void SetSharedMaterials(List<Material> m) => mats = m.ToArray();
        public void SetMaterials(List<Material> m) => mats = m.ToArray();
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block ??= new MaterialPropertyBlock(); properties.CopyTo(block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (block != null) block.CopyTo(dest); else dest.Clear(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        public bool HasPropertyBlock() => block != null && !block.isEmpty;
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        Bounds lb; bool lbSet;
        public override Bounds localBounds { get => lbSet ? lb : sharedMesh ? sharedMesh.bounds : default; set { lb = value; lbSet = true; } }
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh);
        }
    }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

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
        public float widthMultiplier { get => startWidth; set { float r = startWidth == 0 ? 1 : endWidth / startWidth; startWidth = value; endWidth = value * r; } }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0, 1, 1);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix; Vector3 W(Vector3 p) => useWorldSpace ? p : m.MultiplyPoint3x4(p);
                var b = new Bounds(W(points[0]), Vector3.zero); foreach (var p in points) b.Encapsulate(W(p)); return b;
            }
            set { }
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0, 1, 1);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount => 0;
        public void Clear() { }
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public static Camera current => main;
        public static int allCamerasCount => allCameras.Length;
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; }
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic) { float h = orthographicSize, w = h * aspect; return new Matrix4x4(new Vector4(1 / w, 0, 0, 0), new Vector4(0, 1 / h, 0, 0), new Vector4(0, 0, -2 / (f - n), 0), new Vector4(0, 0, -(f + n) / (f - n), 1)); }
                float c = 1f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
                return new Matrix4x4(new Vector4(c / aspect, 0, 0, 0), new Vector4(0, c, 0, 0), new Vector4(0, 0, -(f + n) / (f - n), -1), new Vector4(0, 0, -2 * f * n / (f - n), 0));
            }
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = projectionMatrix * (worldToCameraMatrix * new Vector4(p.x, p.y, p.z, 1));
            float w = v.w == 0 ? 1 : v.w; var view = worldToCameraMatrix.MultiplyPoint3x4(p);
            return new Vector3((v.x / w + 1) / 2, (v.y / w + 1) / 2, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var clip = new Vector4(v.x * 2 - 1, v.y * 2 - 1, 0, 1); var p = inv * clip; var near = (Vector3)p / (p.w == 0 ? 1 : p.w);
            var origin = orthographic ? near : transform.position; var dir = (near - transform.position).normalized;
            return orthographic ? near + transform.forward * (v.z - nearClipPlane) : origin + dir * (v.z / Math.Max(1e-6f, Vector3.Dot(dir, transform.forward)));
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        public Ray ViewportPointToRay(Vector3 v) { var far = ViewportToWorldPoint(new Vector3(v.x, v.y, 1)); var o = orthographic ? ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane)) : transform.position; return new Ray(o, far - o); }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float bounceIntensity { get; set; } = 1f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public Texture cookie { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool isRootCanvas => !(transform.parent && transform.parent.GetComponentInParent<Canvas>(true));
        public Canvas rootCanvas { get { Canvas c = this; for (var t = transform.parent; t; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p) c = p; } return c; } }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public static void ForceUpdateCanvases() { }
    }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        public int materialCount { get; set; }
        public Color GetColor() => color;
        public void SetColor(Color c) => color = c;
        Color color = Color.white;
        public float GetAlpha() => color.a;
        public void SetAlpha(float a) => color.a = a;
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
        public Vector4 realtimeLightmapScaleOffset { get; set; }
    }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3 && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, weight0, weight1);
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys.ToArray(); this.alphaKeys = alphaKeys.ToArray(); }
        public Color Evaluate(float time)
        {
            static float Pick<T>(T[] keys, float t, Func<T, float> at, Func<T, float> v)
            {
                if (keys.Length == 0) return 1f;
                var k = keys.OrderBy(at).ToArray();
                if (t <= at(k[0])) return v(k[0]);
                for (int i = 1; i < k.Length; i++) if (t <= at(k[i])) return Mathf.Lerp(v(k[i - 1]), v(k[i]), Mathf.InverseLerp(at(k[i - 1]), at(k[i]), t));
                return v(k[^1]);
            }
            return new Color(Pick(colorKeys, time, k => k.time, k => k.color.r), Pick(colorKeys, time, k => k.time, k => k.color.g), Pick(colorKeys, time, k => k.time, k => k.color.b), Pick(alphaKeys, time, k => k.time, k => k.alpha));
        }
    }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
