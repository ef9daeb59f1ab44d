// Stand-in for Unity's engine: textures hold pixels (blank unless the code writes them). RenderTexture.active is what
// Texture2D.ReadPixels copies from; ImageConversion.EncodeToPNG writes a real PNG (8-bit RGB or RGBA, zlib, CRC-32).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public abstract partial class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];   // row by row from the bottom
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        protected void Allocate(int w, int h) { width = w; height = h; pixels = new Color32[Math.Max(0, w * h)]; }
        internal override void AfterMemberwiseClone() => pixels = (Color32[])pixels.Clone();
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Allocate(width, height); }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        /// <summary>Copies a block of RenderTexture.active (bottom-left origin) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active RenderTexture this stub logs an error and copies nothing. Unity reads
            // from the screen in that case.
            if (rt == null) { Debug.LogError("ReadPixels: no active RenderTexture (reading the screen is not rebuilt)"); return; }
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }

        /// <summary>
        /// Empty here because pixels exist only in the array; Unity uploads them to the GPU here.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth argument is ignored; only the size is allocated.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }

        public bool Create() => true;
        public void Release() { }
    }

    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int w = tex.width, h = tex.height, bpp = alpha ? 4 : 3;
            var raw = new byte[(w * bpp + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)   // PNG rows go from the top
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = tex.pixels[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)w); BigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = Crc(Crc(0xFFFFFFFF, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFF;
            var tail = new byte[4];
            BigEndian(tail, 0, crc);
            s.Write(tail);
        }

        static uint Crc(uint crc, byte[] b, int start, int count)
        {
            for (int i = start; i < start + count; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
    }
}
