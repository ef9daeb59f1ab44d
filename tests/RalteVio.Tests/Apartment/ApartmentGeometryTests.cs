/*
 * Checks the shared plan-geometry code against inputs built by hand and outputs worked out from
 * them. Points come from V, walls and openings from Wall and Opening, and templates from the
 * compact Walls spec string or the fixed 4x3 Room. Each test calls one static entry point and
 * asserts counts, or coordinates to a few decimals. The last test parses
 * ApartmentTemplateTests.Base, so edits to that JSON can change its outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalteVio.Shared.Apartment;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Apartment
{
    // Plan geometry behind the apartment meshes: polygons, wall joints, wall faces, floor triangles, plinth, overlaps.
    public class ApartmentGeometryTests
    {
        static Vector2 V(float x, float y) => new Vector2(x, y);
        /// <summary>
        /// xUnit's precision overload rounds both values to 3 decimals before comparing, so each
        /// axis must agree to about 0.0005.
        /// </summary>
        static void Near(Vector2 want, Vector2 got) { Assert.Equal(want.x, got.x, 3); Assert.Equal(want.y, got.y, 3); }
        static void Near(Vector3 want, Vector3 got) { Assert.Equal(want.x, got.x, 3); Assert.Equal(want.y, got.y, 3); Assert.Equal(want.z, got.z, 3); }

        /// <summary>
        /// Endpoints become two-element [x, z] arrays. The params array is copied into a new list,
        /// so a wall with no openings still has an empty, non-null Openings.
        /// </summary>
        static ApartmentWall Wall(float ax, float az, float bx, float bz, params ApartmentOpening[] openings)
            => new ApartmentWall { A = new[] { ax, az }, B = new[] { bx, bz }, Openings = openings.ToList() };

        static ApartmentOpening Opening(string type, float offset, float width, float height, float sill = 0f, string prefab = null)
            => new ApartmentOpening { Type = type, Offset = offset, Width = width, Height = height, Sill = sill, Prefab = prefab };

        // "ax az bx bz [thickness]; ..." with a global thickness of 0.2.
        static ApartmentTemplate Walls(string spec)
        {
            var t = new ApartmentTemplate { WallThickness = 0.2f };
            // Walls are split on ';' and numbers on spaces, and parsing uses the invariant culture
            // so '0.3' reads the same under any locale. For example, "0 0 4 0 0.3;4 0 4 3" gives a
            // 0.3-thick wall (0,0)-(4,0) and a wall (4,0)-(4,3) whose thickness is left unset,
            // which the joint cases treat as the template's 0.2.
            foreach (var w in spec.Split(';'))
            {
                var f = w.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                var wall = Wall(f[0], f[1], f[2], f[3]);
                if (f.Length > 4) wall.Thickness = f[4];
                t.Walls.Add(wall);
            }
            return t;
        }

        /// <summary>
        /// A 2x2 square with the unit square at x 1..2, z 1..2 cut away. It has six
        /// counter-clockwise vertices and area 3, and the notch is centred at (1.5, 1.5).
        /// </summary>
        static readonly Vector2[] LShape = { V(0, 0), V(2, 0), V(2, 1), V(1, 1), V(1, 2), V(0, 2) };

        [Fact]
        public void PolygonContainsCountsTheEdgeForEitherWinding()
        {
            var ccw = new[] { V(0, 0), V(2, 0), V(2, 2), V(0, 2) };
            foreach (var poly in new[] { ccw, ccw.Reverse().ToArray() })
            {
                Assert.True(Polygon2D.Contains(poly, V(2, 1), 1e-4f));
                Assert.True(Polygon2D.Contains(poly, V(1, 1), 1e-4f));
                // With tolerance 1e-4, (2,1) on the edge counts as inside, while a point 0.001
                // beyond the edge does not.
                Assert.False(Polygon2D.Contains(poly, V(2.001f, 1), 1e-4f));
            }
            Assert.False(Polygon2D.Contains(LShape, V(1.5f, 1.5f), 1e-4f)); // the notch
        }

        [Fact]
        public void InsetMovesInwardForEitherWindingAndRefusesDegenerateInput()
        {
            // Insetting the 2x2 square by 0.5 gives the square 0.5..1.5, so each corner is 0.5
            // from its nearest side on both axes. The repeated first point must not add a fifth
            // vertex.
            var ccw = new[] { V(0, 0), V(2, 0), V(2, 2), V(0, 2), V(0, 0) }; // closing point ignored
            foreach (var poly in new[] { ccw, ccw.Reverse().ToArray() })
            {
                var inset = Polygon2D.Inset(poly, 0.5f);
                Assert.Equal(4, inset.Length);
                foreach (var p in inset)
                {
                    Assert.Equal(0.5f, Math.Min(p.x, 2 - p.x), 4);
                    Assert.Equal(0.5f, Math.Min(p.y, 2 - p.y), 4);
                }
            }
            // Three collinear points (no area) and a repeated vertex (a zero-length edge) both
            // make Inset return null.
            Assert.Null(Polygon2D.Inset(new[] { V(0, 0), V(1, 0), V(3, 0) }, 0.1f));
            Assert.Null(Polygon2D.Inset(new[] { V(0, 0), V(1, 0), V(1, 0) }, 0.1f));
            // a spike out to (6,2) and back: the fold falls back to the edge normal
            var spike = Polygon2D.Inset(new[] { V(0, 0), V(4, 0), V(4, 2), V(6, 2), V(4, 2), V(0, 2) }, 0.1f);
            Near(V(6, 2.1f), spike[3]);
        }

        [Fact]
        public void SelfIntersectionAndWidthIgnoreTouchingAndCollinearPoints()
        {
            Assert.True(Geometry2D.SelfIntersects(new[] { V(0, 0), V(2, 2), V(2, 0), V(0, 2) }));
            // Vertex (2,0) lies on edge (0,0)-(4,0); touching like this is not reported as a
            // crossing, while the bowtie above is.
            Assert.False(Geometry2D.SelfIntersects(new[] { V(0, 0), V(4, 0), V(4, 4), V(2, 0) })); // vertex on an edge
            // The extra point (1,1) lies on the top edge of a 2x1 rectangle, so the width stays 1.
            // Three points on one line give 0.
            Assert.Equal(1f, Geometry2D.MinWidth(new[] { V(0, 0), V(2, 0), V(2, 1), V(1, 1), V(0, 1) }), 4);
            Assert.Equal(0f, Geometry2D.MinWidth(new[] { V(0, 0), V(1, 0), V(2, 0) }));
        }

        [Fact]
        public void TriangulateFloorCoversAConcavePolygonWithOneWinding()
        {
            foreach (var poly in new[] { LShape, LShape.Reverse().ToArray() })
            {
                // Six vertices triangulate into four triangles, which is twelve indices, and their
                // areas must add up to the L's area of 3.
                var tris = ApartmentMeshMath.TriangulateFloor(poly);
                Assert.Equal(12, tris.Length);
                Assert.Equal(3f, ApartmentMeshMath.TriangulatedArea(poly, tris), 4);
                // Every triangle must have negative signed area whichever way the input runs, so
                // TriangulateFloor sets the output winding itself.
                for (int i = 0; i < tris.Length; i += 3)
                    Assert.True(Polygon2D.SignedArea(new[] { poly[tris[i]], poly[tris[i + 1]], poly[tris[i + 2]] }) < 0f);
            }
            Assert.Null(ApartmentMeshMath.TriangulateFloor(new[] { V(0, 0), V(1, 0), V(2, 0), V(3, 0) }));
            Assert.Null(ApartmentMeshMath.TriangulateFloor(new[] { V(0, 0), V(1, 0) }));
        }

        [Fact]
        public void HolesAreClampedSortedAndDoorsReachTheFloor()
        {
            // Offset is the opening's centre measured from A. The door spans 0.55..1.45 and starts
            // at v 0 despite its 0.5 sill. The first window spans 2.5..3.5. The window at 4.8
            // spans 4.3..5.3 and is clamped to the wall length 5. The window whose sill of 3 lies
            // above the 2.7 wall is dropped, and so is the zero-width one.
            var wall = Wall(0, 0, 5, 0,
                Opening("window", 3, 1, 1.2f, 0.9f),
                Opening("door", 1, 0.9f, 2.1f, 0.5f),
                Opening("window", 4.8f, 1, 1.2f, 0.9f), // sticks out past the B end
                Opening("window", 2, 0.5f, 1, 3f),       // sill above the wall top
                Opening("window", 2, 0, 1, 1));
            var holes = ApartmentMeshMath.Holes(wall, 5, 2.7f);
            // The results come back sorted by U0 even though the openings were added out of order.
            Assert.Equal(new[] { (0.55f, 1.45f, 0f, 2.1f, true), (2.5f, 3.5f, 0.9f, 2.1f, false), (4.3f, 5f, 0.9f, 2.1f, false) },
                holes.Select(h => (R(h.U0), R(h.U1), R(h.V0), R(h.V1), h.IsDoor)));
            // With the meshed range given as 1..10, the door's start of 0.55 is raised to 1.
            Assert.Equal(1f, ApartmentMeshMath.Holes(wall, 5, 2.7f, 1f, 10f)[0].U0); // clipped to the meshed part
        }

        /// <summary>
        /// Rounding to 4 decimals lets the tuple sequences compare exactly despite float noise.
        /// </summary>
        static float R(float v) => (float)Math.Round(v, 4);

        [Fact]
        public void SolidRectsMergeColumnsUnderSideBySideWindows()
        {
            // The windows meet at u 2, so the wall from 1 to 3 is expected as one strip below and
            // one above the pair, not as pieces split at 2.
            var holes = new List<WallHole> { new WallHole(1, 2, 0.9f, 2.1f, false), new WallHole(2, 3, 0.9f, 2.1f, false) };
            var rects = ApartmentMeshMath.SolidRects(0, 4, 2.7f, holes);
            Assert.Equal(new[] { (0f, 1f, 0f, 2.7f), (1f, 3f, 0f, 0.9f), (1f, 3f, 2.1f, 2.7f), (3f, 4f, 0f, 2.7f) },
                rects.Select(r => (R(r.U0), R(r.U1), R(r.V0), R(r.V1))));
        }

        // One case per joint kind; global half thickness 0.1, "0.3" walls have half 0.15.
        [Theory]
        [InlineData("0 0 4 0 0.3", 0, true, WallJointKind.Free, 0.15f, true, false)]
        [InlineData("0 0 2 0;2 0 4 0", 0, true, WallJointKind.Through, 0f, false, false)]
        [InlineData("0 0 4 0 0.3;4 0 4 3", 0, true, WallJointKind.CornerOwner, 0.1f, true, true)]   // lowest index owns the L
        [InlineData("0 0 4 0 0.3;4 0 4 3", 1, false, WallJointKind.Trimmed, -0.15f, false, false)] // stops at the owner's face
        [InlineData("0 0 4 0;4 0 0 0.4", 0, true, WallJointKind.CornerOwner, 0.5f, true, true)]    // glancing: sin floored at 0.2
        [InlineData("0 0 4 0;4 0 0 0.4", 1, false, WallJointKind.Trimmed, -0.5f, false, false)]
        [InlineData("2 0 2 3;0 0 4 0", 0, false, WallJointKind.Trimmed, -0.1f, false, false)]      // T: the through wall owns
        [InlineData("0 0 0 2;-2 0 0 0;0 0 2 0", 1, true, WallJointKind.Through, 0f, false, false)]
        [InlineData("0 0 0 2;-2 0 0 0;0 0 2 0", 0, false, WallJointKind.Trimmed, -0.1f, false, false)]
        public void JointResolvesEachKind(string spec, int wall, bool atB, WallJointKind kind, float extension, bool cap, bool capOuter)
        {
            // In the case "0 0 4 0 0.3;4 0 4 3", wall 0 at B owns the corner and extends 0.1, the
            // other wall's half thickness. Wall 1 at A is trimmed back by 0.15, the owner's half
            // thickness.
            var j = ApartmentWallJoints.Resolve(Walls(spec), wall, atB);
            Assert.Equal(kind, j.Kind);
            // In the glancing rows the second wall runs back almost along the first, so the
            // extension is 0.1 / 0.2 = 0.5 once the sine is floored at 0.2. The trimmed end pulls
            // back by the same 0.5.
            Assert.Equal(extension, j.Extension, 3);
            Assert.Equal(cap, j.Cap);
            Assert.Equal(capOuter, j.CapOuter);
        }

        [Fact]
        public void WallShapeGivesFacesForAWindowAndADoor()
        {
            var t = Walls("0 0 0 4");
            t.WallHeight = 2.7f;
            t.Walls[0].Openings.Add(Opening("window", 2, 1, 1.2f, 0.9f));
            t.Walls[0].Openings.Add(Opening("door", 3.2f, 0.9f, 2.1f));
            // The window spans u 1.5..2.5 and the door 2.75..3.65. Each face therefore gets six
            // solid rectangles: full columns -0.1..1.5, 2.5..2.75 and 3.65..4.1, strips under and
            // over the window, and one strip over the door. Each opening adds two reveals and a
            // lintel, only the window adds a sill, and the two free ends add the caps.
            var s = ApartmentWallFaces.Shape(t, 0);
            Assert.Equal(-0.1f, s.UStart, 4); // free ends reach half a thickness past A and B
            Assert.Equal(4.1f, s.UEnd, 4);
            var kinds = s.Quads.GroupBy(q => q.Kind).ToDictionary(g => g.Key, g => g.Count());
            Assert.Equal(new Dictionary<string, int> { ["inner"] = 6, ["outer"] = 6, ["top"] = 5, ["cap"] = 2, ["reveal"] = 4, ["lintel"] = 2, ["sill"] = 1 }, kinds);
            // the wall runs along +z, so +d (inner face) is -x
            Near(new Vector3(-0.1f, 2, 1), ApartmentWallFaces.ToPlan(s, new Vector3(1, 2, 0.1f)));
            Near(new Vector3(-1, 0, 0), ApartmentWallFaces.NormalToPlan(s, Vector3.forward));
            // A wall only 0.04 long yields no shape, so callers must handle null.
            Assert.Null(ApartmentWallFaces.Shape(Walls("0 0 0 0.04"), 0));
        }

        [Fact]
        public void ThresholdOnlyWhereTheDoorIsOutsideEveryRoom()
        {
            var t = Walls("0 0 0 4");
            t.Walls[0].Openings.Add(Opening("window", 1, 1, 1.2f, 0.9f));
            t.Walls[0].Openings.Add(Opening("door", 3.2f, 0.9f, 2.1f));
            var s = ApartmentWallFaces.Shape(t, 0);
            Vector2[] Box(float x0, float x1) => new[] { V(x0, 0), V(x1, 0), V(x1, 4), V(x0, 4) };
            // The rooms end exactly at the wall faces x ±0.1, so the door's strip lies in neither
            // room. Its quad covers z 2.75..3.65 and reaches 0.01 past each face; the window gets
            // no quad.
            var q = Assert.Single(ApartmentWallFaces.Thresholds(s, new List<Vector2[]> { Box(-3, -0.1f), Box(0.1f, 3) }));
            Near(V(0.11f, 2.75f), q[0]);
            Near(V(-0.11f, 3.65f), q[2]);
            // Once one room reaches x 0, the door strip is partly inside a room and no threshold
            // is made.
            Assert.Empty(ApartmentWallFaces.Thresholds(s, new List<Vector2[]> { Box(-3, 0), Box(0.1f, 3) }));
        }

        // A 4x3 room with a wall on every edge (thickness 0.12); walls[0] runs (0,0)-(4,0).
        static ApartmentTemplate Room(params ApartmentOpening[] southOpenings)
        {
            // The half thickness of 0.06 puts every inner face 0.06 inside the polygon edge. The
            // walls follow the edges counter-clockwise.
            var t = new ApartmentTemplate { WallThickness = 0.12f };
            t.Rooms.Add(new ApartmentRoom { Id = "r", Polygon = new[] { new[] { 0f, 0 }, new[] { 4f, 0 }, new[] { 4f, 3 }, new[] { 0f, 3 } } });
            t.Walls.Add(Wall(0, 0, 4, 0, southOpenings));
            t.Walls.Add(Wall(4, 0, 4, 3));
            t.Walls.Add(Wall(4, 3, 0, 3));
            t.Walls.Add(Wall(0, 3, 0, 0));
            return t;
        }

        [Fact]
        public void PlinthRunsAroundTheRoomMiteredAtCorners()
        {
            var t = Room();
            var pieces = ApartmentPlinth.Pieces(t);
            Assert.Equal(4, pieces.Count);
            Assert.All(pieces, p => Assert.False(p.CapStart || p.CapEnd));
            var south = pieces.Single(p => p.WallIndex == 0);
            Near(new Vector3(0.06f, 0, 0.06f), south.Start[0]); // the inner faces' corner
            Near(new Vector3(3.94f, 0, 0.06f), south.End[0]);
            // The profile point sits 0.014 further into the room at height 0.062. Its x and z
            // offsets are equal because the square corner is mitred on the diagonal.
            Near(new Vector3(0.074f, 0.062f, 0.074f), south.Start[2]); // mitered at the profile depth
            var faces = ApartmentPlinth.Faces(south);
            Assert.Equal(4, faces.Count);
            Assert.All(faces, f => Assert.Equal("plinth", f.Kind));
            t.Rooms[0].Wall = "Bath_TILE";
            // Setting the room's Wall to this tile name leaves no plinth pieces at all.
            Assert.Empty(ApartmentPlinth.Pieces(t));
        }

        // firstEnd: where the first piece on walls[0] ends; lastStart: where the last one starts (x, at the wall side).
        [Theory]
        [InlineData("window", 2f, 0.09f, null, 1, 3.94f, 0.06f, 0)]    // sill above the plinth: no cut
        [InlineData("window", 2f, 0.05f, null, 2, 1.547f, 2.453f, 2)]  // cut with the 3 mm margin
        [InlineData("door", 2f, 0f, "door_a", 2, 1.484f, 2.516f, 2)]   // door casing 66 mm
        [InlineData("door", 0.6f, 0f, "door_a", 1, 3.94f, 1.116f, 1)]  // the sliver at the corner is dropped
        public void PlinthStopsAtOpeningsThatReachIt(string type, float offset, float sill, string prefab, int count, float firstEnd, float lastStart, int caps)
        {
            // An opening at 2 with width 0.9 spans 1.55..2.45. A window cut pulls each piece back
            // 3 mm, to 1.547 and 2.453; the door_a casing pulls them back 66 mm, to 1.484 and
            // 2.516. The door at 0.6 spans 0.15..1.05, which leaves only 0.06..0.084 before its
            // casing. That sliver is dropped, so the single piece runs from 1.116 to 3.94.
            var pieces = ApartmentPlinth.Pieces(Room(Opening(type, offset, 0.9f, 2.1f, sill, prefab))).Where(p => p.WallIndex == 0).ToList();
            Assert.Equal(count, pieces.Count);
            Assert.Equal(firstEnd, pieces[0].End[0].x, 3);
            Assert.Equal(lastStart, pieces[pieces.Count - 1].Start[0].x, 3);
            // Each end cut at an opening gets one "plinth cap" face.
            Assert.Equal(caps, pieces.Sum(p => ApartmentPlinth.Faces(p).Count(f => f.Kind == "plinth cap")));
        }

        static ApartmentFace Square(float x0, float y, Vector3 normal, string label)
            => new ApartmentFace { Points = new[] { new Vector3(x0, y, 0), new Vector3(x0 + 1, y, 0), new Vector3(x0 + 1, y, 1), new Vector3(x0, y, 1) }, Normal = normal, Label = label };

        [Fact]
        public void OverlapCheckReportsSharedAreaInOnePlaneOnly()
        {
            var faces = new List<ApartmentFace>
            {
                Square(0, 0, Vector3.up, "A"), Square(0.5f, 0, Vector3.up, "B"), Square(1, 0, Vector3.up, "C"),
                Square(0, 0, Vector3.down, "D"), Square(0, 0.001f, Vector3.up, "E"),
            };
            // A and B share x 0.5..1, and B and C share 1..1.5. A and C only touch. E sits 0.001
            // higher, in another plane. D faces the other way and counts only when the flag is
            // true.
            var same = ApartmentOverlapCheck.Find(faces, false);
            Assert.Equal(new[] { "A × B", "B × C" }, same.Select(o => o.A.Label + " × " + o.B.Label));
            Assert.All(same, o => Assert.Equal(0.5f, o.Area, 4));
            Assert.Equal(4, ApartmentOverlapCheck.Find(faces, true).Count); // + A × D, B × D
        }

        [Fact]
        public void TemplateFacesDoNotOverlap()
        {
            var t = ApartmentTemplate.Parse(ApartmentTemplateTests.Base, out _);
            Assert.Empty(ApartmentOverlapCheck.Find(t));
        }
    }
}
