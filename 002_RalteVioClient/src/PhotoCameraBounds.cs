using RalteVio.Net;
using RalteVio.Net.Apartment;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Где может летать камера фоторежима: не дальше MaxDistance от головы своего аватара, не ниже его ног и не
    /// выше потолка, не за пределами квартиры и не сквозь стены и мебель.
    /// </summary>
    public static class PhotoCameraBounds
    {
        public const float MaxDistance = 6f;
        /// <summary>The camera's own size: how close it may come to a wall, the floor or the ceiling.</summary>
        public const float Radius = 0.15f;
        public const float HeadHeight = 1.5f;
        private const float Skin = 0.01f;

        private static readonly RaycastHit[] hits = new RaycastHit[32];

        /// <summary>The point the camera may reach on its way from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static Vector3 Move(Vector3 from, Vector3 to, PlayerAvatar avatar)
        {
            Vector3 target = to;
            if (avatar != null)
            {
                Vector3 feet = avatar.transform.position;
                Vector3 head = feet + Vector3.up * HeadHeight;
                Vector3 offset = target - head;
                if (offset.magnitude > MaxDistance) target = head + offset.normalized * MaxDistance;
                if (target.y < feet.y + Radius) target.y = feet.y + Radius;
            }
            if (ApartmentRuntime.HasTemplate)
            {
                float ceiling = ApartmentRuntime.CeilingHeightAt(target) - Radius;
                if (target.y > ceiling) target.y = ceiling;
                // Outside the floor plan the camera keeps its place across and moves only up or down.
                var floor = ApartmentRuntime.Floor;
                if (floor != null && floor.Count > 0 && !floor.ContainsPoint(new Vector2(target.x, target.z)))
                {
                    target.x = from.x;
                    target.z = from.z;
                }
            }

            // Walls and furniture stop it; avatars and what it already touches at the start do not.
            Vector3 step = target - from;
            float length = step.magnitude;
            if (length < 0.0001f) return target;
            Vector3 direction = step / length;
            float allowed = length;
            int count = Physics.SphereCastNonAlloc(from, Radius, direction, hits, length, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || hits[i].distance <= 0f || c.GetComponentInParent<PlayerAvatar>() != null) continue;
                allowed = Mathf.Min(allowed, Mathf.Max(0f, hits[i].distance - Skin));
            }
            return from + direction * allowed;
        }
    }
}
