using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    /// <summary>
    /// Pure math for the third-person camera ceiling-avoidance fit. A low roof first shortens
    /// the boom, down to a floor distance; only then is the pitch lowered so the camera stays
    /// under the roof.
    /// </summary>
    public static class CameraCeilingMath
    {
        /// <summary>
        /// In place. pivotY/maxCameraY are world Y. The pitch only ever fits down, never
        /// raises (callers may feed back a previously fitted, lower, pitch).
        /// </summary>
        public static void Fit(float pivotY, float maxCameraY, float minDistance, float keepFraction,
            ref float distance, ref float pitch)
        {
            // A level or downward boom, or one with no length, never rises toward the roof, so it
            // is left unchanged.
            if (pitch <= 0f || distance <= 0f)
            {
                return;
            }
            float height = maxCameraY - pivotY;
            if (height <= 0.02f)
            {
                pitch = 0f; // no headroom above the pivot — level out
                return;
            }
            float sin = Mathf.Sin(pitch * Mathf.Deg2Rad);
            if (distance * sin <= height)
            {
                return; // the preferred boom already clears the roof
            }
            // The boom may shorten to at most keepFraction of its length, but never below
            // minDistance, and never beyond its current length. For example, distance 4, keep 0.5
            // and min 1.5 give a floor of 2.
            float floor = Mathf.Min(distance, Mathf.Max(minDistance, distance * keepFraction));
            float maxUnderRoof = height / sin;
            if (maxUnderRoof >= floor)
            {
                distance = maxUnderRoof; // longest boom under the roof at the preferred pitch
                return;
            }
            distance = floor;
            // Here height / floor < sin ≤ 1, so the result is a lower pitch. The clamp only guards
            // against rounding.
            pitch = Mathf.Asin(Mathf.Clamp01(height / floor)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Camera world-Y height for a boom (pitch measured from horizontal; positive looks
        /// down toward the pivot).
        /// </summary>
        public static float CameraHeight(float pivotY, float distance, float pitch)
        {
            return pivotY + distance * Mathf.Sin(pitch * Mathf.Deg2Rad);
        }
    }
}
