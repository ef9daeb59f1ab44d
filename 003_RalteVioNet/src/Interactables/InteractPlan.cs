namespace RalteVio.Net.Interactables
{
    /// <summary>
    /// План интерактивных предметов квартиры, которые строятся из шаблона (двери).
    /// </summary>
    public static partial class InteractPlan
    {
        /// <summary>
        /// One door opening in wall-local metres: x runs along the wall, z across it.
        /// </summary>
        public sealed class DoorSpec
        {
            /// <summary>Door number in the template; the key is InteractKey.Door(Index).</summary>
            public int Index;
            /// <summary>Centre of the opening along the wall, (U0 + U1) / 2.</summary>
            public float Mid;
            public float Height;
            /// <summary>Opening edges along the wall.</summary>
            public float U0, U1;
            /// <summary>Half the wall thickness.</summary>
            public float Half;
            /// <summary>How far the open leaf reaches out of the wall.</summary>
            public float Swing;
        }
    }
}
