// Stand-in for Unity's engine: the texture members the client (002) calls beyond Texture.cs: raw RGBA data, temporary
// render textures and their descriptors, Graphics.Blit (a nearest-pixel copy; nothing is drawn), PNG decoding through
// StbImageSharp and PNG encoding of a raw array (off the main thread too).
using System;
using System.Collections.Generic;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Texture pixels move as RGBA32 bytes, rows from the bottom, between Texture2D, pooled
    /// temporary RenderTextures and StbImageSharp decoding, whatever format a caller names.
    /// </summary>
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
}

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public partial struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; depthBufferBits0 = depthBufferBits; msaaSamples = 1;
        }
        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        int depthBufferBits0;
        public bool sRGB { get; set; }
        public int msaaSamples { get; set; }
    }

    public abstract partial class Texture
    {
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D
    {
        /// <summary>
        /// The linear flag is ignored here; in Unity it chooses linear over sRGB sampling.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        internal void Resize(int w, int h) => Allocate(w, h);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);
        /// <summary>
        /// Empty here; Unity uploads the pixels to the GPU, and makeNoLongerReadable drops its
        /// readable copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>RGBA32: four bytes a pixel, rows from the bottom.</summary>
        public byte[] GetRawTextureData()
        {
            var data = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++) { var c = pixels[i]; data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a; }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < pixels.Length * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
    }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public partial class RenderTexture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        /// <summary>
        /// Only the descriptor's size is used here; Unity also takes its format, depth and sRGB
        /// flag.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => GetTemporary(desc.width, desc.height, 0);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            lock (pool)
            {
                int i = pool.FindIndex(r => r && r.width == width && r.height == height);
                if (i >= 0) { var r = pool[i]; pool.RemoveAt(i); System.Array.Clear(r.pixels, 0, r.pixels.Length); return r; }
            }
            return new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp) lock (pool) pool.Add(temp); }
    }

    public static partial class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.width <= 0 || source.height <= 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, x * source.width / dest.width), sy = Math.Min(source.height - 1, y * source.height / dest.height);
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
        }
    }

    public static partial class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, resizing it; false (texture untouched) when it is not one.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)       // the image's rows go from the top, the texture's from the bottom
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }

        /// <summary>PNG of a raw RGBA32 array (rows from the bottom).</summary>
        public static byte[] EncodeArrayToPNG(byte[] array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            // format and rowBytes are ignored: the array is always read as packed RGBA32, where
            // Unity follows both.
            var tex = new Texture2D((int)width, (int)height);
            tex.LoadRawTextureData(array);
            return tex.EncodeToPNG();
        }
    }
}
