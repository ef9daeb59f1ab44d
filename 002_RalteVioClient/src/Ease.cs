using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>Кривые анимации интерфейса (t — прогресс 0..1).</summary>
    public static class Ease
    {
        /// <summary>Плавное замедление в конце — для открытия окон и появления пузырей.</summary>
        public static float OutCubic(float t)
        {
            // Shifts t into −1..0, so the result is 1 + (t − 1)³: 0 at t = 0 and 1 at t = 1, with
            // zero slope at the end.
            t = Mathf.Clamp01(t) - 1f;
            return t * t * t + 1f;
        }

        /// <summary>Плавное появление и затухание.</summary>
        public static float InOutSine(float t)
        {
            // Half a cosine period, mapping 0 → 0, 0.5 → 0.5 and 1 → 1.
            return -(Mathf.Cos(Mathf.PI * Mathf.Clamp01(t)) - 1f) * 0.5f;
        }

        /// <summary>«Пружинистое» появление с лёгким перелётом.</summary>
        public static float OutBack(float t)
        {
            t = Mathf.Clamp01(t);
            // s sets the overshoot; with 1.70158 the curve peaks about 10% above 1 before it
            // settles at 1 when t = 1.
            const float s = 1.70158f;
            float a = t - 1f;
            return 1f + (s + 1f) * a * a * a + s * a * a;
        }
    }
}
