/*
 * Pure static 2D geometry on polygons given as vertex arrays. Self-intersection is found by
 * testing every pair of non-adjacent edges with a strict crossing test based on cross-product
 * signs. Minimum width is measured only over the vertices returned by ConvexHull, which uses the
 * monotone-chain method.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    // Геометрические хелперы: самопересечение полигона, пересечение отрезков,
    // минимальная ширина, выпуклая оболочка.
    public static class Geometry2D
    {
        public static bool SelfIntersects(Vector2[] poly)
        {
            int n = poly.Length;
            for (int i = 0; i < n; i++)
            {
                Vector2 a1 = poly[i];
                Vector2 a2 = poly[(i + 1) % n];
                // Each unordered pair of edges is checked once. The skip covers consecutive edges,
                // including the last edge with the first one through the modulo: for i = 0 and j =
                // n-1, (j+1) % n is 0.
                for (int j = i + 1; j < n; j++)
                {
                    if (j == i || (j + 1) % n == i || (i + 1) % n == j)
                    {
                        continue; // смежные ребра делят вершину
                    }
                    if (SegmentsIntersect(a1, a2, poly[j], poly[(j + 1) % n]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool SegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
        {
            // d1 and d2 give the side of line q1q2 on which each end of p lies, and d3 and d4 do
            // the same for q's ends against p. Both pairs need strictly opposite signs, so
            // segments that touch at an endpoint or overlap collinearly return false. Example:
            // (0,0)-(2,2) against (0,2)-(2,0) gives d1 = -4, d2 = 4, d3 = 4, d4 = -4, so they
            // cross.
            float d1 = Cross(q2 - q1, p1 - q1);
            float d2 = Cross(q2 - q1, p2 - q1);
            float d3 = Cross(p2 - p1, q1 - p1);
            float d4 = Cross(p2 - p1, q2 - p1);
            const float eps = 1e-7f;
            return ((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps))
                && ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps));
        }

        /// <summary>
        /// The z component of the 3D cross product. It is positive when b turns counter-clockwise
        /// from a.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        // Минимальная ширина полигона: наименьшая по ребрам выпуклой оболочки
        // наибольшая удаленность вершин от ребра.
        public static float MinWidth(Vector2[] poly)
        {
            var hull = ConvexHull(poly);
            // Fewer than three hull points means all input points are collinear or coincide, so
            // the width is 0.
            if (hull.Count < 3)
            {
                return 0f;
            }
            float best = float.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                Vector2 a = hull[i];
                Vector2 dir = (hull[(i + 1) % hull.Count] - a);
                float len = dir.magnitude;
                if (len < 1e-6f)
                {
                    continue;
                }
                float maxDist = 0f;
                for (int k = 0; k < hull.Count; k++)
                {
                    // The distance of each vertex from the edge's line is |cross| / len. For a 2
                    // by 1 rectangle, the horizontal edges give 1 and the vertical edges give 2,
                    // so the result is 1.
                    maxDist = Mathf.Max(maxDist, Mathf.Abs(Cross(dir, hull[k] - a)) / len);
                }
                best = Mathf.Min(best, maxDist);
            }
            return best;
        }

        public static List<Vector2> ConvexHull(Vector2[] points)
        {
            var sorted = new List<Vector2>(points);
            // Points are sorted by x, then by y, so the first pass builds the lower chain from
            // left to right and the second pass builds the upper chain from right to left.
            sorted.Sort((p, q) => p.x != q.x ? p.x.CompareTo(q.x) : p.y.CompareTo(q.y));
            var hull = new List<Vector2>();
            for (int pass = 0; pass < 2; pass++) // нижняя и верхняя цепочки
            {
                int start = hull.Count;
                for (int i = 0; i < sorted.Count; i++)
                {
                    Vector2 p = sorted[pass == 0 ? i : sorted.Count - 1 - i];
                    // The last point is popped while the turn it makes is not strictly
                    // counter-clockwise. Using <= 0 also drops collinear points.
                    while (hull.Count >= start + 2
                        && Cross(hull[hull.Count - 1] - hull[hull.Count - 2],
                            p - hull[hull.Count - 2]) <= 0f)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                // The last point of each chain is the first point of the next chain, or of the
                // hull itself, so it is removed to avoid a duplicate vertex.
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }
    }
}
