using UnityEngine;
using RalteVio.Net;

namespace RalteVio.Client
{
    /// <summary>
    /// Выбор цели «в прицеле» от первого лица: по углу к направлению взгляда основной камеры
    /// и по попаданию луча из неё (собственный аватар лучом не учитывается).
    /// </summary>
    public static class LookTargeting
    {
        public const float MaxAngle = 35f;        // допуск по углу обзора
        public const float HitBonusRadius = 0.7f; // радиус вокруг точки попадания луча, в котором цель получает бонус

        // активно только от первого лица и при наличии основной камеры
        public static bool Active => ThirdPersonCamera.FirstPersonView && Camera.main != null;

        public static bool TryGetRay(out Ray ray)
        {
            var cam = Camera.main;
            if (cam == null) { ray = default; return false; }
            ray = new Ray(cam.transform.position, cam.transform.forward);
            return true;
        }

        // угол между направлением взгляда и направлением на точку
        public static float AngleTo(Vector3 point)
        {
            Ray ray;
            // With no camera, 180° puts every target outside MaxAngle.
            if (!TryGetRay(out ray)) return 180f;
            Vector3 to = point - ray.origin;
            // A point at the camera position has no direction, so it counts as dead centre.
            if (to.sqrMagnitude < 1e-6f) return 0f;
            return Vector3.Angle(ray.direction, to);
        }

        static readonly RaycastHit[] rayHits = new RaycastHit[16]; // переиспользуемый буфер, без аллокаций на Raycast

        public static bool TryHit(float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Ray ray;
            if (!TryGetRay(out ray)) return false;
            var own = PlayerAvatar.Local; // попадания в собственный аватар пропускаются
            // Hits beyond the 16-entry buffer are dropped; RaycastNonAlloc results are not sorted,
            // hence the loop for the nearest hit.
            int n = Physics.RaycastNonAlloc(ray, rayHits, maxDistance, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = rayHits[i];
                if (h.collider == null) continue;
                // Colliders anywhere under the local avatar are ignored, so the first-person body
                // never blocks the ray.
                if (own != null && h.collider.transform.IsChildOf(own.transform)) continue;
                if (h.distance < best) { best = h.distance; hit = h; found = true; }
            }
            return found;
        }

        /// <summary>Счёт — меньше лучше; float.MaxValue — вне прицела. hasHit — луч попал в точку hitPoint.</summary>
        public static float Score(Vector3 point, bool hasHit, Vector3 hitPoint)
        {
            float ang = AngleTo(point);
            float bonus = 0f;
            if (hasHit)
            {
                float dist = Vector3.Distance(hitPoint, point);
                // The bonus falls off linearly up to 30°: a point 0.35 from the hit gets 15°, so
                // 40° off-axis scores 25 and stays selectable past MaxAngle.
                if (dist < HitBonusRadius) bonus = 30f * (1f - dist / HitBonusRadius);
            }
            if (ang > MaxAngle && bonus <= 0f) return float.MaxValue;
            return ang - bonus;
        }
    }
}
