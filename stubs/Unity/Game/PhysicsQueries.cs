// Stand-in for Unity's physics: the queries the client (002) calls beyond Physics.cs: rays by Ray, sphere casts
// (a sphere swept along the ray: the first distance at which it touches each collider; colliders it already touches
// at the start are reported at distance 0) and sphere overlaps, over the same box and capsule shapes.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        /// <summary>
        /// Ray, sphere-cast and sphere-overlap queries, each testing every matching collider's
        /// shape in turn.
        /// </summary>
        public const int AllLayers = ~0;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var list = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Shape().Raycast(ray.origin, ray.direction, out float t) && t <= maxDistance)
                    list.Add(new RaycastHit { collider = c, point = ray.GetPoint(t), distance = t });
            return list.ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null || direction.sqrMagnitude < 1e-12f) return 0;
            Vector3 dir = direction.normalized;
            var sphere = PhysicsShape.Capsule(origin, origin, radius);
            float step = Mathf.Max(0.005f, radius * 0.5f);
            int n = 0;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                var shape = c.Shape();
                // A sphere that overlaps a collider at the start is reported with its point set to
                // the origin, where Unity gives a zero point.
                if (PhysicsShape.Overlap(sphere, shape)) { results[n++] = new RaycastHit { collider = c, point = origin, distance = 0f }; continue; }
                // Broad phase: the ray against the collider's box grown by the radius.
                var grown = Collider.BoundsOf(shape);
                grown.size += Vector3.one * (2f * radius);
                if (!grown.IntersectRay(new Ray(origin, dir), out float enter) || enter > maxDistance) continue;
                float free = Mathf.Max(0f, enter - step), hit = -1f;
                for (float d = free + step; ; d += step)
                {
                    float at = Mathf.Min(d, maxDistance);
                    if (PhysicsShape.Overlap(sphere.Moved(dir * at), shape)) { hit = at; break; }
                    free = at;
                    if (at >= maxDistance) break;
                }
                if (hit < 0f) continue;
                for (int k = 0; k < 14; k++) { float mid = (free + hit) * 0.5f; if (PhysicsShape.Overlap(sphere.Moved(dir * mid), shape)) hit = mid; else free = mid; }
                // The point is the sphere's leading edge along the ray at the hit distance, not
                // the contact point on the collider that Unity reports.
                results[n++] = new RaycastHit { collider = c, point = origin + dir * (hit + radius), distance = hit };
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapCapsuleNonAlloc(position, position, radius, results, layerMask, queryTriggerInteraction);
    }
}
