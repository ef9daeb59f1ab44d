// Stand-in for Unity's engine: the math members the network layer (003) calls beyond those already in stubs/Unity/Math.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

        /// <summary>1 for zero and above, -1 below, as in Unity.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        /// <summary>Halves go to the even integer, as Unity's does.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Max(params float[] values)
        {
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }
    }

    public partial struct Vector3
    {
        /// <summary>Angle from one direction to the other in degrees (-180..180), signed by the turn about axis.</summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float denom = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denom < 1e-15f) return 0f;
            float angle = (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denom, -1f, 1f)) * Mathf.Rad2Deg;
            return Dot(axis, Cross(from, to)) < 0f ? -angle : angle;
        }
    }

    public partial struct Quaternion
    {
        /// <summary>Turns from toward to by at most maxDegreesDelta (along the shorter arc).</summary>
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float dot = Math.Min(Math.Abs(Dot(from, to)), 1f);
            float angle = dot > 1f - 1e-6f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
            if (angle <= 0f) return to;
            float t = Math.Min(1f, maxDegreesDelta / angle);
            // Slerp along the shorter arc.
            if (Dot(from, to) < 0f) to = new Quaternion(-to.x, -to.y, -to.z, -to.w);
            float half = (float)Math.Acos(Math.Min(Dot(from, to), 1f));
            float s = (float)Math.Sin(half);
            float a = s < 1e-6f ? 1f - t : (float)Math.Sin((1f - t) * half) / s;
            float b = s < 1e-6f ? t : (float)Math.Sin(t * half) / s;
            return new Quaternion(from.x * a + to.x * b, from.y * a + to.y * b, from.z * a + to.z * b, from.w * a + to.w * b).Normalized();
        }
    }
}
