// Stand-in for Unity's physics: plain geometry, no simulation. Box colliders and character controllers (upright
// capsules) in active objects answer ray and overlap queries from their current transforms; CharacterController.Move
// moves and stops on them. Only the queries the project's compiled files call.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    [Flags]
    public enum CollisionFlags { None = 0, Above = 2, Below = 4 }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>World-space axis-aligned box around the shape.</summary>
        public Bounds bounds => BoundsOf(Shape());

        internal static Bounds BoundsOf(in PhysicsShape s)
        {
            Vector3 e = s.Box ? new Vector3(Extent(s, 0), Extent(s, 1), Extent(s, 2)) : Vector3.one * s.Radius;
            Vector3 a = s.P0, b = s.P1;
            var min = new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z)) - e;
            var max = new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z)) + e;
            return new Bounds((min + max) * 0.5f, max - min);
        }

        static float Extent(in PhysicsShape s, int i) =>
            Mathf.Abs(PhysicsShape.Get(s.Axis0, i)) * s.Half.x + Mathf.Abs(PhysicsShape.Get(s.Axis1, i)) * s.Half.y
            + Mathf.Abs(PhysicsShape.Get(s.Axis2, i)) * s.Half.z;

        internal virtual PhysicsShape MakeShape() => PhysicsShape.Capsule(transform.position, transform.position, 0f);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3) Sizes => (center, size);

        internal override PhysicsShape MakeShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Quaternion r = t.rotation;
            var half = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
            return PhysicsShape.OrientedBox(t.TransformPoint(center), r, half);
        }
    }

    public partial class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public bool isGrounded { get; private set; }
        internal override (Vector3, Vector3) Sizes => (center, new Vector3(radius, height, 0f));

        /// <summary>Upright capsule: radius scaled by the larger of x/z scale, height by y scale.</summary>
        internal override PhysicsShape MakeShape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float half = Mathf.Max(0f, height * Mathf.Abs(s.y) * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            return PhysicsShape.Capsule(c - Vector3.up * half, c + Vector3.up * half, r);
        }

        /// <summary>
        /// Moves by motion, horizontal part first, stopping at the first solid collider in the way (its own and
        /// its children's colliders, triggers and colliders it already overlaps do not stop it; one it only touches, as
        /// when set down on the floor, still bears it). A blocked horizontal move slides along x and z; a blocked
        /// vertical move sets Below (grounded) or Above.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var collisionFlags = CollisionFlags.None;
            if (!enabled || !gameObject.activeInHierarchy) return collisionFlags;
            var start = Shape();
            var inner = start;
            inner.Radius -= 0.001f;
            var solids = new List<PhysicsShape>();
            var below = new List<PhysicsShape>();
            foreach (var c in Physics.Colliders(~0, QueryTriggerInteraction.Ignore))
            {
                if (c == this || c.transform.IsChildOf(transform)) continue;
                var s = c.Shape();
                if (!PhysicsShape.Overlap(start, s)) solids.Add(s);
                else if (!PhysicsShape.Overlap(inner, s)) below.Add(s);
            }
            below.AddRange(solids);
            Vector3 offset = Vector3.zero;
            var flat = new Vector3(motion.x, 0f, motion.z);
            if (!Sweep(start, solids, ref offset, flat))
            {
                Vector3 left = flat - offset;
                Sweep(start, solids, ref offset, new Vector3(left.x, 0f, 0f));
                Sweep(start, solids, ref offset, new Vector3(0f, 0f, left.z));
            }
            if (!Sweep(start, motion.y < 0f ? below : solids, ref offset, new Vector3(0f, motion.y, 0f)))
                collisionFlags |= motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
            transform.position += offset;
            isGrounded = (collisionFlags & CollisionFlags.Below) != 0;
            return collisionFlags;
        }

        /// <summary>Adds as much of delta to offset as stays clear; false when something was hit.</summary>
        static bool Sweep(PhysicsShape start, List<PhysicsShape> solids, ref Vector3 offset, Vector3 delta)
        {
            float len = delta.magnitude;
            if (len < 1e-6f) return true;
            Vector3 from = offset;
            bool Clear(float f)
            {
                var moved = start.Moved(from + delta * f);
                foreach (var s in solids) if (PhysicsShape.Overlap(moved, s)) return false;
                return true;
            }
            // Steps of at most half a radius, so nothing thinner than that is tunnelled through.
            int steps = Math.Max(1, (int)Math.Ceiling(len / Mathf.Max(0.01f, start.Radius * 0.5f)));
            float free = 0f;
            for (int i = 1; i <= steps; i++)
            {
                float f = (float)i / steps;
                if (Clear(f)) { free = f; continue; }
                float lo = free, hi = f;
                for (int k = 0; k < 14; k++) { float mid = (lo + hi) * 0.5f; if (Clear(mid)) lo = mid; else hi = mid; }
                offset += delta * lo;
                return false;
            }
            offset += delta;
            return true;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Queries read the transforms as they are, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        static Collider[] found;                  // every collider in the scenes, in hierarchy order, as of foundVersion
        static int foundVersion = -1;

        /// <summary>Enabled colliders in active objects that pass the layer mask and trigger rule, in hierarchy order.</summary>
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            if (foundVersion != Engine.HierarchyVersion)
            {
                found = Object.FindObjectsByType<Collider>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foundVersion = Engine.HierarchyVersion;
            }
            foreach (var c in found)
            {
                if (!c || !c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>
        /// Every collider the ray enters within maxDistance, in no particular order; a collider holding the origin
        /// is not reported. Returns how many were written.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null || direction.sqrMagnitude < 1e-12f) return 0;
            Vector3 dir = direction.normalized;
            int n = 0;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.Shape().Raycast(origin, dir, out float t) && t <= maxDistance)
                    results[n++] = new RaycastHit { collider = c, point = origin + dir * t, distance = t };
            }
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = PhysicsShape.OrientedBox(center, orientation, halfExtents);
            var list = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (PhysicsShape.Overlap(box, c.Shape())) list.Add(c);
            return list.ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null) return 0;
            var capsule = PhysicsShape.Capsule(point0, point1, radius);
            int n = 0;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (PhysicsShape.Overlap(capsule, c.Shape())) results[n++] = c;
            }
            return n;
        }
    }

    /// <summary>
    /// A world-space shape: an oriented box (centre P0 = P1, three unit axes, half sizes) or a capsule (segment
    /// P0–P1 swept by Radius; a sphere when the ends meet). Touching is not overlapping.
    /// </summary>
    internal struct PhysicsShape
    {
        public bool Box;
        public Vector3 P0, P1;
        public float Radius;
        public Vector3 Axis0, Axis1, Axis2, Half;

        public static PhysicsShape OrientedBox(Vector3 center, Quaternion rotation, Vector3 half) => new PhysicsShape
        {
            Box = true, P0 = center, P1 = center,
            Axis0 = rotation * Vector3.right, Axis1 = rotation * Vector3.up, Axis2 = rotation * Vector3.forward, Half = half,
        };

        public static PhysicsShape Capsule(Vector3 p0, Vector3 p1, float radius) =>
            new PhysicsShape { P0 = p0, P1 = p1, Radius = radius };

        public PhysicsShape Moved(Vector3 by) { var s = this; s.P0 += by; s.P1 += by; return s; }

        Vector3 Axis(int i) => i == 0 ? Axis0 : i == 1 ? Axis1 : Axis2;

        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        /// <summary>A point in the box's own frame, relative to its centre.</summary>
        Vector3 ToLocal(Vector3 p) { Vector3 d = p - P0; return new Vector3(Vector3.Dot(d, Axis0), Vector3.Dot(d, Axis1), Vector3.Dot(d, Axis2)); }

        float BoxDistance(Vector3 local)
        {
            float dx = Mathf.Max(0f, Mathf.Abs(local.x) - Half.x), dy = Mathf.Max(0f, Mathf.Abs(local.y) - Half.y),
                dz = Mathf.Max(0f, Mathf.Abs(local.z) - Half.z);
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Distance from a segment to this box; convex along the segment, so a ternary search finds it.</summary>
        float SegmentBoxDistance(Vector3 a, Vector3 b)
        {
            Vector3 la = ToLocal(a), lb = ToLocal(b);
            if (a == b) return BoxDistance(la);                 // a sphere's centre: no search
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (BoxDistance(Vector3.Lerp(la, lb, m1)) <= BoxDistance(Vector3.Lerp(la, lb, m2))) hi = m2; else lo = m1;
            }
            return Mathf.Min(BoxDistance(Vector3.Lerp(la, lb, (lo + hi) * 0.5f)), Mathf.Min(BoxDistance(la), BoxDistance(lb)));
        }

        /// <summary>Whether a capsule's world box, grown by its radius and a millimetre (more than any rounding), misses
        /// this box's: then no point of it is near enough to overlap, and the search is not needed.</summary>
        bool Apart(in PhysicsShape capsule)
        {
            for (int i = 0; i < 3; i++)
            {
                float e = Mathf.Abs(Get(Axis0, i)) * Half.x + Mathf.Abs(Get(Axis1, i)) * Half.y + Mathf.Abs(Get(Axis2, i)) * Half.z;
                float lo = Mathf.Min(Get(capsule.P0, i), Get(capsule.P1, i)), hi = Mathf.Max(Get(capsule.P0, i), Get(capsule.P1, i));
                float gap = Mathf.Max(lo - (Get(P0, i) + e), (Get(P0, i) - e) - hi);
                if (gap > capsule.Radius + 0.001f) return true;
            }
            return false;
        }

        public static bool Overlap(in PhysicsShape a, in PhysicsShape b)
        {
            if (a.Box && b.Box) return BoxesOverlap(a, b);
            if (a.Box) return !a.Apart(b) && a.SegmentBoxDistance(b.P0, b.P1) < b.Radius;
            if (b.Box) return !b.Apart(a) && b.SegmentBoxDistance(a.P0, a.P1) < a.Radius;
            return SegmentDistance(a.P0, a.P1, b.P0, b.P1) < a.Radius + b.Radius;
        }

        /// <summary>Separating-axis test over the 15 candidate axes of two oriented boxes.</summary>
        static bool BoxesOverlap(in PhysicsShape a, in PhysicsShape b)
        {
            Vector3 d = b.P0 - a.P0;
            var axes = new List<Vector3> { a.Axis0, a.Axis1, a.Axis2, b.Axis0, b.Axis1, b.Axis2 };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 c = Vector3.Cross(a.Axis(i), b.Axis(j));
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            foreach (var axis in axes)
            {
                float ra = a.Half.x * Mathf.Abs(Vector3.Dot(a.Axis0, axis)) + a.Half.y * Mathf.Abs(Vector3.Dot(a.Axis1, axis)) + a.Half.z * Mathf.Abs(Vector3.Dot(a.Axis2, axis));
                float rb = b.Half.x * Mathf.Abs(Vector3.Dot(b.Axis0, axis)) + b.Half.y * Mathf.Abs(Vector3.Dot(b.Axis1, axis)) + b.Half.z * Mathf.Abs(Vector3.Dot(b.Axis2, axis));
                if (Mathf.Abs(Vector3.Dot(d, axis)) >= ra + rb) return false;
            }
            return true;
        }

        /// <summary>Closest distance between segments p1–q1 and p2–q2.</summary>
        static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) return r.magnitude;
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
        }

        /// <summary>First entry of the ray (unit dir) into the shape; false when it misses or starts inside.</summary>
        public bool Raycast(Vector3 origin, Vector3 dir, out float t)
        {
            t = 0f;
            if (Box)
            {
                Vector3 o = ToLocal(origin), d = new Vector3(Vector3.Dot(dir, Axis0), Vector3.Dot(dir, Axis1), Vector3.Dot(dir, Axis2));
                if (Mathf.Abs(o.x) < Half.x && Mathf.Abs(o.y) < Half.y && Mathf.Abs(o.z) < Half.z) return false;
                float tmin = 0f, tmax = float.MaxValue;
                int hitAxis = -1;
                for (int i = 0; i < 3; i++)
                {
                    float oi = Get(o, i), di = Get(d, i), h = Get(Half, i);
                    if (Mathf.Abs(di) < 1e-9f) { if (Mathf.Abs(oi) > h) return false; continue; }
                    float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; hitAxis = i; }
                    tmax = Mathf.Min(tmax, t2);
                    if (tmin > tmax) return false;
                }
                if (hitAxis < 0) return false;
                t = tmin;
                return true;
            }
            if (SegmentDistance(origin, origin, P0, P1) < Radius) return false;
            float best = float.MaxValue;
            Vector3 ba = P1 - P0, oa = origin - P0;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard;
            if (baba > 1e-12f && qa > 1e-12f)
            {
                float qb = baba * Vector3.Dot(dir, oa) - baoa * bard;
                float qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - Radius * Radius * baba;
                float h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    float tb = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + tb * bard;
                    if (tb >= 0f && y > 0f && y < baba) best = tb;
                }
            }
            foreach (var c in new[] { P0, P1 })
            {
                Vector3 oc = origin - c;
                float b = Vector3.Dot(dir, oc), h = b * b - (Vector3.Dot(oc, oc) - Radius * Radius);
                if (h < 0f) continue;
                float ts = -b - Mathf.Sqrt(h);
                if (ts >= 0f && ts < best) best = ts;
            }
            if (best == float.MaxValue) return false;
            t = best;
            return true;
        }
    }
}
