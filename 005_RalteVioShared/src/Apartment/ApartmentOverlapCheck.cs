using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
	/// <summary>One flat face of the apartment, in world coordinates (plan x, height, plan y), with
	/// its normal and a label that says which piece it belongs to.</summary>
	public sealed class ApartmentFace
	{
		public Vector3[] Points;
		public Vector3 Normal;
		public string Label;
		public override string ToString() { return Label; }
	}

	public struct ApartmentFaceOverlap
	{
		public ApartmentFace A;
		public ApartmentFace B;
		public float Area;
		public override string ToString() { return A.Label + " × " + B.Label + " (" + Area.ToString("0.0000") + " м²)"; }
	}

	/// <summary>A check that pieces of the apartment do not overlap: collect every flat face,
	/// compare every pair that lies in one plane.</summary>
	public static class ApartmentOverlapCheck
	{
		/// <summary>How close two planes are to the same level, m. Half a millimetre.</summary>
		public const float PlaneEps = 0.0005f;

		/// <summary>The smallest common area that counts as an overlap, m².</summary>
		public const float AreaEps = 0.0001f;

		/// <summary>Every flat face the apartment is going to consist of: each room's floor and
		/// ceiling, each wall piece, each threshold and each plinth face — all in one plan.</summary>
		public static List<ApartmentFace> Faces(ApartmentTemplate t)
		{
			var faces = new List<ApartmentFace>();
			var roomPolys = new List<Vector2[]>();
			foreach (var room in t.Rooms)
			{
				if (room == null || room.Polygon == null || room.Polygon.Length < 3) continue;
				bool shaped = true;
				// A room with any malformed point is left out entirely, both as a floor and as a
				// room polygon for thresholds.
				foreach (var p in room.Polygon) shaped &= ApartmentTemplate.IsPoint(p);
				if (!shaped) continue;
				var pts = ApartmentTemplate.Points(room.Polygon);
				// The polygon is recorded before triangulating, so a room whose floor fails to
				// triangulate still bounds the wall thresholds.
				roomPolys.Add(pts);
				var tris = ApartmentMeshMath.TriangulateFloor(pts);
				if (tris == null) continue;
				float h = t.RoomHeight(room);
				for (int i = 0; i + 2 < tris.Length; i += 3)
				{
					var a = pts[tris[i]];
					var b = pts[tris[i + 1]];
					var c = pts[tris[i + 2]];
					// Each floor triangle becomes its own face at height 0, and the ceiling is the
					// same triangle at the room height facing down.
					faces.Add(new ApartmentFace { Points = new[] { V(a, 0), V(b, 0), V(c, 0) }, Normal = Vector3.up, Label = "floor " + room.Id });
					faces.Add(new ApartmentFace { Points = new[] { V(a, h), V(b, h), V(c, h) }, Normal = Vector3.down, Label = "ceiling " + room.Id });
				}
			}
			for (int w = 0; w < t.Walls.Count; w++)
			{
				var shape = ApartmentWallFaces.Shape(t, w);
				if (shape == null) continue;
				foreach (var q in shape.Quads)
					faces.Add(new ApartmentFace
					{
						Points = new[] { ApartmentWallFaces.ToPlan(shape, q.P0), ApartmentWallFaces.ToPlan(shape, q.P1), ApartmentWallFaces.ToPlan(shape, q.P2), ApartmentWallFaces.ToPlan(shape, q.P3) },
						Normal = ApartmentWallFaces.NormalToPlan(shape, q.Normal),
						Label = "wall " + w + " " + q.Kind
					});
				foreach (var prism in ApartmentWallFaces.Thresholds(shape, roomPolys))
				{
					var pts = new Vector3[prism.Length];
					// Thresholds sit 2 mm above the floor, so they lie in a different plane from
					// the floor faces and are never compared with them.
					for (int i = 0; i < prism.Length; i++) pts[i] = V(prism[i], ApartmentWallFaces.ThresholdLift);
					faces.Add(new ApartmentFace { Points = pts, Normal = Vector3.up, Label = "threshold wall " + w });
				}
			}
			// Plinth faces use the labels from ApartmentPlinth.Faces: "plinth" or "plinth cap",
			// followed by room and wall.
			foreach (var piece in ApartmentPlinth.Pieces(t))
				foreach (var q in ApartmentPlinth.Faces(piece))
					faces.Add(new ApartmentFace
					{
						Points = q.Points,
						Normal = q.Normal,
						Label = q.Kind + " " + piece.RoomId + " wall " + piece.WallIndex
					});
			return faces;
		}

		/// <summary>Every pair of faces that lie in the same plane and cover the same part of it.
		/// Faces with a window in them export as two sub-rectangles that merely touch and are not an
		/// overlap. Faces facing the same way are always compared; faces facing opposite ways only
		/// when asked, which is off by default.</summary>
		public static List<ApartmentFaceOverlap> Find(ApartmentTemplate t, bool includeOpposite = false)
		{
			return Find(Faces(t), includeOpposite);
		}

		public static List<ApartmentFaceOverlap> Find(List<ApartmentFace> faces, bool includeOpposite)
		{
			var found = new List<ApartmentFaceOverlap>();
			for (int i = 0; i < faces.Count; i++)
			{
				var a = faces[i];
				for (int j = i + 1; j < faces.Count; j++)
				{
					var b = faces[j];
					// Normals are normalized before the dot product, so faces whose normal lengths
					// differ are still compared.
					float side = Vector3.Dot(a.Normal.normalized, b.Normal.normalized);
					// Opposite faces are skipped unless asked for, so the two sides of one wall or
					// a floor and a ceiling in the same plane are not reported by default.
					if (!(side >= 0.9999f || (includeOpposite && side < -0.9999f))) continue;
					// Same plane: the normal (up to sign) is shared and the offsets agree.
					var n = a.Normal.normalized;
					// The plane test is done against a's normal only: b's first point, then all
					// its other points, must lie within PlaneEps of a's plane.
					if (Mathf.Abs(Vector3.Dot(n, b.Points[0] - a.Points[0])) > PlaneEps) continue;
					bool planar = true;
					for (int k = 1; k < b.Points.Length && planar; k++)
						planar = Mathf.Abs(Vector3.Dot(n, b.Points[k] - a.Points[0])) <= PlaneEps;
					if (!planar) continue;
					float area = OverlapArea(a.Points, b.Points, n);
					// Faces that only share an edge, such as the pieces of a wall around a window,
					// clip to zero or a sliver below AreaEps and are not reported.
					if (area > AreaEps) found.Add(new ApartmentFaceOverlap { A = a, B = b, Area = area });
				}
			}
			return found;
		}

		/// <summary>The area of the polygon shared by two planar polygons lying in the one plane:
		/// Sutherland–Hodgman with B as the clipper, on a 2-D basis of that plane.</summary>
		public static float OverlapArea(Vector3[] a, Vector3[] b, Vector3 n)
		{
			// The helper axis is switched for near-vertical normals, because a cross product with
			// a nearly parallel vector would be degenerate.
			var u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
			var v = Vector3.Cross(n, u);
			var pa = Project(a, u, v);
			var pb = Project(b, u, v);
			// Clipping keeps points on the left of each clip edge, so both polygons are first made
			// counter-clockwise in the plane basis.
			if (SignedArea(pa) < 0) pa.Reverse();
			if (SignedArea(pb) < 0) pb.Reverse();
			var subject = pa;
			// The loop stops early once the subject is clipped away; the clip is correct only
			// while b is convex, as quads and triangles here are.
			for (int ci = 0; ci < pb.Count && subject.Count > 0; ci++)
			{
				var ce0 = pb[ci];
				var ce1 = pb[(ci + 1) % pb.Count];
				// Projected coordinates are kept in double, so that long thin faces are not lost
				// in float rounding during clipping.
				var clipped = new List<double[]>();
				for (int si = 0; si < subject.Count; si++)
				{
					var cur = subject[si];
					var prev = subject[(si + subject.Count - 1) % subject.Count];
					double sc = Side(ce0, ce1, cur);
					double sp = Side(ce0, ce1, prev);
					// A point lying on the clip edge counts as inside, so shared edges do not
					// create spurious intersection points.
					if (sc >= 0)
					{
						if (sp < 0) clipped.Add(Intersect(prev, cur, sp, sc));
						clipped.Add(cur);
					}
					else if (sp >= 0)
					{
						clipped.Add(Intersect(prev, cur, sp, sc));
					}
				}
				subject = clipped;
			}
			return subject.Count < 3 ? 0f : (float)Math.Abs(SignedArea(subject));
		}

		private static List<double[]> Project(Vector3[] pts, Vector3 u, Vector3 v)
		{
			var o = new List<double[]>(pts.Length);
			foreach (var p in pts) o.Add(new[] { (double)p.x * u.x + (double)p.y * u.y + (double)p.z * u.z, (double)p.x * v.x + (double)p.y * v.y + (double)p.z * v.z });
			return o;
		}

		private static double SignedArea(List<double[]> p)
		{
			double a = 0;
			for (int i = 0; i < p.Count; i++)
			{
				var c = p[i];
				var d = p[(i + 1) % p.Count];
				a += c[0] * d[1] - d[0] * c[1];
			}
			return a * 0.5;
		}

		private static double Side(double[] e0, double[] e1, double[] p) { return (e1[0] - e0[0]) * (p[1] - e0[1]) - (e1[1] - e0[1]) * (p[0] - e0[0]); }

		private static double[] Intersect(double[] p, double[] q, double sp, double sq)
		{
			// sp and sq have opposite signs here, so the denominator is never zero and k stays
			// between 0 and 1.
			double k = sp / (sp - sq);
			return new[] { p[0] + (q[0] - p[0]) * k, p[1] + (q[1] - p[1]) * k };
		}

		private static Vector3 V(Vector2 p, float y) { return new Vector3(p.x, y, p.y); }
	}
}
