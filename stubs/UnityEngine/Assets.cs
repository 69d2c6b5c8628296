// Stand-in for UnityEngine's asset types (Material, Shader, Texture, Texture2D, RenderTexture, Sprite, Mesh): plain holders of what is set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new();
        static readonly Dictionary<string, Shader> s_Shaders = new();
        internal static readonly Dictionary<int, object> s_Globals = new();

        public LocalKeywordSpace keywordSpace => new(this);
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
        public static Shader Find(string name)
        {
            // Never gives null: an unknown name makes and caches a new empty Shader, unlike Unity,
            // which returns null when no shader has that name.
            if (!s_Shaders.TryGetValue(name, out var s) || !s) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static void SetGlobalFloat(string name, float value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;
        public static float GetGlobalFloat(string name) => s_Globals.TryGetValue(PropertyToID(name), out var v) && v is float f ? f : 0f;
    }

    public class Material : Object
    {
        Dictionary<int, object> m_Props = new();
        HashSet<string> m_Keywords = new();
        internal override void AfterClone() { m_Props = new(m_Props); m_Keywords = new(m_Keywords); }

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); m_Keywords.UnionWith(value); } }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.m_Props) m_Props[kv.Key] = kv.Value;
            m_Keywords.UnionWith(mat.m_Keywords);
        }

        T Get<T>(int id, T fallback) => m_Props.TryGetValue(id, out var v) && v is T t ? t : fallback;
        /// <summary>
        /// True only once a value has been set under that id, unlike Unity, which checks the
        /// properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_Props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Props.ContainsKey(nameID);
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int nameID) => HasProperty(nameID);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasColor(int nameID) => HasProperty(nameID);
        public void SetFloat(string name, float value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_Props[nameID] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int nameID, int value) => SetFloat(nameID, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public int GetInteger(int nameID) => (int)GetFloat(nameID);
        public void SetColor(string name, Color value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Props[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.white);
        public Color GetColor(int nameID) => Get(nameID, Color.white);
        public void SetVector(string name, Vector4 value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_Props[nameID] = value;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
        public Vector4 GetVector(int nameID) => Get(nameID, Vector4.zero);
        public void SetTexture(string name, Texture value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_Props[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void EnableKeyword(in LocalKeyword keyword) => m_Keywords.Add(keyword.name);
        public void DisableKeyword(in LocalKeyword keyword) => m_Keywords.Remove(keyword.name);
        public bool IsKeywordEnabled(in LocalKeyword keyword) => m_Keywords.Contains(keyword.name);
        public void SetKeyword(in LocalKeyword keyword, bool value) { if (value) m_Keywords.Add(keyword.name); else m_Keywords.Remove(keyword.name); }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public Vector2 texelSize => new(width == 0 ? 0 : 1f / width, height == 0 ? 0 : 1f / height);
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;
        public TextureFormat format { get; }
        internal override void AfterClone() => m_Pixels = (Color[])m_Pixels.Clone();
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_Pixels = Enumerable.Repeat(new Color(0.8f, 0.8f, 0.8f, 1f), width * height).ToArray();
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        /// <summary>
        /// Each call makes a new 4x4 texture whose pixels keep the constructor's grey, unlike
        /// Unity's, which is one shared texture of white pixels.
        /// </summary>
        public static Texture2D whiteTexture => new(4, 4) { name = "white" };
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.black, 16).ToArray()); return t; } }
        public bool isReadable => true;
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        /// <summary>
        /// Clamps out-of-range coordinates whatever wrapMode says, unlike Unity, which clamps or
        /// repeats by the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void LoadRawTextureData(byte[] data)
        {
            // Reads four bytes per pixel as RGBA whatever format is, unlike Unity, which lays the
            // bytes out by the texture's format.
            for (int i = 0; i + 3 < data.Length && i / 4 < m_Pixels.Length; i += 4) m_Pixels[i / 4] = new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]);
        }
        public void Apply() { }
        /// <summary>
        /// Does nothing, so makeNoLongerReadable is ignored and isReadable stays true, unlike
        /// Unity, which frees the CPU copy when it is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; m_Pixels = new Color[width * height]; return true; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));
        public Vector2[] vertices
        {
            get
            {
                var b = bounds;
                return new[] { new Vector2(b.min.x, b.max.y), new Vector2(b.max.x, b.max.y), new Vector2(b.min.x, b.min.y), new Vector2(b.max.x, b.min.y) };
            }
        }
        public int GetPhysicsShapeCount() => 1;
        public int GetPhysicsShapePointCount(int shapeIdx) => 4;
        /// <summary>
        /// One four-point shape on the sprite's rect bounds, unlike Unity, which can trace several
        /// outlines from the texture's alpha.
        /// </summary>
        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            var b = bounds;
            physicsShape.Clear();
            physicsShape.AddRange(new[] { new Vector2(b.min.x, b.min.y), new Vector2(b.max.x, b.min.y), new Vector2(b.max.x, b.max.y), new Vector2(b.min.x, b.max.y) });
            return 4;
        }
        public Vector2[] uv => new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 0), new Vector2(1, 0) };
        public ushort[] triangles => new ushort[] { 0, 1, 3, 3, 2, 0 };

        public Sprite() : this(new Texture2D(100, 100)) { }
        Sprite(Texture2D texture) { this.texture = texture; rect = new Rect(0, 0, texture.width, texture.height); pivot = rect.size / 2f; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new(texture) { rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Mesh : Object
    {
        List<Vector3> m_Vertices = new();
        List<Vector2> m_UV = new();
        internal override void AfterClone() { m_Vertices = new(m_Vertices); m_UV = new(m_UV); }
        int[] m_Triangles = Array.Empty<int>();
        public Vector3[] vertices { get => m_Vertices.ToArray(); set => m_Vertices = value.ToList(); }
        public Vector2[] uv { get => m_UV.ToArray(); set => m_UV = value.ToList(); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])value.Clone(); }
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector4[] tangents { get; set; } = Array.Empty<Vector4>();
        public int vertexCount => m_Vertices.Count;
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToList();
        public void SetVertices(Vector3[] inVertices) => m_Vertices = inVertices.ToList();
        /// <summary>
        /// Channels other than 0 are dropped, unlike Unity, which keeps up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs.ToList(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) m_UV = uvs.ToList(); }
        /// <summary>
        /// submesh is ignored and the single triangle list is replaced, unlike Unity, which keeps a
        /// list per submesh.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => m_Triangles = (int[])triangles.Clone();
        public void SetTriangles(List<int> triangles, int submesh) => m_Triangles = triangles.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void Clear() { m_Vertices.Clear(); m_UV.Clear(); m_Triangles = Array.Empty<int>(); colors = Array.Empty<Color>(); normals = Array.Empty<Vector3>(); }
        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Every normal becomes Vector3.back whatever the triangles, unlike Unity, which derives
        /// normals from them.
        /// </summary>
        public void RecalculateNormals() => normals = Enumerable.Repeat(Vector3.back, m_Vertices.Count).ToArray();
        public void MarkDynamic() { }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) => this.text = text;
        public string text { get; }
        /// <summary>
        /// Re-encodes text as UTF-8, unlike Unity, which returns the asset's raw bytes.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }
}

namespace UnityEngine.Rendering
{
    public readonly struct LocalKeyword
    {
        /// <summary>
        /// Valid for any non-empty name when a shader is given, unlike Unity, which needs the
        /// shader to declare the keyword.
        /// </summary>
        public LocalKeyword(Shader shader, string name) { this.name = name; isValid = shader != null && !string.IsNullOrEmpty(name); }
        public string name { get; }
        public bool isValid { get; }
        public override string ToString() => name;
    }

    public readonly struct LocalKeywordSpace
    {
        readonly Shader m_Shader;
        internal LocalKeywordSpace(Shader shader) => m_Shader = shader;
        public LocalKeyword FindKeyword(string name) => new(m_Shader, name);
    }
}
