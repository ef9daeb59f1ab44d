// Stand-in for Unity's engine: Random, one shared generator (value in [0, 1], Range).
namespace UnityEngine
{
    public static partial class Random
    {
        static System.Random rng = new System.Random();

        public static float value => (float)rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }
}
