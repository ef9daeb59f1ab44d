/*
 * Keeps a set of room floor polygons in world XZ space, with parallel lists of room ids and
 * ceiling heights that share one index, and a running bounding box over all corners. Placement
 * queries first pick the room whose polygon contains a point or rectangle centre. They then test
 * further sample points against that same room only, each one optionally surrounded by an
 * eight-direction ring of radius margin. As a result, a shape straddling a shared wall between two
 * rooms fails, even though every point of it lies on some floor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    // Общая база клиента и сервера: пол дома как объединение полигонов комнат + проверка
    // точек и повернутых прямоугольников.
    // Точка считается внутри, если она в полигоне хотя бы одной из комнат.
    public sealed class ApartmentFloor
    {
        // Допуск проверок принадлежности полигону.
        public const float Eps = 1e-4f;

        public IReadOnlyList<Vector2[]> Polygons => polygons;
        public IReadOnlyList<string> RoomIds     => roomIds;
        public IReadOnlyList<float> CeilingHeights => heights;
        public int Count => polygons.Count;
        public Vector2 Min => min;
        public Vector2 Max => max;

        /// <summary>
        /// A null polygon, or one with fewer than three corners, is dropped before any list
        /// changes, so index i in Polygons, RoomIds and CeilingHeights always refers to the same
        /// room. The array itself is stored by reference, not copied.
        /// </summary>
        public void Add(string roomId, Vector2[] worldPolygon, float ceilingHeight)
        {
            if (worldPolygon == null || worldPolygon.Length < 3)
            {
                return;
            }
            polygons.Add(worldPolygon);
            roomIds.Add(roomId);
            heights.Add(ceilingHeight);
            // Min and max start at float.MaxValue and float.MinValue, so the first corner added
            // sets both of them.
            foreach (var corner in worldPolygon)
            {
                min = Vector2.Min(min, corner);
                max = Vector2.Max(max, corner);
            }
        }

        public Bounds ToBounds()
        {
            // With no rooms, min and max still hold their sentinel extremes, so a zero-size box is
            // returned instead of one built from them.
            if (polygons.Count == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            var center = (min + max) * 0.5f;
            var size = max - min;
            // The 2D y becomes world z. The box is 0.02 thick and centred at y = -0.01, so its top
            // face lies at y = 0. For example, min (0,0) and max (4,2) give centre (2, -0.01, 1)
            // and size (4, 0.02, 2).
            return new Bounds(new Vector3(center.x, -0.01f, center.y),
                new Vector3(size.x, 0.02f, size.y));
        }

        // -1 - не внутри ни одной комнаты дома. Возвращается первая подошедшая комната.
        public int RoomIndexAt(Vector2 p)
        {
            // Rooms are tested in the order they were added, so where polygons overlap the earlier
            // room wins.
            for (int i = 0; i < polygons.Count; i++)
            {
                if (Polygon2D.Contains(polygons[i], p, Eps))
                {
                    return i;
                }
            }
            return -1;
        }

        // Точка на полу любой из комнат.
        public bool ContainsPoint(Vector2 p)
        {
            return RoomIndexAt(p) >= 0;
        }

        // Точка вместе с кольцом радиуса margin вокруг нее целиком внутри одной комнаты.
        public bool ContainsPoint(Vector2 p, float margin)
        {
            int room = RoomIndexAt(p);
            return room >= 0 && InRoom(room, p, margin);
        }

        private bool InRoom(int room, Vector2 p, float margin)
        {
            var poly = polygons[room];
            // The centre is checked again here because ContainsRect passes sample points that
            // RoomIndexAt never tested.
            if (!Polygon2D.Contains(poly, p, Eps))
            {
                return false;
            }
            if (margin <= 0f)
            {
                return true;
            }
            // Each ring point is p moved by margin along one of eight directions, and every one
            // must fall in the same polygon as p.
            for (int i = 0; i < Ring.Length; i++)
            {
                if (!Polygon2D.Contains(poly, p + Ring[i] * margin, Eps))
                {
                    return false;
                }
            }
            return true;
        }

        // Повернутый прямоугольник целиком в комнате своего центра: 9 точек (центр, середины
        // сторон и углы), каждая с кольцом радиуса margin.
        public bool ContainsRect(Vector2 center, Vector2 halfExtents, float yawDegrees, float margin)
        {
            int room = RoomIndexAt(center);
            if (room < 0)
            {
                return false; // центр вне дома
            }
            float yawRad = yawDegrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(yawRad);
            float sin = Mathf.Sin(yawRad);
            // With ix and iz each in -1..1, the nine samples are the centre, the four edge
            // midpoints and the four corners of the rectangle.
            for (int ix = -1; ix <= 1; ix++)
            {
                for (int iz = -1; iz <= 1; iz++)
                {
                    float lx = ix * halfExtents.x;
                    float lz = iz * halfExtents.y;
                    // The local offset (lx, lz) is rotated by yaw into world XZ. At yaw 90, cos is
                    // 0 and sin is 1, so local (1, 0) lands at center + (0, -1) and local (0, 1)
                    // lands at center + (1, 0).
                    var p = new Vector2(center.x + lx * cos + lz * sin,
                        center.y - lx * sin + lz * cos);
                    if (!InRoom(room, p, margin))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // 8 единичных направлений для проверки с отступом.
        private static Vector2[] BuildRing()
        {
            var r = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                // The angles are 0, 45, ..., 315 degrees, so element 0 is (1, 0) and element 2 is
                // (0, 1).
                float a = i * Mathf.PI * 0.25f;
                r[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            return r;
        }
        /// <summary>
        /// Built once and shared by every instance. InRoom scales these unit vectors by margin.
        /// </summary>
        private static readonly Vector2[] Ring = BuildRing();

        private readonly List<Vector2[]> polygons = new List<Vector2[]>();
        private readonly List<string> roomIds     = new List<string>();
        private readonly List<float> heights      = new List<float>();
        private Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        private Vector2 max = new Vector2(float.MinValue, float.MinValue);
    }
}
