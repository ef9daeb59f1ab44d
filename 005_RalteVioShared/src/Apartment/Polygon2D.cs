using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    /// <summary>
    /// Shared XZ point-in-polygon helpers for Apartment geometry. Polygon is an open
    /// vertex ring (closed implicitly).
    /// </summary>
    public static class Polygon2D
    {
        /// <summary>
        /// Ray-cast containment, inclusive of the boundary by a small epsilon: points within
        /// eps of an edge count as inside.
        /// </summary>
        public static bool Contains(Vector2[] poly, Vector2 p, float eps)
        {
            if (poly == null || poly.Length < 3)
            {
                return false;
            }
            // Checked before the ray cast so that points on or near an edge count as inside,
            // whatever the crossing parity says.
            if (DistanceToEdges(poly, p) <= eps)
            {
                return true;
            }
            bool inside = false;
            int n = poly.Length;
            int j = n - 1;
            for (int i = 0; i < n; i++)
            {
                Vector2 pi = poly[i];
                Vector2 pj = poly[j];
                // Half-open crossing test: a vertex lying on the ray is counted for one edge only,
                // and horizontal edges are skipped, so the division below never divides by zero.
                if ((pi.y > p.y) != (pj.y > p.y))
                {
                    float x = (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x;
                    if (p.x < x)
                    {
                        inside = !inside;
                    }
                }
                j = i;
            }
            return inside;
        }

        public static float DistanceToEdges(Vector2[] poly, Vector2 p)
        {
            // An empty or null polygon gives float.MaxValue, so it never counts as near an edge.
            float best = float.MaxValue;
            if (poly == null)
            {
                return best;
            }
            int n = poly.Length;
            int j = n - 1;
            for (int i = 0; i < n; i++)
            {
                best = Mathf.Min(best, DistanceToSegment(p, poly[j], poly[i]));
                j = i;
            }
            return best;
        }

        public static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // A zero-length segment is measured as the distance to its start point.
            float t = len2 > 1e-12f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
            return ((a + ab * t) - p).magnitude;
        }

        /// <summary>
        /// Offset the polygon boundary inward by <paramref name="distance"/> meters. Each vertex is
        /// pushed along the angle bisector of its adjacent edges; a hairpin fold falls back to the
        /// edge normal. Returns null for a degenerate (zero-extent) outline.
        /// </summary>
        public static Vector2[] Inset(Vector2[] poly, float distance)
        {
            if (poly == null)
            {
                return null;
            }
            var clean = new List<Vector2>(poly.Length);
            foreach (Vector2 p in poly)
            {
                // Consecutive duplicate vertices are dropped; they would give zero-length edges
                // whose normalized direction is zero.
                if (clean.Count == 0 || (p - clean[clean.Count - 1]).sqrMagnitude > 1e-10f)
                {
                    clean.Add(p);
                }
            }
            // A ring repeating its first vertex at the end is treated as open.
            if (clean.Count > 1 && (clean[0] - clean[clean.Count - 1]).sqrMagnitude <= 1e-10f)
            {
                clean.RemoveAt(clean.Count - 1);
            }
            int n = clean.Count;
            if (n < 3)
            {
                return null;
            }
            Vector2[] v = clean.ToArray();
            float area = SignedArea(v);
            if (Mathf.Abs(area) < 1e-8f)
            {
                return null;
            }
            // The sign of the area gives the winding, so the inset works for both clockwise and
            // counter-clockwise outlines.
            float sign = area > 0f ? 1f : -1f; // inward is to the left of travel in +y-up XZ
            var result = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = v[(i + n - 1) % n];
                Vector2 cur = v[i];
                Vector2 next = v[(i + 1) % n];
                Vector2 d1 = (cur - prev).normalized;
                Vector2 d2 = (next - cur).normalized;
                Vector2 n1 = new Vector2(-d1.y, d1.x) * sign; // inward edge normals
                Vector2 n2 = new Vector2(-d2.y, d2.x) * sign;
                float dot = Vector2.Dot(n1, n2);
                // For a near-reversal, 1 + dot approaches zero and the bisector length would blow
                // up. Otherwise, at a square corner dot = 0, so the vertex moves by (n1 + n2) *
                // distance: sqrt(2) * distance diagonally, which is distance from each edge.
                if (dot < -0.999f)
                {
                    result[i] = cur + n1 * distance; // hairpin fold: just use the edge normal
                }
                else
                {
                    // bisector offset
                    result[i] = cur + (n1 + n2) * (distance / (1f + dot));
                }
            }
            return result;
        }

        public static float SignedArea(Vector2[] poly)
        {
            if (poly == null || poly.Length < 3)
            {
                return 0f;
            }
            float area = 0f;
            int n = poly.Length;
            int j = n - 1;
            for (int i = 0; i < n; i++)
            {
                area += poly[j].x * poly[i].y - poly[i].x * poly[j].y;
                j = i;
            }
            return area * 0.5f;
        }
    }
}
