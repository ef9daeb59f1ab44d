/*
 * Turns one wall of a template into quads in the wall's own (u, v, d) frame, plus flat threshold
 * strips at door openings. Shape reads the wall's endpoints, thickness and height from the
 * template and asks ApartmentWallJoints for the usable span between its end joints. It then has
 * ApartmentMeshMath cut that span into holes and solid rectangles, and hands both lists to Quads.
 * ToPlan and NormalToPlan carry any quad point or normal into plan metres, while Thresholds and
 * PolygonBeside work from a finished WallShape and the room polygons.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    // A wall's faces in its own local frame: u along the wall from its A
    // end, v up, d across the wall (+d = inner face).
    public static class ApartmentWallFaces
    {
        public const float ThresholdLift = 0.002f;

        // How far a door threshold reaches past the wall centreline or face.
        public const float ThresholdOverlap = 0.01f;

        /// <summary>
        /// Holds everything Shape derives for one wall. A, Dir and Left are plan vectors, while the
        /// U values, Height, Half and all three lists are in the wall-local frame.
        /// </summary>
        public sealed class WallShape
        {
            public int Index;
            public Vector2 A, Dir, Left;
            public float Length;
            public float Height;
            public float Half;
            public float UStart, UEnd;
            public WallEndJoint Start, End;
            public List<WallHole> Holes;
            public List<WallRect> Rects;
            public List<WallQuad> Quads;
        }

        public static WallShape Shape(ApartmentTemplate t, int index)
        {
            var w = t.Walls[index];
            // Returns null for the walls Validate rejects: endpoints that are not finite pairs, or
            // a length under 0.05 m. An index outside Walls throws.
            if (w == null || !ApartmentTemplate.IsPoint(w.A) || !ApartmentTemplate.IsPoint(w.B)) return null;
            var a = ApartmentTemplate.P(w.A);
            var b = ApartmentTemplate.P(w.B);
            float len = (b - a).magnitude;
            if (len < 0.05f) return null;
            var s = new WallShape { Index = index, A = a, Length = len };
            s.Dir = (b - a) / len;
            // Left is Dir turned 90 degrees counter-clockwise in plan, the same side
            // ValidateConnectivity calls left. Example: a wall from (0, 0) to (4, 0) has Dir (1,
            // 0) and Left (0, 1).
            s.Left = new Vector2(-s.Dir.y, s.Dir.x); // +d = inner face
            s.Half = t.WallThicknessOf(w) * 0.5f;
            s.Height = t.WallHeightOf(w);
            // The order matters: holes and solid rects are computed inside UStart..UEnd, so the
            // joint span must be known first, and the quads need both lists.
            ApartmentWallJoints.Span(t, index, out s.UStart, out s.UEnd, out s.Start, out s.End);
            s.Holes = ApartmentMeshMath.Holes(w, len, s.Height, s.UStart, s.UEnd);
            s.Rects = ApartmentMeshMath.SolidRects(s.UStart, s.UEnd, s.Height, s.Holes);
            s.Quads = Quads(s.Rects, s.Holes, s.UStart, s.UEnd, s.Height, s.Half, s.Start, s.End);
            return s;
        }

        // Inner and outer faces of the solid parts, the top where a part
        // reaches the wall's height, end caps where the joints ask for
        // them, and the reveals, lintel and sill of every hole.
        public static List<WallQuad> Quads(List<WallRect> rects, List<WallHole> holes, float uStart, float uEnd, float height, float half, WallEndJoint start, WallEndJoint end)
        {
            var list = new List<WallQuad>();
            foreach (var r in rects)
            {
                // For solid parts, the inner face goes on submesh 0 at d = +half. The outer face
                // goes on submesh 1 at d = -half, with its texture direction flipped.
                list.Add(Make(
                    new Vector3(r.U0, r.V0, half), new Vector3(r.U1, r.V0, half),
                    new Vector3(r.U1, r.V1, half), new Vector3(r.U0, r.V1, half),
                    Vector3.forward, 0, true, false, "inner"));
                list.Add(Make(
                    new Vector3(r.U0, r.V0, -half), new Vector3(r.U1, r.V0, -half),
                    new Vector3(r.U1, r.V1, -half), new Vector3(r.U0, r.V1, -half),
                    Vector3.back, 1, true, true, "outer"));
                // Only a rectangle whose top is within 1e-4 of the wall height gets a top quad.
                if (r.V1 >= height - 1e-4f)
                    list.Add(Make(
                        new Vector3(r.U0, r.V1, -half), new Vector3(r.U1, r.V1, -half),
                        new Vector3(r.U1, r.V1, half), new Vector3(r.U0, r.V1, half),
                        Vector3.up, 0, true, false, "top"));
            }
            // Any CapOuter value other than false puts the cap on submesh 1. A cap spans the full
            // height at UStart or UEnd without regard to holes.
            if (start.Cap)
                list.Add(Make(
                    new Vector3(uStart, 0, -half), new Vector3(uStart, 0, half),
                    new Vector3(uStart, height, half), new Vector3(uStart, height, -half),
                    Vector3.left, start.CapOuter != false ? 1 : 0, false, false, "cap"));
            if (end.Cap)
                list.Add(Make(
                    new Vector3(uEnd, 0, -half), new Vector3(uEnd, 0, half),
                    new Vector3(uEnd, height, half), new Vector3(uEnd, height, -half),
                    Vector3.right, end.CapOuter != false ? 1 : 0, false, false, "cap"));
            // A hole's two side faces point into the opening, +u at U0 and -u at U1. The lintel
            // faces down and exists only when the hole stops below the wall top. The sill faces up
            // and exists only when the hole starts above the floor, so a door that reaches the
            // floor gets none.
            foreach (var h in holes)
            {
                list.Add(Make(
                    new Vector3(h.U0, h.V0, -half), new Vector3(h.U0, h.V0, half),
                    new Vector3(h.U0, h.V1, half), new Vector3(h.U0, h.V1, -half),
                    Vector3.right, 0, false, false, "reveal"));
                list.Add(Make(
                    new Vector3(h.U1, h.V0, -half), new Vector3(h.U1, h.V0, half),
                    new Vector3(h.U1, h.V1, half), new Vector3(h.U1, h.V1, -half),
                    Vector3.left, 0, false, false, "reveal"));
                if (h.V1 < height - 1e-4f)
                    list.Add(Make(
                        new Vector3(h.U0, h.V1, -half), new Vector3(h.U1, h.V1, -half),
                        new Vector3(h.U1, h.V1, half), new Vector3(h.U0, h.V1, half),
                        Vector3.down, 0, true, false, "lintel"));
                if (h.V0 > 1e-4f)
                    list.Add(Make(
                        new Vector3(h.U0, h.V0, -half), new Vector3(h.U1, h.V0, -half),
                        new Vector3(h.U1, h.V0, half), new Vector3(h.U0, h.V0, half),
                        Vector3.up, 0, true, false, "sill"));
            }
            return list;
        }

        static WallQuad Make(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n, int submesh, bool alongU, bool flipU, string kind)
        {
            return new WallQuad { P0 = p0, P1 = p1, P2 = p2, P3 = p3, Normal = n, Submesh = submesh, UvAlongU = alongU, FlipU = flipU, Kind = kind };
        }

        // wall-local (u, v, d) -> PLAN metres.
        public static Vector3 ToPlan(WallShape s, Vector3 local)
        {
            // Example: with A (1, 2), Dir (1, 0) and Left (0, 1), local (3, 2.1, 0.06) maps to
            // plan (4, 2.1, 2.06), with height carried in y.
            var o = s.A + s.Dir * local.x + s.Left * local.z;
            return new Vector3(o.x, local.y, o.y);
        }

        public static Vector3 NormalToPlan(WallShape s, Vector3 local)
        {
            // Directions leave out the A offset.
            var d = s.Dir * local.x + s.Left * local.z;
            return new Vector3(d.x, local.y, d.y);
        }

        // A threshold quad through every door hole that does not already
        // lie inside a room polygon, spanning the hole along the wall.
        public static List<UnityEngine.Vector2[]> Thresholds(WallShape s, List<UnityEngine.Vector2[]> polys)
        {
            var list = new List<UnityEngine.Vector2[]>();
            foreach (var h in s.Holes)
            {
                if (!h.IsDoor) continue;
                // The centre of the hole on the wall centreline.
                var mid = s.A + s.Dir * ((h.U0 + h.U1) * 0.5f);
                bool inside = false;
                foreach (var p in polys)
                    if (Polygon2D.Contains(p, mid, 1e-4f)) { inside = true; break; }
                if (inside) continue; // the opening already lies inside a room
                // room is the +d side and yard is the -d side.
                bool room = PolygonBeside(polys, mid, s.Left, s.Half) >= 0;
                bool yard = PolygonBeside(polys, mid, -s.Left, s.Half) >= 0;
                // A side that alone meets a room polygon gets only the
                // overlap past the centreline; the other side reaches past
                // the wall face by the overlap.
                float back = yard && !room ? ThresholdOverlap : s.Half + ThresholdOverlap;
                float front = room && !yard ? ThresholdOverlap : s.Half + ThresholdOverlap;
                var a = s.A + s.Dir * h.U0;
                var b = s.A + s.Dir * h.U1;
                // The corners run a and b on the -d side, then b and a on the +d side, so the four
                // points go around the strip without crossing.
                list.Add(new[] {
                    a - s.Left * back, b - s.Left * back, b + s.Left * front, a + s.Left * front });
            }
            return list;
        }

        public static int PolygonBeside(List<UnityEngine.Vector2[]> polys, UnityEngine.Vector2 mid, UnityEngine.Vector2 normal, float half)
        {
            // Probes the same way as ApartmentTemplate.RoomAt: outward from the face in 5 cm steps
            // up to about 0.4 m, returning the first containing polygon in list order, or -1 if
            // none.
            for (float d = half + 0.05f; d <= half + 0.4f; d += 0.05f)
            {
                var p = mid + normal * d;
                for (int i = 0; i < polys.Count; i++)
                    if (Polygon2D.Contains(polys[i], p, 1e-4f)) return i;
            }
            return -1;
        }
    }
}
