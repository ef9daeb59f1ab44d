using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
	/// <summary>One piece of plinth: the wall it stands against, the room it belongs to, the profile's
	/// points at both ends in world coordinates, and whether each end is capped.</summary>
	public sealed class PlinthPiece
	{
		public int WallIndex;
		public string RoomId;
		public Vector3[] Start; // plan → world: x east, z south
		public Vector3[] End;
		public bool CapStart;
		public bool CapEnd;
		public Vector2 Dir; // plan direction along the wall (toward End)
		public Vector2 Normal; // plan normal off the wall into the room
		/// <summary>Edge parameter of the start end at the profile's wall-side point.</summary>
		public float T0;
	}

	/// <summary>The plinth: where it is made, where it is not, what it looks like.
	///
	/// Pieces are made per (room edge, contiguous run). Runs along one edge that touch or overlap
	/// are merged, so the same stretch is not drawn twice; where two edges of a room meet and both
	/// reach the corner, the pieces are mitered there, otherwise the end is capped.
	///
	/// The runs are in the edge's own coordinate: its frontage on every wall lying on its line,
	/// minus the openings that reach down to the plinth; a tiled wall gets no plinth at all.</summary>
	public static class ApartmentPlinth
	{
		/// <summary>Plinth height above the finished floor, m.</summary>
		public const float Height = 0.08f;

		/// <summary>Material of the plinth, a palette item.</summary>
		public const string MaterialId = "kit_paint_white";

		/// <summary>How far the plinth stops short of a door's jambs on either side, so the casings of
		/// the opening do not stand in it, m.</summary>
		public const float DoorCasing = 0.066f;

		/// <summary>What the plinth stops short of any other opening's jambs on either side, m.</summary>
		public const float OpeningMargin = 0.003f;

		/// <summary>Pieces shorter than this are not made, m.</summary>
		public const float MinPieceLength = 0.03f;

		/// <summary>How close a run must come to an edge's end to count as reaching the corner, m.</summary>
		private const float Eps = 0.01f;

		/// <summary>Cross-section of the plinth, in metres off the wall face and above the floor: 14 mm
		/// deep with a straight face up to 62 mm, then rounded back to the wall at 80 mm.</summary>
		public static readonly Vector2[] Profile = new[]
		{
			new Vector2(0.000f, 0f),
			new Vector2(0.014f, 0f),
			new Vector2(0.014f, 0.062f),
			new Vector2(0.011f, 0.072f),
			new Vector2(0.006f, 0.078f),
			new Vector2(0.000f, 0.080f),
		};

		public static bool RoomHasPlinth(ApartmentRoom room)
		{
			// A room without a wall finish keeps its plinth; any finish containing "tile", in any
			// case, removes it.
			return room != null && (string.IsNullOrEmpty(room.Wall) || room.Wall.IndexOf("tile", StringComparison.OrdinalIgnoreCase) < 0);
		}

		/// <summary>Every piece of plinth of the template: per room that has one, per edge of its
		/// polygon, per contiguous run along that edge.</summary>
		public static List<PlinthPiece> Pieces(ApartmentTemplate t)
		{
			var result = new List<PlinthPiece>();
			if (t == null) return result;
			var shapes = new List<ApartmentWallFaces.WallShape>();
			for (int w = 0; w < t.Walls.Count; w++)
				shapes.Add(ApartmentWallFaces.Shape(t, w));
			foreach (var room in t.Rooms)
			{
				if (!RoomHasPlinth(room)) continue;
				if (room.Polygon == null || room.Polygon.Length < 3) continue;
				bool shaped = true;
				foreach (var p in room.Polygon) shaped &= ApartmentTemplate.IsPoint(p);
				if (!shaped) continue;
				RoomPieces(t, room, shapes, result);
			}
			return result;
		}

		// A run of plinth along a room edge, in the edge's own coordinate, and the wall it stands against.
		private sealed class Span
		{
			public float T0, T1;
			public int Wall;
		}

		private sealed class Edge
		{
			public Vector2 A;
			public Vector2 Dir, Normal;
			public float Length, Half;
			public bool HasWall;
			public List<Span> Spans = new List<Span>();
		}

		private static void RoomPieces(ApartmentTemplate t, ApartmentRoom room, List<ApartmentWallFaces.WallShape> shapes, List<PlinthPiece> result)
		{
			var poly = ApartmentTemplate.Points(room.Polygon);
			var ring = new List<Vector2>();
			// Duplicate points and a repeated closing point give zero-length edges, which have no wall
			// and no normal.
			foreach (var p in poly)
			{
				// Points within 0.1 mm of the previous one are dropped, so every edge has a
				// direction.
				if (ring.Count > 0 && (ring[ring.Count - 1] - p).sqrMagnitude <= 1e-8f) continue;
				ring.Add(p);
			}
			if (ring.Count > 1 && (ring[0] - ring[ring.Count - 1]).sqrMagnitude < 1e-8f) ring.RemoveAt(ring.Count - 1);
			if (ring.Count < 3) return;
			// After this the ring is counter-clockwise, so the left normal of every edge points
			// into the room.
			if (Polygon2D.SignedArea(ring.ToArray()) < 0f) ring.Reverse();
			int n = ring.Count;
			var edges = new Edge[n];
			for (int i = 0; i < n; i++)
			{
				var a = ring[i];
				var b = ring[(i + 1) % n];
				var e = new Edge { A = a, Length = (b - a).magnitude };
				e.Dir = e.Length > 1e-6f ? (b - a) / e.Length : Vector2.right;
				e.Normal = new Vector2(-e.Dir.y, e.Dir.x); // the side of the ring the room is on
				// Half a wall thickness is the default offset; CollectSpans replaces it with the
				// first matching wall's own half.
				e.Half = t.WallThickness * 0.5f;
				CollectSpans(t, shapes, e);
				edges[i] = e;
			}
			for (int i = 0; i < n; i++)
			{
				var e = edges[i];
				if (!e.HasWall || e.Spans.Count == 0) continue;
				var prev = edges[(i + n - 1) % n];
				var next = edges[(i + 1) % n];
				// A corner where the neighbouring edge's plinth reaches it: a run that reaches it too
				// meets that plinth in a plan miter instead of a cap.
				bool joinsPrev = prev.HasWall && prev.Spans.Count > 0 && prev.Spans[prev.Spans.Count - 1].T1 >= prev.Length - Eps;
				bool joinsNext = next.HasWall && next.Spans.Count > 0 && next.Spans[0].T0 <= Eps;
				foreach (var s in e.Spans)
				{
					bool atStart = s.T0 <= Eps;
					bool atEnd = s.T1 >= e.Length - Eps;
					var piece = new PlinthPiece
					{
						WallIndex = s.Wall,
						RoomId = room.Id,
						Dir = e.Dir,
						Normal = e.Normal,
						Start = new Vector3[Profile.Length],
						End = new Vector3[Profile.Length],
						CapStart = !(atStart && joinsPrev),
						CapEnd = !(atEnd && joinsNext),
					};
					float m0 = s.T0, m1 = s.T1;
					for (int k = 0; k < Profile.Length; k++)
					{
						// m0 and m1 hold the tightest square cut over all profile depths, so no
						// point of a capped end runs past the neighbouring plinth's face.
						m0 = Mathf.Max(m0, CornerT(prev, e, Profile[k].x, true));
						m1 = Mathf.Min(m1, CornerT(e, next, Profile[k].x, false));
					}
					// A capped end is cut square where every profile point is clear of the corner;
					// a joined end is mitered per profile point.
					bool any = true;
					for (int k = 0; k < Profile.Length; k++)
					{
						float d = Profile[k].x;
						float t0 = piece.CapStart ? m0 : CornerT(prev, e, d, true);
						float t1 = piece.CapEnd ? m1 : CornerT(e, next, d, false);
						// If the piece is shorter than MinPieceLength at any profile depth, the
						// whole piece is dropped, not just that depth.
						if (t1 - t0 < MinPieceLength) { any = false; break; }
						// T0 records the start at depth 0, the profile's wall-side point.
						if (k == 0) piece.T0 = t0;
						piece.Start[k] = At(e, t0, d, Profile[k].y);
						piece.End[k] = At(e, t1, d, Profile[k].y);
					}
					if (any) result.Add(piece);
				}
			}
		}

		/// <summary>The spans of a room edge: its frontage on each wall lying on its line, minus the
		/// openings that reach down to the plinth, merged where they touch. An opening is widened by
		/// <see cref="DoorCasing"/> (a door with a prefab) or <see cref="OpeningMargin"/> on each side.</summary>
		private static void CollectSpans(ApartmentTemplate t, List<ApartmentWallFaces.WallShape> shapes, Edge e)
		{
			var raw = new List<Span>();
			for (int i = 0; i < shapes.Count; i++)
			{
				var sh = shapes[i];
				if (sh == null) continue;
				// A wall counts for this edge only if it is parallel within about a thousandth and
				// its line lies within 2 cm of the edge line.
				if (Mathf.Abs(Cross(sh.Dir, e.Dir)) > 1e-3f) continue;
				if (Mathf.Abs(Vector2.Dot(sh.A - e.A, e.Normal)) > 0.02f) continue; // not its line
				float ra = Vector2.Dot(sh.A - e.A, e.Dir);
				float rb = Vector2.Dot(sh.A + sh.Dir * sh.Length - e.A, e.Dir);
				// The wall's extent is projected onto the edge and clipped to 0..Length, whichever
				// way the wall runs.
				float t0 = Mathf.Max(Mathf.Min(ra, rb), 0f);
				float t1 = Mathf.Min(Mathf.Max(ra, rb), e.Length);
				if (t1 - t0 < MinPieceLength) continue;
				if (!e.HasWall) { e.Half = sh.Half; e.HasWall = true; }
				var cuts = new List<Vector2>();
				var wall = t.Walls[i];
				if (wall.Openings != null)
					foreach (var o in wall.Openings)
					{
						if (o == null || o.Width <= 0f) continue;
						// Windows with a sill of 9 cm or more, above the 8 cm plinth, do not cut
						// it; doors always do.
						if (!o.IsDoor && o.Sill >= 0.09f) continue; // a window above the plinth does not interrupt it
						float margin = o.IsDoor && !string.IsNullOrEmpty(o.Prefab) ? DoorCasing : OpeningMargin;
						var span = ApartmentTemplate.OpeningSpan(o);
						float oa = Vector2.Dot(sh.A + sh.Dir * (span.x - margin) - e.A, e.Dir);
						float ob = Vector2.Dot(sh.A + sh.Dir * (span.y + margin) - e.A, e.Dir);
						// Cut ends are ordered after projection, because the wall may run against
						// the edge direction.
						cuts.Add(new Vector2(Mathf.Min(oa, ob), Mathf.Max(oa, ob)));
					}
				cuts.Sort((x, y) => x.x.CompareTo(y.x));
				float cur = t0;
				foreach (var cut in cuts)
				{
					// Cuts that end before the cursor, and parts of overlapping cuts, are skipped;
					// the cursor only moves forward.
					if (cut.y <= cur) continue;
					if (cut.x > cur) raw.Add(new Span { T0 = cur, T1 = Mathf.Min(cut.x, t1), Wall = i });
					cur = Mathf.Max(cur, cut.y);
					if (cur >= t1) break;
				}
				if (t1 - cur >= MinPieceLength) raw.Add(new Span { T0 = cur, T1 = t1, Wall = i });
			}
			raw.Sort((x, y) => x.T0.CompareTo(y.T0));
			foreach (var s in raw)
			{
				if (s.T1 - s.T0 < MinPieceLength) continue;
				var last = e.Spans.Count > 0 ? e.Spans[e.Spans.Count - 1] : null;
				// Spans from different walls that meet within a millimetre join, and the earlier
				// span's wall index is kept.
				if (last != null && s.T0 <= last.T1 + 1e-3f)
					last.T1 = Mathf.Max(last.T1, s.T1);
				else
					e.Spans.Add(new Span { T0 = s.T0, T1 = s.T1, Wall = s.Wall });
			}
		}

		/// <summary>Where the face lines of two adjoining edges, each pushed off its wall by d, cross:
		/// the parameter on the second edge when atStartOfSecond, otherwise on the first.</summary>
		private static float CornerT(Edge first, Edge second, float d, bool atStartOfSecond)
		{
			var p1 = first.A + first.Normal * (first.Half + d);
			var p2 = second.A + second.Normal * (second.Half + d);
			float cross = Cross(first.Dir, second.Dir);
			if (Mathf.Abs(cross) < 1e-4f) return atStartOfSecond ? 0f : first.Length; // parallel edges: no miter
			var w = p2 - p1;
			// This solves p1 + first.Dir·tFirst = p2 + second.Dir·tSecond with 2-D cross products.
			float tSecond = -Cross(first.Dir, w) / cross;
			float tFirst = -Cross(second.Dir, w) / cross;
			return atStartOfSecond ? tSecond : tFirst;
		}

		private static Vector3 At(Edge e, float t, float depth, float y)
		{
			var p = e.A + e.Dir * t + e.Normal * (e.Half + depth);
			return new Vector3(p.x, y, p.y);
		}

		private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

		/// <summary>The faces of a plinth piece: one quad per profile segment above the bottom one, and
		/// the end cross-sections where the piece is capped; UVs in metres.</summary>
		public static List<PlinthFace> Faces(PlinthPiece p)
		{
			var faces = new List<PlinthFace>();
			float uAlong = 0f;
			for (int i = 1; i + 1 < Profile.Length; i++)
			{
				var pr = Profile[i];
				var nx = Profile[i + 1];
				float seg = (nx - pr).magnitude;
				var outward = new Vector2(nx.y - pr.y, -(nx.x - pr.x)).normalized;
				// The profile normal (off the wall, up) is carried into the world: its off-wall
				// part along the plan normal, its vertical part onto y.
				var normal = new Vector3(p.Normal.x * outward.x, outward.y, p.Normal.y * outward.x);
				// U is the distance along the wall in world metres, so texture stays continuous
				// across pieces of one edge; V follows the profile length.
				float u0 = U(p, p.Start[i]), u1 = U(p, p.End[i]), u2 = U(p, p.End[i + 1]), u3 = U(p, p.Start[i + 1]);
				faces.Add(new PlinthFace
				{
					Points = new[] { p.Start[i], p.End[i], p.End[i + 1], p.Start[i + 1] },
					Uv = new[] { new Vector2(u0, uAlong), new Vector2(u1, uAlong), new Vector2(u2, uAlong + seg), new Vector2(u3, uAlong + seg) },
					Normal = normal,
					Kind = "plinth",
				});
				uAlong += seg;
			}
			if (p.CapStart) faces.Add(Cap(p.Start, new Vector3(-p.Dir.x, 0, -p.Dir.y)));
			if (p.CapEnd) faces.Add(Cap(p.End, new Vector3(p.Dir.x, 0, p.Dir.y)));
			return faces;
		}

		private static float U(PlinthPiece p, Vector3 point) { return point.x * p.Dir.x + point.z * p.Dir.y; }

		private static PlinthFace Cap(Vector3[] pts, Vector3 normal)
		{
			var uv = new Vector2[Profile.Length];
			for (int i = 0; i < Profile.Length; i++) uv[i] = Profile[i];
			// Points are cloned, so changing a cap's face does not alter the piece's end profile;
			// cap UVs are the profile's own metres.
			return new PlinthFace { Points = (Vector3[])pts.Clone(), Uv = uv, Normal = normal, Kind = "plinth cap" };
		}
	}
}
