// Stand-in for Unity's engine: what 001 calls on Mathf beyond the shared math (Perlin noise, 0..1 over the plane).
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        static readonly int[] perm = BuildPermutation();

        static int[] BuildPermutation()
        {
            var p = new int[512];
            var rng = new System.Random(1);
            var basis = new int[256];
            for (int i = 0; i < 256; i++) basis[i] = i;
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (basis[i], basis[j]) = (basis[j], basis[i]); }
            for (int i = 0; i < 512; i++) p[i] = basis[i & 255];
            return p;
        }

        /// <summary>Gradient noise in 0..1 (0.5 at integer lattice points), smooth in x and y.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x) & 255, yi = (int)Math.Floor(y) & 255;
            float xf = x - (float)Math.Floor(x), yf = y - (float)Math.Floor(y);
            float u = Fade(xf), v = Fade(yf);
            int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1], ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
            float x1 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u);
            float x2 = Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
            // Clamp01 keeps this stub's result inside 0..1, whereas Unity's PerlinNoise can return
            // values slightly below 0 or above 1. Its seeded shuffle also gives values unlike
            // Unity's at the same point.
            return Clamp01((Lerp(x1, x2, v) + 1f) / 2f);
        }

        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

        static float Grad(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }
    }
}
