using UnityEngine;

namespace RalteVio.Client.Cards
{
    /// <summary>
    /// Pure player-fan and hold geometry, kept free of Unity renderers so the arc math is easy to reason about.
    /// </summary>
    public static class CardFanMath
    {
        public struct PlayerFan
        {
            /// <summary>Distance of each card from the fan's pivot.</summary>
            public float Radius;

            /// <summary>Largest angle between neighbouring cards (degrees).</summary>
            public float StepMax;

            /// <summary>Cap for the whole arc end-to-end (degrees).</summary>
            public float SpreadMax;

            /// <summary>Offset along +Z per card, so the row gets some depth.</summary>
            public float DepthStep;

            /// <summary>Cap on the whole front-to-back spread.</summary>
            public float DepthTotalMax;

            /// <summary>Base offset along +Z of the whole fan.</summary>
            public float FrontOffset;

            /// <summary>How high the played card comes off the fan.</summary>
            public float Lift;

            /// <summary>How far it comes forward while lifted.</summary>
            public float LiftForward;

            public static PlayerFan Default => new PlayerFan
            {
                Radius = 0.075f,
                StepMax = 8.5f,
                SpreadMax = 64f,
                DepthStep = 0.0012f,
                DepthTotalMax = 0.02f,
                FrontOffset = 0.0004f,
                Lift = 0.026f,
                LiftForward = 0.004f,
            };
        }

        /// <summary>Degrees between neighbouring cards, spread by card count but locked by a total cap.</summary>
        public static float Step(PlayerFan fan, int count)
        {
            if (count <= 1) return fan.StepMax;
            // Example: 10 cards give min(8.5, 64/9 ≈ 7.1) = 7.1°, so the arc stays at 64°.
            return Mathf.Min(fan.StepMax, fan.SpreadMax / (count - 1));
        }

        /// <summary>
        /// Position and orientation of card <paramref name="i"/> of <paramref name="n"/> in the player fan,
        /// in fan-local space. The lifted card moves outward and forward by <paramref name="lift01"/>.
        /// </summary>
        public static void PlayerSlot(PlayerFan fan, int i, int n, float stepDegrees, float lift01, out Vector3 position, out Quaternion rotation)
        {
            // Angles are centred on the middle card, so an even count leaves no card at 0°.
            float degrees = (i - (n - 1) * 0.5f) * stepDegrees;
            float yaw = degrees * Mathf.Deg2Rad;
            // At zero angle outward is +Y; positive angles lean toward -X.
            Vector3 outward = new Vector3(-Mathf.Sin(yaw), Mathf.Cos(yaw), 0f);

            // Each card sits a little further along +Z than the last, capped for big hands.
            float depth = n > 1 ? Mathf.Min(fan.DepthStep, fan.DepthTotalMax / (n - 1)) : 0f;
            position = outward * fan.Radius + Vector3.forward * (fan.FrontOffset + depth * i);
            rotation = Quaternion.LookRotation(Vector3.forward, outward);

            if (lift01 > 0f)
            {
                position += outward * (fan.Lift * lift01) + Vector3.forward * (fan.LiftForward * lift01);
            }
        }

        /// <summary>
        /// Hold slot for a card held at an anchor: the cards fan out along the anchor's up axis,
        /// rotated around its forward axis and stacked along it.
        /// </summary>
        public static void HoldSlot(Vector3 anchorPos, Quaternion anchorRot, int i, int n, float degreesPerCard, float maxSpread, float stackOffset, float gripInset, out Vector3 position, out Quaternion rotation)
        {
            var up = anchorRot * Vector3.up;
            var normal = anchorRot * Vector3.forward;
            float spread = n > 1 ? Mathf.Min(maxSpread, degreesPerCard * (n - 1)) : 0f;
            // Card 0 gets +spread/2 and the last card -spread/2; the outer minus flips the
            // direction of the sweep.
            float degrees = -(n > 1 ? -spread * 0.5f + spread * i / (n - 1) : 0f);
            var axis = Quaternion.AngleAxis(degrees, normal);
            var fanUp = axis * up;
            position = anchorPos
                       + fanUp * (CardAtlas.Size.y * 0.5f - gripInset)
                       + normal * ((i - (n - 1) * 0.5f) * stackOffset);
            rotation = Quaternion.LookRotation(normal, fanUp);
        }
    }
}
