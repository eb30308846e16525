// Stand-in for Unity's Shader, Material and textures (Texture2D and RenderTexture, blank since
// nothing is drawn; EncodeToPNG writing a real blank PNG), written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> by_name = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name gives a shader here, created on first request and reused after that,
            // whereas Unity's Shader.Find returns null for a shader it cannot find.
            if (!by_name.TryGetValue(name, out var s)) {
                s = new Shader { name = name };
                by_name[name] = s;
            }
            return s;
        }
    }

    public partial class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            renderQueue = source.renderQueue;
            name = source.name;
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { return colors.TryGetValue(name, out var c) ? c : (name == "_Color" ? Color.white : new Color(0, 0, 0, 0)); }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { return textures.TryGetValue(name, out var t) && t ? t : null; }

        internal override Object CloneAsset()
        {
            var m = new Material(this);
            m.name = name + "(Clone)";
            return m;
        }
    }

    public enum TextureFormat { RGB24 = 3 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public partial class Texture : Object
    {
        internal int _width, _height;
        public int width => _width;
        public int height => _height;
    }

    public sealed partial class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored and no pixel storage is kept, unlike
        /// Unity, which allocates pixels in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width; _height = height;
        }

        /// <summary>
        /// This does nothing here, whereas Unity's Apply uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Nothing is drawn, so the texture stays blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        /// <summary>
        /// The result is always an all-black image of the texture's size, while Unity encodes the
        /// texture's actual pixels.
        /// </summary>
        internal byte[] EncodePng() { return PngCodec.Encode(_width, _height); }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width; _height = height;
        }
    }

    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) { return tex.EncodePng(); }
    }

    /// <summary>Writes blank 8-bit RGB PNG files (zlib through System.IO.Compression).</summary>
    static partial class PngCodec
    {
        static uint[] crc_table;

        static uint Crc(byte[] type, byte[] data)
        {
            if (crc_table == null) {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crc_table = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in type) crc = crc_table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crc_table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        internal static byte[] Encode(int width, int height)
        {
            // each row: filter byte 0, then black pixels
            var raw = new byte[height * (1 + 3 * width)];
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
                zs.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)width); WriteBE(ihdr, (uint)height);
            ihdr.WriteByte(8); ihdr.WriteByte(2); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
    }
}
