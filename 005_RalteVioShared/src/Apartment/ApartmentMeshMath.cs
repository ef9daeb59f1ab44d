using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
	/// <summary>The geometry behind an apartment's meshes, as plain math that can be tested on its own.</summary>
	public static class ApartmentMeshMath
	{
		/// <summary>The openings of a wall as holes, in metres along the wall and above its base, sorted
		/// along the wall. A door cuts to the floor, everything else starts at its sill. The holes are
		/// clamped to the wall, since an opening is authored in metres and could stick out.</summary>
		public static List<WallHole> Holes(ApartmentWall wall, float length, float height)
		{
			return Holes(wall, length, height, 0f, length);
		}

		/// <summary>The openings of a wall as holes, clipped to the part of the wall it is meshed for.
		/// The mesh is built between walls, so a hole must be clipped to the same part — an opening that
		/// reaches the shared corner would otherwise make a degenerate piece of mesh there.</summary>
		public static List<WallHole> Holes(ApartmentWall wall, float length, float height, float uMin, float uMax)
		{
			// The part being meshed is narrowed to the wall itself, so a range that runs past
			// either end still clips holes to the wall.
			uMin = Mathf.Max(0f, uMin);
			uMax = Mathf.Min(length, uMax);
			var holes = new List<WallHole>();
			if (wall == null || wall.Openings == null) return holes;
			foreach (var o in wall.Openings)
			{
				if (o == null || o.Width <= 0f || o.Height <= 0f) continue;
				var span = ApartmentTemplate.OpeningSpan(o);
				// Clamping rather than dropping keeps the part of an opening inside this range;
				// one lying wholly outside collapses to zero width and is skipped below.
				float u0 = Mathf.Clamp(span.x, uMin, uMax);
				float u1 = Mathf.Clamp(span.y, uMin, uMax);
				// A door always starts at the floor, whatever its sill says; a sill above the wall
				// top clamps to the height and gives an empty hole.
				float v0 = Mathf.Clamp(o.IsDoor ? 0f : o.Sill, 0f, height);
				float v1 = Mathf.Clamp(v0 + o.Height, 0f, height);
				// Holes thinner than a tenth of a millimetre in either direction are dropped, so
				// they never reach the cutting as zero-width columns.
				if (u1 - u0 < 0.0001f || v1 - v0 < 0.0001f) continue;
				holes.Add(new WallHole(u0, u1, v0, v1, o.IsDoor));
			}
			// SolidRects and the plinth both walk holes in order along the wall, so they are
			// returned sorted by their start.
			holes.Sort((a, b) => a.U0.CompareTo(b.U0));
			return holes;
		}

		/// <summary>The parts of a wall's rectangle that no opening covers, as {u0,u1,v0,v1} in metres.
		/// The opened rectangle is cut by x and then by y between openings; the two cuts are then
		/// merged back where two columns have the same sill and lintel (under a window), which is not
		/// only prettier but the difference between a wall that is one quad and one that has a seam.</summary>
		public static List<WallRect> SolidRects(float uStart, float uEnd, float height, List<WallHole> holes)
		{
			// The two outer edges are cuts too: a hole that sticks out of the wall must not
			// survive the subtraction (or the cut part is filled with wall that has no quads).
			var cuts = new List<float> { uStart, uEnd };
			foreach (var h in holes)
			{
				cuts.Add(h.U0);
				cuts.Add(h.U1);
			}
			cuts.Sort();
			var rects = new List<WallRect>();
			for (int c = 0; c + 1 < cuts.Count; c++)
			{
				// Hole edges can lie outside uStart..uEnd, so each column is trimmed to the wall
				// part; columns outside it end up empty and are skipped.
				float u0 = Mathf.Max(cuts[c], uStart);
				float u1 = Mathf.Min(cuts[c + 1], uEnd);
				if (u1 - u0 < 0.0001f) continue;
				// A column lies wholly inside or wholly outside each hole, because every hole edge
				// is a cut, so testing the midpoint is enough.
				float mid = (u0 + u1) * 0.5f;
				var blocked = new List<Vector2>();
				foreach (var h in holes)
					if (mid > h.U0 && mid < h.U1) blocked.Add(new Vector2(h.V0, h.V1));
				blocked.Sort((a, b) => a.x.CompareTo(b.x));
				float v = 0f;
				foreach (var b in blocked)
				{
					if (b.x - v > 0.0001f) Add(rects, u0, u1, v, b.x);
					// Taking the maximum keeps v from moving back down when two holes overlap in
					// height in the same column.
					v = Mathf.Max(v, b.y);
				}
				if (height - v > 0.0001f) Add(rects, u0, u1, v, height);
			}
			return MergeColumns(rects);
		}

		private static void Add(List<WallRect> rects, float u0, float u1, float v0, float v1)
		{
			rects.Add(new WallRect(u0, u1, v0, v1));
		}

		/// <summary>Two pieces are one when one continues the other along the wall with the same bottom
		/// and top — the standard split is per-column and that leaves every column as its own shape.</summary>
		private static List<WallRect> MergeColumns(List<WallRect> rects)
		{
			var result = new List<WallRect>();
			foreach (var r in rects)
			{
				bool merged = false;
				for (int o = 0; o < result.Count; o++)
				{
					var p = result[o];
					// Rects arrive in column order, so one only merges onto a piece that ends
					// exactly where it starts at the same bottom and top; for example 0..1 and
					// 1..2.5, both from 0 to 0.9, become 0..2.5.
					if (Mathf.Abs(p.U1 - r.U0) < 0.0001f && Mathf.Abs(p.V0 - r.V0) < 0.0001f && Mathf.Abs(p.V1 - r.V1) < 0.0001f)
					{
						p.U1 = r.U1;
						result[o] = p;
						merged = true;
						break;
					}
				}
				if (!merged) result.Add(r);
			}
			return result;
		}

		/// <summary>Triangles for a simple polygon (the floor), by ear clipping so a bay's notch is
		/// handled. Indices are vertex indices; the winding is the same whichever way the polygon is
		/// given. Returns null when the polygon is degenerate.</summary>
		public static int[] TriangulateFloor(Vector2[] poly)
		{
			int n = poly != null ? poly.Length : 0;
			if (n < 3) return null;
			var idx = new List<int>(n);
			// Vertices are walked counter-clockwise whatever the input order, so the convexity
			// test below has one sign.
			bool ccw = Polygon2D.SignedArea(poly) > 0f;
			for (int i = 0; i < n; i++) idx.Add(ccw ? i : n - 1 - i);
			var tris = new List<int>((n - 2) * 3);
			// This bounds the loop at n² passes as a backstop; each pass with a cut removes one
			// vertex, so it needs at most n−3 of them.
			int guard = n * n;
			while (idx.Count > 3 && guard-- > 0)
			{
				bool cut = false;
				for (int i = 0; i < idx.Count; i++)
				{
					int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
					var pa = poly[a];
					var pb = poly[b];
					var pc = poly[c];
					// Convex corner?
					if (Cross(pb - pa, pc - pb) <= 1e-9f) continue;
					// Ear: no other vertex of the remaining ring inside the triangle.
					bool ear = true;
					for (int j = 0; j < idx.Count; j++)
					{
						int k = idx[j];
						if (k == a || k == b || k == c) continue;
						if (InTriangle(poly[k], pa, pb, pc)) { ear = false; break; }
					}
					if (!ear) continue;
					// Each triangle is emitted as a, c, b, the reverse of the counter-clockwise
					// order, so every triangle gets the same winding.
					tris.Add(a);
					tris.Add(c);
					tris.Add(b);
					idx.RemoveAt(i);
					cut = true;
					break;
				}
				// If a full sweep finds no ear, the polygon is self-intersecting or degenerate,
				// and null is returned rather than a partial floor.
				if (!cut) return null;
			}
			if (idx.Count == 3)
			{
				tris.Add(idx[0]);
				tris.Add(idx[2]);
				tris.Add(idx[1]);
			}
			return tris.ToArray();
		}

		private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

		private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
		{
			float d1 = Cross(b - a, p - a);
			float d2 = Cross(c - b, p - b);
			float d3 = Cross(a - c, p - c);
			// Points on an edge count as inside, so a vertex touching the candidate triangle
			// blocks the ear.
			return d1 >= -1e-9f && d2 >= -1e-9f && d3 >= -1e-9f;
		}

		/// <summary>Summed unsigned area of a triangle list, for the tests: a triangle set must cover the
		/// polygon and not overlap it.</summary>
		public static float TriangulatedArea(Vector2[] poly, int[] tris)
		{
			float a = 0f;
			for (int i = 0; i + 2 < tris.Length; i += 3)
				a += Mathf.Abs(Cross(poly[tris[i + 1]] - poly[tris[i]], poly[tris[i + 2]] - poly[tris[i]])) * 0.5f;
			return a;
		}
	}
}
