// Stand-in for Unity (UnityEngine): textures that hold pixels, sprites, materials, shaders, renderers, meshes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine {
    public enum TextureFormat {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63
    }

    public enum FilterMode {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum SpriteMeshType {
        FullRect = 0,
        Tight = 1
    }

    public enum SpritePackingMode {
        Tight = 0,
        Rectangle = 1
    }

    public enum RenderTextureFormat {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        ARGBFloat = 11,
        R8 = 16
    }

    public enum RenderTextureReadWrite {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public partial class Texture : Object {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; set; } = 1;
        public bool isReadable => true;
        public Vector2 texelSize => new Vector2(m_Width > 0 ? 1f / m_Width : 0f, m_Height > 0 ? 1f / m_Height : 0f);
        internal Color32[] m_Pixels;
        internal Color32[] Pixels {
            get {
                int n = Math.Max(0, m_Width * m_Height);
                if (m_Pixels == null || m_Pixels.Length != n) {
                    var p = new Color32[n];
                    if (m_Pixels != null) Array.Copy(m_Pixels, p, Math.Min(n, m_Pixels.Length));
                    m_Pixels = p;
                }
                return m_Pixels;
            }
        }
        internal override Object CloneAsset() {
            var copy = (Texture)base.CloneAsset();
            if (m_Pixels != null) copy.m_Pixels = (Color32[])m_Pixels.Clone();
            return copy;
        }
    }

    public partial class Texture2D : Texture {
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public bool alphaIsTransparency { get; set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) {
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Color32[] p = Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = new Color32(205, 205, 205, 205);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) {
        }

        private static Texture2D s_White, s_Black;
        public static Texture2D whiteTexture {
            get {
                if (!s_White) { s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; s_White.Fill(new Color32(255, 255, 255, 255)); }
                return s_White;
            }
        }
        public static Texture2D blackTexture {
            get {
                if (!s_Black) { s_Black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" }; s_Black.Fill(new Color32(0, 0, 0, 255)); }
                return s_Black;
            }
        }
        internal void Fill(Color32 c) { Color32[] p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }

        private int Index(int x, int y) {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
            return y * m_Width + x;
        }
        public void SetPixel(int x, int y, Color color) { if (m_Width > 0 && m_Height > 0 && x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels[y * m_Width + x] = color; }
        public void SetPixel(int x, int y, Color color, int mipLevel) { SetPixel(x, y, color); }
        public Color GetPixel(int x, int y) => m_Width > 0 && m_Height > 0 ? (Color)Pixels[Index(x, y)] : Color.clear;
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public Color GetPixelBilinear(float u, float v) {
            if (m_Width <= 0 || m_Height <= 0) return Color.clear;
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }
        public Color[] GetPixels() {
            Color32[] p = Pixels;
            var result = new Color[p.Length];
            for (int i = 0; i < p.Length; i++) result[i] = p[i];
            return result;
        }
        public Color[] GetPixels(int mipLevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = GetPixel(x + i, y + j);
            return result;
        }
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public Color32[] GetPixels32(int mipLevel) => GetPixels32();
        public void SetPixels(Color[] colors) {
            Color32[] p = Pixels;
            int n = Math.Min(p.Length, colors.Length);
            for (int i = 0; i < n; i++) p[i] = colors[i];
        }
        public void SetPixels(Color[] colors, int mipLevel) { if (mipLevel == 0) SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) {
            Color32[] p = Pixels;
            Array.Copy(colors, p, Math.Min(p.Length, colors.Length));
        }
        public void SetPixels32(Color32[] colors, int mipLevel) { if (mipLevel == 0) SetPixels32(colors); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int w, int h) { m_Width = w; m_Height = h; m_Pixels = null; return true; }
        public bool Reinitialize(int w, int h) => Resize(w, h);
        public bool Reinitialize(int w, int h, TextureFormat f, bool hasMipMap) { format = f; return Resize(w, h); }
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) {
                    Color32 c = rt && sx + i < rt.m_Width && sy + j < rt.m_Height ? rt.Pixels[(sy + j) * rt.m_Width + sx + i] : new Color32(0, 0, 0, 255);
                    SetPixel(destX + i, destY + j, c);
                }
        }
        public byte[] EncodeToPNG() => Png.Encode(Pixels, m_Width, m_Height);
        public bool LoadImage(byte[] data) => false;
    }

    public static partial class ImageConversion {
        public static byte[] EncodeToPNG(Texture2D tex) => tex.EncodeToPNG();
        public static bool LoadImage(Texture2D tex, byte[] data) => false;
    }

    internal static partial class Png {
        private static uint[] crcTable;
        private static uint Crc(byte[] data, int start, int length) {
            if (crcTable == null) {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++) {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    crcTable[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + length; i++) crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
        private static void Chunk(Stream s, string type, byte[] data) {
            var buf = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) buf[i] = (byte)type[i];
            Array.Copy(data, 0, buf, 4, data.Length);
            WriteInt(s, data.Length);
            s.Write(buf, 0, buf.Length);
            WriteInt(s, (int)Crc(buf, 0, buf.Length));
        }
        private static void WriteInt(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        // Unity's rows go bottom-up; PNG's go top-down.
        internal static byte[] Encode(Color32[] pixels, int width, int height) {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true)) {
                var row = new byte[1 + width * 4];
                for (int y = height - 1; y >= 0; y--) {
                    row[0] = 0;
                    for (int x = 0; x < width; x++) {
                        Color32 c = pixels != null && y * width + x < pixels.Length ? pixels[y * width + x] : default(Color32);
                        int o = 1 + x * 4;
                        row[o] = c.r; row[o + 1] = c.g; row[o + 2] = c.b; row[o + 3] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteInt(ihdr, width);
            WriteInt(ihdr, height);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
    }

    public partial class RenderTexture : Texture {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) {
            return new RenderTexture(width, height, depthBuffer, format);
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) Destroy(temp); }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public static partial class Graphics {
        public static void Blit(Texture source, RenderTexture dest) {
            if (!source || !dest) return;
            Color32[] src = source.Pixels, dst = dest.Pixels;
            for (int y = 0; y < dest.m_Height; y++)
                for (int x = 0; x < dest.m_Width; x++) {
                    int sx = source.m_Width == 0 ? 0 : x * source.m_Width / dest.m_Width, sy = source.m_Height == 0 ? 0 : y * source.m_Height / dest.m_Height;
                    dst[y * dest.m_Width + x] = src.Length > 0 ? src[sy * source.m_Width + sx] : default(Color32);
                }
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest); }
    }

    public static partial class ScreenCapture {
        // Nothing is drawn: the shot is a black screen-sized image.
        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }
        public static void CaptureScreenshot(string filename, int superSize) {
            int f = Math.Max(1, superSize);
            int w = Screen.width * f, h = Screen.height * f;
            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(0, 0, 0, 255);
            try {
                string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(filename, Png.Encode(pixels, w, h));
            } catch (Exception e) {
                Debug.LogError("ScreenCapture: " + e.Message);
            }
        }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    public partial class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public Vector2[] uv => new Vector2[0];

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape) {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            return new Sprite {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }

    public partial class Shader : Object {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly List<KeyValuePair<string, Rendering.ShaderPropertyType>> properties = new List<KeyValuePair<string, Rendering.ShaderPropertyType>>();
        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;

        public static Shader Find(string name) {
            if (name == null) return null;
            if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        internal static string IdToName(int id) {
            foreach (KeyValuePair<string, int> pair in ids) if (pair.Value == id) return pair.Key;
            return "";
        }
        internal void Declare(string property, Rendering.ShaderPropertyType type) {
            foreach (KeyValuePair<string, Rendering.ShaderPropertyType> p in properties) if (p.Key == property) return;
            properties.Add(new KeyValuePair<string, Rendering.ShaderPropertyType>(property, type));
        }
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].Key;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].Key);
        public Rendering.ShaderPropertyType GetPropertyType(int index) => properties[index].Value;
        public int FindPropertyIndex(string name) {
            for (int i = 0; i < properties.Count; i++) if (properties[i].Key == name) return i;
            return -1;
        }
    }

    public partial class Material : Object {
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private HashSet<string> keywords = new HashSet<string>();
        private int m_RenderQueue = -1;
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        internal override Object CloneAsset() {
            var copy = (Material)base.CloneAsset();
            copy.floats = new Dictionary<string, float>(floats);
            copy.colors = new Dictionary<string, Color>(colors);
            copy.vectors = new Dictionary<string, Vector4>(vectors);
            copy.textures = new Dictionary<string, Texture>(textures);
            copy.keywords = new HashSet<string>(keywords);
            return copy;
        }

        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : shader ? shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public string[] shaderKeywords { get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; } set { keywords = new HashSet<string>(value ?? new string[0]); } }
        public bool enableInstancing { get; set; }

        private void Declare(string n, Rendering.ShaderPropertyType t) { if (shader) shader.Declare(n, t); }
        public bool HasProperty(string n) => floats.ContainsKey(n) || colors.ContainsKey(n) || vectors.ContainsKey(n) || textures.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id));
        public float GetFloat(string n) => floats.TryGetValue(n, out float v) ? v : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetFloat(string n, float v) { floats[n] = v; Declare(n, Rendering.ShaderPropertyType.Float); }
        public void SetFloat(int id, float v) { SetFloat(Shader.IdToName(id), v); }
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInt(string n, int v) { SetFloat(n, v); }
        public void SetInt(int id, int v) { SetFloat(id, v); }
        public Color GetColor(string n) => colors.TryGetValue(n, out Color c) ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetColor(string n, Color c) { colors[n] = c; Declare(n, Rendering.ShaderPropertyType.Color); }
        public void SetColor(int id, Color c) { SetColor(Shader.IdToName(id), c); }
        public Vector4 GetVector(string n) => vectors.TryGetValue(n, out Vector4 v) ? v : Vector4.zero;
        public void SetVector(string n, Vector4 v) { vectors[n] = v; Declare(n, Rendering.ShaderPropertyType.Vector); }
        public void SetVector(int id, Vector4 v) { SetVector(Shader.IdToName(id), v); }
        public Texture GetTexture(string n) => textures.TryGetValue(n, out Texture t) ? t : null;
        public Texture GetTexture(int id) => GetTexture(Shader.IdToName(id));
        public void SetTexture(string n, Texture t) { textures[n] = t; Declare(n, Rendering.ShaderPropertyType.Texture); }
        public void SetTexture(int id, Texture t) { SetTexture(Shader.IdToName(id), t); }
        public void SetTextureScale(string n, Vector2 s) { }
        public void SetTextureOffset(string n, Vector2 o) { }
        public void EnableKeyword(string k) { keywords.Add(k); }
        public void DisableKeyword(string k) { keywords.Remove(k); }
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) {
            floats = new Dictionary<string, float>(m.floats);
            colors = new Dictionary<string, Color>(m.colors);
            vectors = new Dictionary<string, Vector4>(m.vectors);
            textures = new Dictionary<string, Texture>(m.textures);
            keywords = new HashSet<string>(m.keywords);
        }
    }

    public partial class MaterialPropertyBlock {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string n, float v) { values[n] = v; }
        public void SetFloat(int id, float v) { values[id.ToString()] = v; }
        public void SetColor(string n, Color v) { values[n] = v; }
        public void SetColor(int id, Color v) { values[id.ToString()] = v; }
        public void SetTexture(string n, Texture v) { values[n] = v; }
        public void SetVector(string n, Vector4 v) { values[n] = v; }
        public float GetFloat(string n) => values.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public Color GetColor(string n) => values.TryGetValue(n, out object v) && v is Color c ? c : Color.clear;
        public void Clear() { values.Clear(); }
        public bool isEmpty => values.Count == 0;
    }

    public partial class Renderer : Component {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        private Bounds? m_Bounds;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        // The box given by the stand-in, or a unit box at the transform scaled by it.
        public Bounds bounds {
            get {
                if (m_Bounds.HasValue) return m_Bounds.Value;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
            set => m_Bounds = value;
        }
        public Bounds localBounds { get => bounds; set => bounds = value; }
        public Material sharedMaterial {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material material {
            get {
                Material m = sharedMaterial;
                if (m != null && !m.name.EndsWith(" (Instance)")) { m = (Material)Object.Instantiate(m); m.name = sharedMaterial.name + " (Instance)"; sharedMaterial = m; }
                return m;
            }
            set => sharedMaterial = value;
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { GetSharedMaterials(m); }
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
        public bool HasPropertyBlock() => false;
    }

    public partial class MeshRenderer : Renderer {
    }

    public partial class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
    }

    public partial class SpriteRenderer : Renderer {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public enum LineAlignment {
        View = 0,
        TransformZ = 1
    }

    public partial class LineRenderer : Renderer {
        private Vector3[] m_Positions = new Vector3[0];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public int positionCount {
            get => m_Positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length)); m_Positions = p; }
        }
        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { m_Positions = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Length); Array.Copy(m_Positions, positions, n); return n; }
    }

    public partial class TrailRenderer : Renderer {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public partial class Mesh : Object {
        private Vector3[] m_Vertices = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public void Clear() { m_Vertices = new Vector3[0]; triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> v) { m_Vertices = v.ToArray(); }
        public void SetTriangles(int[] t, int submesh) { triangles = t; }
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetColors(List<Color> c) { colors = c.ToArray(); }
        public void RecalculateNormals() { }
        public void RecalculateBounds() {
            if (m_Vertices.Length == 0) { bounds = default(Bounds); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
    }

    public partial class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public enum ParticleSystemSimulationSpace {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public partial class ParticleSystem : Component {
        private readonly MainModule m_Main = new MainModule();
        public MainModule main => m_Main;
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        public int particleCount => 0;
        public void Play() { isPlaying = true; }
        public void Play(bool withChildren) { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Stop(bool withChildren) { isPlaying = false; }
        public void Clear() { }
        public void Emit(int count) { }

        public partial class MainModule {
            public MinMaxCurve startLifetime { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);
            public MinMaxCurve startSpeed { get; set; } = new MinMaxCurve(5f);
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
            public bool loop { get; set; } = true;
            public float duration { get; set; } = 5f;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public bool playOnAwake { get; set; } = true;
            public float simulationSpeed { get; set; } = 1f;
        }

        public partial struct MinMaxCurve {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient {
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) { this.color = color; colorMin = color; colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public partial class Light : Behaviour {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public partial class AudioSource : Behaviour {
        public float volume { get; set; } = 1f;
        public void Play() { }
        public void Stop() { }
    }

    public partial class Animator : Behaviour {
        public float speed { get; set; } = 1f;
        public void SetBool(string name, bool value) { }
        public void SetFloat(string name, float value) { }
        public void SetInteger(string name, int value) { }
        public void SetTrigger(string name) { }
        public void Play(string stateName) { }
    }
}
