/*
 * Recolors a garment texture to a catalog tone and caches the result per source and tone. Get
 * resolves the tone id to a color. Build then reads the source as a 512x512 blit, finds the median
 * brightness of its non-dark pixels, and paints each pixel with the tone scaled by its brightness
 * relative to that median. A tenth of the original color is blended back in. The static cache is
 * shared by every caller and keeps each built texture under its key.
 */
using System.Collections.Generic;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>
    /// Перекраска выкроек одежды в тон из каталога.
    /// Яркость пикселя относительно медианной яркости выкройки задаёт яркость тона,
    /// небольшая доля исходного цвета сохраняется.
    /// </summary>
    public static class ClothDye
    {
        /// <summary>
        /// Side of the square used by both the read-back buffer and the dyed texture; the blit
        /// resamples a source of any size to it.
        /// </summary>
        public const int Size = 512;
        /// <summary>
        /// Share of the original pixel mixed back after tinting: 0.10 gives 90% tone and 10%
        /// source.
        /// </summary>
        const float Keep = 0.10f;

        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        /// <summary>ID тона → цвет из общей каталожной палитры.</summary>
        public static bool TryColor(string colorId, out Color color)
        {
            float[] rgb;
            // A null id skips the lookup. An unknown id yields white and false, which Get treats
            // as no dye.
            if (colorId != null && AppearanceCatalog.ClothColors.TryGetValue(colorId, out rgb))
            {
                color = new Color(rgb[0], rgb[1], rgb[2]);
                return true;
            }
            color = Color.white;
            return false;
        }

        /// <summary>Выкройка, перекрашенная в tint; кэш по имени исходника и тона. Без tint — null.</summary>
        public static Texture2D Get(Texture source, string colorId)
        {
            Color tint;
            if (source == null || !TryColor(colorId, out tint)) return null;
            if (DevSwitches.Off("clothdye")) return null; // отключается отладочным тумблером
            // The key joins source name, source width and tone id with "|".
            string key = source.name + "|" + source.width + "|" + colorId;
            Texture2D cached;
            // A destroyed Unity texture compares equal to null, so that entry is rebuilt and
            // overwritten rather than returned.
            if (cache.TryGetValue(key, out cached) && cached != null) return cached;
            float clock = Time.realtimeSinceStartup;
            Texture2D dyed = Build(source, tint);
            // A failed build returns null and is not cached, so the next call tries again.
            if (dyed != null)
            {
                dyed.name = source.name + "_" + colorId;
                cache[key] = dyed;
                Debug.Log("[Cozy] cloth dye " + dyed.name + " in " + ((Time.realtimeSinceStartup - clock) * 1000f).ToString("0") + " ms");
            }
            return dyed;
        }

        static Texture2D Build(Texture source, Color color)
        {
            Color32[] pixels = ReadPixels(source);
            if (pixels == null) return null;

            // Pixels with luma below 12 are left out so near-black areas do not drag the median
            // down; with none left there is no reference brightness.
            int[] histogram = new int[256];
            int observed = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                int luma = Luma(pixels[i]);
                if (luma < 12) continue;
                histogram[luma]++;
                observed++;
            }
            if (observed == 0) return null;

            // Walks the histogram until half the counted pixels are reached. observed/2 is integer
            // division, so 5 pixels stop at the 2nd. The floor of 24 keeps dark garments from
            // producing huge factors.
            int median = 128;
            int seen = 0;
            for (int v = 0; v < 256; v++)
            {
                seen += histogram[v];
                if (seen >= observed / 2) { median = Mathf.Max(24, v); break; }
            }

            float rTop = color.r * 255f;
            float gTop = color.g * 255f;
            float bTop = color.b * 255f;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 from = pixels[i];
                // A pixel at the median gets exactly the tone, and anything at 1.5x or above is
                // capped at 1.5x. With median 100, luma 150 gives 1.5, so a red of 0.8 (204)
                // becomes 306.
                float factor = Mathf.Clamp(Luma(from) / (float)median, 0f, 1.5f);
                float R = rTop * factor;
                float G = gTop * factor;
                float B = bTop * factor;
                // Half of any excess over 255 is added to all channels so bright areas lighten
                // toward white. With R 306 and G 153, overflow 51 lifts G to 178.5, and R clamps
                // to 255.
                float overflow = Mathf.Max(0f, Mathf.Max(R, Mathf.Max(G, B)) - 255f);
                R = Mathf.Min(255f, R + overflow * 0.5f);
                G = Mathf.Min(255f, G + overflow * 0.5f);
                B = Mathf.Min(255f, B + overflow * 0.5f);
                // Alpha is copied unchanged, so transparent parts of the pattern stay transparent.
                pixels[i] = new Color32(
                    (byte)Mathf.Clamp(Mathf.Lerp(R, from.r, Keep), 0f, 255f),
                    (byte)Mathf.Clamp(Mathf.Lerp(G, from.g, Keep), 0f, 255f),
                    (byte)Mathf.Clamp(Mathf.Lerp(B, from.b, Keep), 0f, 255f),
                    from.a);
            }

            Texture2D dyedTexture = new Texture2D(Size, Size, TextureFormat.RGBA32, true, false);
            dyedTexture.wrapMode = source.wrapMode;
            dyedTexture.filterMode = FilterMode.Bilinear;
            dyedTexture.anisoLevel = 2;
            dyedTexture.SetPixels32(pixels);
            // Builds mipmaps and drops the CPU copy, so the result cannot be read back with
            // GetPixels.
            dyedTexture.Apply(true, true);
            return dyedTexture;
        }

        /// <summary>
        /// The weights 77+150+29 sum to 256, so the shift keeps results in 0..255, with white
        /// mapping to exactly 255.
        /// </summary>
        static int Luma(Color32 c) { return (c.r * 77 + c.g * 150 + c.b * 29) >> 8; }

        /// <summary>Чтение исходника через blit: его импортные настройки могут не разрешать GetPixels.</summary>
        static Color32[] ReadPixels(Texture source)
        {
            // The previously active render target is restored in finally, even when the read
            // throws.
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = null;
            Texture2D staging = null;
            try
            {
                target = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The blit resamples any source into the 512 sRGB target, so the read does not
                // depend on the source's readable flag or size.
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                staging = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false);
                staging.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0, false);
                staging.Apply(false, false);
                return staging.GetPixels32();
            }
            catch (System.Exception error)
            {
                // Any failure becomes null after a warning, which makes Build and Get return null.
                Debug.LogWarning("[Cozy] cloth dye: не удалось прочитать " + source.name + ": " + error.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                // Pixels are already copied out, so the pooled target is released and the staging
                // texture destroyed.
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (staging != null) Object.Destroy(staging);
            }
        }
    }
}
