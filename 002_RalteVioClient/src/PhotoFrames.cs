using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Рамки снимка: их подписи, ширина полей в пикселях (растёт с размером кадра) и цвет. Одни и те же поля
    /// показываются поверх экрана и запекаются в сохранённый снимок.
    /// </summary>
    public static class PhotoFrames
    {
        /// <summary>In the order of PhotoFrame.</summary>
        public static readonly string[] Labels = { "Нет", "Полароид", "Тонкая" };

        /// <summary>Border widths in pixels for a w×h picture, as fractions of its shorter side (a polaroid's
        /// bottom is the wide one); at least 1 px where a frame has a border at all.</summary>
        public static void Borders(PhotoFrame frame, int w, int h, out int left, out int right, out int top, out int bottom)
        {
            int side = Mathf.Max(1, Mathf.Min(w, h));
            left = right = top = bottom = 0;
            if (frame == PhotoFrame.Polaroid)
            {
                left = right = top = Mathf.Max(1, Mathf.RoundToInt(side * 0.04f));
                bottom = Mathf.Max(1, Mathf.RoundToInt(side * 0.14f));
            }
            else if (frame == PhotoFrame.ThinWhite)
            {
                left = right = top = bottom = Mathf.Max(1, Mathf.RoundToInt(side * 0.015f));
            }
        }

        public static Color ColorOf(PhotoFrame frame)
        {
            if (frame == PhotoFrame.Polaroid) return new Color(0.97f, 0.95f, 0.91f, 1f);
            if (frame == PhotoFrame.ThinWhite) return Color.white;
            return Color.clear;
        }

        /// <summary>Paints the borders into an RGBA32 buffer (rows from the bottom, as read back from the GPU).
        /// Pure arithmetic, so it runs on a worker thread.</summary>
        public static void Apply(byte[] rgba, int w, int h, PhotoFrame frame)
        {
            if (rgba == null || frame == PhotoFrame.None || rgba.Length < w * h * 4) return;
            Borders(frame, w, h, out int left, out int right, out int top, out int bottom);
            Color c = ColorOf(frame);
            byte r = (byte)Mathf.RoundToInt(c.r * 255f), g = (byte)Mathf.RoundToInt(c.g * 255f), b = (byte)Mathf.RoundToInt(c.b * 255f);
            for (int y = 0; y < h; y++)
            {
                bool row = y < bottom || y >= h - top;
                for (int x = 0; x < w; x++)
                {
                    if (!row && x >= left && x < w - right) continue;
                    int i = (y * w + x) * 4;
                    rgba[i] = r; rgba[i + 1] = g; rgba[i + 2] = b; rgba[i + 3] = 255;
                }
            }
        }
    }
}
