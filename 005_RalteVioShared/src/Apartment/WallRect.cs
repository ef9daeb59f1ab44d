using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    // Прямоугольник на плоскости стены: u - вдоль нее, v - высота над полом.
    public struct WallRect
    {
        public float U0, U1; // вдоль стены, м
        public float V0, V1; // высота над полом, м

        public WallRect(float u0, float u1, float v0, float v1)
        {
            U0 = u0; U1 = u1; V0 = v0; V1 = v1;
        }

        /// <summary>
        /// No ordering is enforced, so U1 &lt; U0 gives a negative Width and Area.
        /// </summary>
        public float Width => U1 - U0;
        public float Height => V1 - V0;
        public float Area => Width * Height;

        public override string ToString() => "[" + U0 + ".." + U1 + " x " + V0 + ".." + V1 + "]";
    }

    // Проем в стене (дверь или окно) в тех же координатах, что и WallRect.
    public struct WallHole
    {
        public float U0, U1, V0, V1;
        public bool IsDoor;

        public WallHole(float u0, float u1, float v0, float v1, bool door)
        {
            U0 = u0; U1 = u1; V0 = v0; V1 = v1; IsDoor = door;
        }
    }
}
