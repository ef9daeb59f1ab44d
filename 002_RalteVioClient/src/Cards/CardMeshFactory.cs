using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Client.Cards
{
    /// <summary>
    /// Builds rounded card meshes — a front face, a back face and an edge band sharing
    /// one outline — and caches them per card id.
    /// </summary>
    public static class CardMeshFactory
    {
        private const int CornerSegs = 5;
        /// <summary>
        /// Face and back sit at plus and minus this value, so the card is 0.7 mm thick.
        /// </summary>
        private const float HalfThickness = 0.00035f;  // m half-thickness (0.7 mm full)

        /// <summary>Top-right corner arc, from the top edge down to the right edge.</summary>
        private static readonly Vector2[] corner = {
            new Vector2(0.026391886f, 0.04400000f),  // arc start, on the top edge
            new Vector2(0.028346678f, 0.04364115f),
            new Vector2(0.030003874f, 0.04261922f),
            new Vector2(0.031111170f, 0.04108980f),
            new Vector2(0.031500000f, 0.03928572f),  // arc end, on the right edge
        };

        private static Vector2[] outline;

        /// <summary>Card outline, built once and shared by every mesh.</summary>
        public static Vector2[] Outline
        {
            get
            {
                if (outline == null) outline = BuildOutline();
                return outline;
            }
        }

        /// <summary>Mirrors the corner arc into all four corners.</summary>
        private static Vector2[] BuildOutline()
        {
            // Each corner adds its arc once, giving 4 × 5 = 20 outline points.
            var pts = new List<Vector2>(CornerSegs * 4);
            for (int i = 0; i < corner.Length; i++) pts.Add(new Vector2(corner[i].x, corner[i].y));
            // Walking the mirrored corners in reverse keeps the outline order continuous around
            // the card.
            for (int i = corner.Length - 1; i >= 0; i--) pts.Add(new Vector2(corner[i].x, -corner[i].y));
            for (int i = 0; i < corner.Length; i++) pts.Add(new Vector2(-corner[i].x, -corner[i].y));
            for (int i = corner.Length - 1; i >= 0; i--) pts.Add(new Vector2(-corner[i].x, corner[i].y));
            // After the reverse the points run counter-clockwise, which the fan and edge loops
            // rely on.
            pts.Reverse();  // counter-clockwise seen from +Z
            return pts.ToArray();
        }

        private static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        public static Mesh Get(string cardId)
        {
            // Any id that CardAtlas rejects, including null, shares one cached back-only mesh.
            string key = CardAtlas.IsValid(cardId) ? cardId : "BACK";
            // A cached mesh that has been destroyed reads as null and is rebuilt.
            if (cache.TryGetValue(key, out Mesh m) && m != null) return m;
            m = Build(key);
            cache[key] = m;
            return m;
        }

        /// <summary>Raw buffers, for callers that batch many cards into one mesh.</summary>
        public static void BuildArrays(string cardId,
            List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles)
        {
            Vector2[] pts = Outline;
            int n = pts.Length;
            // For an invalid id the face still samples whatever UvRect returns, while the back
            // always uses BackRect.
            Rect face = CardAtlas.UvRect(cardId);
            Rect back = CardAtlas.BackRect;
            float z = HalfThickness;
            float w = CardAtlas.Size.x, h = CardAtlas.Size.y;

            // ---- Face. Flat fan from the centre.
            int faceStart = vertices.Count;
            AddVertex(vertices, normals, uvs, new Vector3(0, 0, z), Vector3.forward,
                Uv(face, 0, 0, w, h));
            for (int i = 0; i < n; i++)
                AddVertex(vertices, normals, uvs, new Vector3(pts[i].x, pts[i].y, z),
                    Vector3.forward, Uv(face, pts[i].x, pts[i].y, w, h));
            // The modulo closes the fan: the last triangle joins point n-1 back to point 0.
            for (int i = 0; i < n; i++)
                AddTriangle(vertices, triangles, faceStart, faceStart + 1 + i,
                    faceStart + 1 + ((i + 1) % n), Vector3.forward);

            // ---- Back, a fan at -Z mapped to the shared back cell.
            int backStart = vertices.Count;
            AddVertex(vertices, normals, uvs, new Vector3(0, 0, -z), Vector3.back,
                Uv(back, 0, 0, w, h));
            for (int i = 0; i < n; i++)
                AddVertex(vertices, normals, uvs, new Vector3(pts[i].x, pts[i].y, -z),
                    Vector3.back, Uv(back, pts[i].x, pts[i].y, w, h));
            for (int i = 0; i < n; i++)
                AddTriangle(vertices, triangles, backStart, backStart + 1 + i,
                    backStart + 1 + ((i + 1) % n), Vector3.back);

            // ---- Edge band, one quad per outline edge, with outward normals.
            for (int i = 0; i < n; i++)
            {
                Vector2 p = pts[i], q = pts[(i + 1) % n];
                Vector2 d = (q - p).normalized;
                // This is the right-hand perpendicular of the edge direction; its side depends on
                // the winding.
                Vector3 nrm = new Vector3(d.y, -d.x, 0);
                Vector2 mid = (p + q) * 0.5f;
                // On a convex outline this points away from the centre; flip it if it doesn't.
                if (Vector2.Dot(new Vector2(nrm.x, nrm.y), mid) < 0) nrm = -nrm;

                // Each edge gets its own four vertices so that its flat normal does not blend with
                // the faces.
                int s = vertices.Count;
                // The edge band reuses the back cell's UVs at the outline points.
                AddVertex(vertices, normals, uvs, new Vector3(p.x, p.y, -z), nrm, Uv(back, p.x, p.y, w, h));
                AddVertex(vertices, normals, uvs, new Vector3(p.x, p.y, z), nrm, Uv(back, p.x, p.y, w, h));
                AddVertex(vertices, normals, uvs, new Vector3(q.x, q.y, z), nrm, Uv(back, q.x, q.y, w, h));
                AddVertex(vertices, normals, uvs, new Vector3(q.x, q.y, -z), nrm, Uv(back, q.x, q.y, w, h));
                AddTriangle(vertices, triangles, s, s + 1, s + 2, nrm);
                AddTriangle(vertices, triangles, s, s + 2, s + 3, nrm);
            }
        }

        private static Mesh Build(string key)
        {
            var v = new List<Vector3>(128);
            var nrm = new List<Vector3>(128);
            var uv = new List<Vector2>(128);
            var tri = new List<int>(256);
            BuildArrays(key, v, nrm, uv, tri);

            var mesh = new Mesh { name = "Card63_" + key };
            mesh.SetVertices(v);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            // Passing true frees the CPU copy, so the returned mesh cannot be read or edited
            // later.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Map an outline point into the cell: uv.x runs from the right edge (0) to the
        /// left edge (1), uv.y from the bottom edge (0) to the top edge (1).
        /// </summary>
        private static Vector2 Uv(Rect cell, float x, float y, float w, float h)
        {
            // With w = 0.063, x = 0.0315 gives uv.x = 0 (right edge) and x = -0.0315 gives 1.
            return new Vector2(
                cell.xMin + (0.5f - x / w) * cell.width,
                cell.yMin + (y / h + 0.5f) * cell.height);
        }

        private static void AddVertex(List<Vector3> v, List<Vector3> n, List<Vector2> uv,
                                      Vector3 p, Vector3 normal, Vector2 t)
        {
            v.Add(p);
            n.Add(normal);
            uv.Add(t);
        }

        private static void AddTriangle(List<Vector3> v, List<int> t, int a, int b, int c, Vector3 normal)
        {
            // Winding is chosen from the intended normal, so callers may pass the vertices in
            // either order.
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), normal) < 0)
            {
                int swap = b;
                b = c;
                c = swap;
            }
            t.Add(a);
            t.Add(b);
            t.Add(c);
        }
    }
}
