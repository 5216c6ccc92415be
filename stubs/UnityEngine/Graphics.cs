// Stand-in for Unity (UnityEngine): textures that hold pixels, sprites, materials, shaders, renderers, meshes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine {
    public enum TextureFormat {
        RGBA32 = 4
    }

    public enum FilterMode {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode {
        Repeat = 0,
        Clamp = 1
    }

    public enum SpriteMeshType {
        FullRect = 0,
        Tight = 1
    }

    public enum RenderTextureFormat {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite {
        Default = 0,
        sRGB = 2
    }

    public partial class Texture : Object {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int mipmapCount { get; set; } = 1;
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

        private static Texture2D s_White;
        public static Texture2D whiteTexture {
            get {
                if (!s_White) { s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; s_White.Fill(new Color32(255, 255, 255, 255)); }
                return s_White;
            }
        }
        internal void Fill(Color32 c) { Color32[] p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }

        public void SetPixel(int x, int y, Color color) { if (m_Width > 0 && m_Height > 0 && x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels[y * m_Width + x] = color; }
        public void SetPixels32(Color32[] colors) {
            Color32[] p = Pixels;
            Array.Copy(colors, p, Math.Min(p.Length, colors.Length));
        }
        /// <summary>
        /// Does nothing, because pixel writes are already visible to reads here; Unity needs Apply
        /// to upload them to the GPU.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Both flags are ignored. In Unity, makeNoLongerReadable set to true drops the CPU copy so
        /// later pixel reads fail, while here the pixels stay readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        /// <summary>
        /// recalculateMipMaps is ignored. With no active render texture Unity reads from the
        /// screen; here that case gives opaque black, and so does any source pixel past the render
        /// texture's edge. Destination pixels outside this texture are dropped by SetPixel.
        /// </summary>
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
        /// <summary>
        /// Always makes a new texture and ignores readWrite, unlike Unity, which may hand back a
        /// pooled one of the same kind.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) {
            return new RenderTexture(width, height, depthBuffer, format);
        }
        /// <summary>
        /// Destroys the texture, where Unity returns it to the temporary pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) Destroy(temp); }
    }

    public static partial class Graphics {
        /// <summary>
        /// A null dest returns at once, while Unity draws to the screen. The copy picks source
        /// pixels by integer scaling, with none of the filtering or shader that Unity's GPU blit
        /// uses. For example, a 4-wide source into a 2-wide dest takes source columns 0 and 2.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) {
            if (!source || !dest) return;
            Color32[] src = source.Pixels, dst = dest.Pixels;
            for (int y = 0; y < dest.m_Height; y++)
                for (int x = 0; x < dest.m_Width; x++) {
                    int sx = source.m_Width == 0 ? 0 : x * source.m_Width / dest.m_Width, sy = source.m_Height == 0 ? 0 : y * source.m_Height / dest.m_Height;
                    dst[y * dest.m_Width + x] = src.Length > 0 ? src[sy * source.m_Width + sx] : default(Color32);
                }
        }
    }

    public static partial class ScreenCapture {
        // Nothing is drawn: the shot is a black screen-sized image.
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
    }

    public partial class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);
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
        internal readonly List<KeyValuePair<string, Rendering.ShaderPropertyType>> properties = new List<KeyValuePair<string, Rendering.ShaderPropertyType>>();
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Never gives null for a non-null name: an unknown name makes and caches a new empty
        /// shader, whereas Unity returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) {
            if (name == null) return null;
            if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// Shaders from Find start with no properties, so this is 0 unless code fills the list,
        /// unlike Unity, which reports the properties the shader declares.
        /// </summary>
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].Key;
        public Rendering.ShaderPropertyType GetPropertyType(int index) => properties[index].Value;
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

        public float GetFloat(string n) => floats.TryGetValue(n, out float v) ? v : 0f;
        public Color GetColor(string n) => colors.TryGetValue(n, out Color c) ? c : Color.white;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out Texture t) ? t : null;
    }

    public partial class Renderer : Component {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        private Bounds? m_Bounds;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get; set; }
        // The box given by the stand-in, or a unit box at the transform scaled by it.
        public Bounds bounds {
            get {
                if (m_Bounds.HasValue) return m_Bounds.Value;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
            set => m_Bounds = value;
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
    }

    public partial class SpriteRenderer : Renderer {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
    }

    public partial class LineRenderer : Renderer {
        private Vector3[] m_Positions = new Vector3[0];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount {
            get => m_Positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length)); m_Positions = p; }
        }
    }

    public partial class Mesh : Object { }

    public partial class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Has no named values, unlike Unity's Local, World and Custom; a fresh main module holds the
    /// default 0.
    /// </summary>
    public enum ParticleSystemSimulationSpace { }

    public partial class ParticleSystem : Component {
        private readonly MainModule m_Main = new MainModule();
        public MainModule main => m_Main;

        public partial class MainModule {
            public MinMaxCurve startLifetime { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);
            public MinMaxCurve startSpeed { get; set; } = new MinMaxCurve(5f);
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
            public bool loop { get; set; } = true;
            public float duration { get; set; } = 5f;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }

        public partial struct MinMaxCurve {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            /// <summary>
            /// Here constant, constantMin and constantMax are three separate values. In Unity,
            /// constant and constantMax read and write the same value, so setting one here does not
            /// change the other.
            /// </summary>
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constant; constantMax = constant; }
        }

        public partial struct MinMaxGradient {
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) { this.color = color; colorMin = color; colorMax = color; }
        }
    }
}
