using System.Collections.Generic;
using RalteVio.Client.Cards;
using RalteVio.Net;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Durak table layout: where pairs, deck, trump and discard lie on the
    /// table. Forward points from the viewer across the table.
    /// One function for the holder, onlookers, and clicks.
    /// </summary>
    public static class DurakTableLayout
    {
        // ---- Table sizing (measured, never hardcoded against one table) ---------

        /// <summary>
        /// Orientation and layout size for this table at this moment.
        /// </summary>
        public struct Geometry
        {
            public bool Valid;
            public Vector3 Center;
            public float Radius;
            /// <summary>Unit, horizontal, from the viewer across the table.</summary>
            public Vector3 Forward;
            /// <summary>Unit, horizontal right as seen from the viewer.</summary>
            public Vector3 Right;
            public float Scale;
        }

        /// <summary>Table radius the layout constants are built against; other tables scale from it.</summary>
        public const float ReferenceRadius = 0.38f;
        public const float PairSpacing = 0.082f;
        public const float RowSpacing = 0.118f;
        public const int PairsPerRow = 3;
        public const float CardLift = 0.0012f;

        /// <summary>
        /// Builds the geometry for a table; <paramref name="viewer"/> is the
        /// camera position, if any, otherwise <paramref name="fallbackForward"/> is used.
        /// </summary>
        public static Geometry Make(Vector3 center, float radius, Vector3? viewer, Vector3 fallbackForward)
        {
            Geometry g = new Geometry();
            g.Valid = true;
            g.Center = center;
            // A floor of 0.15 m keeps tiny measured tables usable.
            g.Radius = Mathf.Max(0.15f, radius);
            Vector3 away = viewer.HasValue ? center - viewer.Value : fallbackForward;
            away.y = 0f;
            // A viewer straight above the center gives no horizontal direction, so the fallback is
            // used, then world forward.
            if (away.sqrMagnitude < 0.000001f)
            {
                away = fallbackForward;
            }

            away.y = 0f;
            if (away.sqrMagnitude < 0.000001f)
            {
                away = Vector3.forward;
            }

            g.Forward = away.normalized;
            // Up × forward gives the viewer's right in Unity's left-handed axes.
            g.Right = Vector3.Cross(Vector3.up, g.Forward).normalized;
            // Example: radius 0.5 gives 1.32; the clamp to 0.7..1.35 keeps cards readable and on
            // the table.
            g.Scale = Mathf.Clamp(g.Radius / ReferenceRadius, 0.7f, 1.35f);
            return g;
        }

        // ---- Poses ------------------------------------------------------------------

        /// <summary>A card lying flat, rotated about world up.</summary>
        public static Quaternion Flat(Geometry g, bool faceUp, float yawDegrees)
        {
            Quaternion spin = Quaternion.AngleAxis(yawDegrees, Vector3.up);
            Vector3 forward = spin * g.Forward;
            return Quaternion.LookRotation(faceUp ? Vector3.up : Vector3.down, forward);
        }

        private static readonly Quaternion FaceUpBase = Quaternion.identity;

        /// <summary>Pair i: rows of <see cref="PairsPerRow"/> pairs, further rows toward the far side.</summary>
        public static Vector3 PairCenter(Geometry g, int i, int count)
        {
            int row = i / PairsPerRow;
            int col = i % PairsPerRow;
            // The last row centres its own count; count below 1 is treated as one pair.
            int inRow = Mathf.Min(PairsPerRow, Mathf.Max(1, count - row * PairsPerRow));
            // Example: three pairs at scale 1 lie at -0.082, 0 and 0.082 m across.
            float across = (col - (inRow - 1) * 0.5f) * PairSpacing * g.Scale;
            // Row 0 sits 2 cm toward the viewer from the center.
            float far = (-0.02f + row * RowSpacing) * g.Scale;
            return g.Center + g.Right * across + g.Forward * far + Vector3.up * CardLift;
        }

        /// <summary>Attack card of pair i: flat, face up, with a slight per-card tilt.</summary>
        public static void AttackPose(Geometry g, int i, int count, string cardId, out Vector3 position, out Quaternion rotation)
        {
            position = PairCenter(g, i, count);
            rotation = Flat(g, true, Jitter(cardId, 3f));
        }

        /// <summary>Defending card of pair i: shifted and turned over the attack card.</summary>
        public static void DefensePose(Geometry g, int i, int count, string cardId, out Vector3 position, out Quaternion rotation)
        {
            // The lift of 0.0016 above the attack card's CardLift keeps the defence drawn on top.
            position = PairCenter(g, i, count) + g.Right * (0.014f * g.Scale) - g.Forward * (0.02f * g.Scale) + Vector3.up * 0.0016f;
            rotation = Flat(g, true, -16f + Jitter(cardId, 3f));
        }

        /// <summary>Deck: left of the table center, toward the far side.</summary>
        public static Vector3 DeckCenter(Geometry g)
        {
            return g.Center - g.Right * (0.245f * g.Scale) + g.Forward * (0.135f * g.Scale);
        }

        /// <summary>World position of the discard pile center.</summary>
        public static Vector3 DiscardCenter(Geometry g)
        {
            return g.Center + g.Right * (0.245f * g.Scale) + g.Forward * (0.135f * g.Scale);
        }

        /// <summary>k-th card of the deck, flat and face down.</summary>
        public static void DeckPose(Geometry g, int k, out Vector3 position, out Quaternion rotation)
        {
            // Each deck card is 0.00075 m above the one below, so a taller deck stacks upward.
            position = DeckCenter(g) + Vector3.up * (0.0022f + k * 0.00074999995f);
            rotation = Quaternion.LookRotation(Vector3.down, g.Right);
        }

        /// <summary>The trump lies under the deck, shifted toward the viewer, face up.</summary>
        public static void TrumpPose(Geometry g, out Vector3 position, out Quaternion rotation)
        {
            // The trump is 0.0009 m up, below the first deck card at 0.0022, so it reads as under
            // the deck.
            position = DeckCenter(g) - g.Forward * (0.03f * g.Scale) + Vector3.up * 0.0009f;
            rotation = Flat(g, true, 0f);
        }

        /// <summary>k-th discarded card: flat, face down, turned sideways with a deterministic spread.</summary>
        public static void DiscardPose(Geometry g, int k, out Vector3 position, out Quaternion rotation)
        {
            // Spread is at most 9 mm each way and 28 degrees of yaw, and depends only on k, so the
            // pile looks the same every frame.
            float jitterA = Hash01(k * 7919 + 13) * 2f - 1f;
            float jitterB = Hash01(k * 104729 + 7) * 2f - 1f;
            float jitterYaw = Hash01(k * 1299709 + 3) * 2f - 1f;
            position = DiscardCenter(g)
                + g.Right * (jitterA * 0.009f)
                + g.Forward * (jitterB * 0.009f)
                + Vector3.up * (0.001f + k * 0.00074999995f);
            rotation = Flat(g, false, 90f + jitterYaw * 28f);
        }

        /// <summary>
        /// The holding pose: lifted 50% of the avatar scale above
        /// <c>seatPosition</c>, moved 20% toward the table, facing back toward
        /// the holder and tilted 18 degrees.
        /// </summary>
        public static void HolderFrame(Vector3 seatPosition, Vector3 toTable, float scale,
            out Vector3 position, out Quaternion rotation)
        {
            toTable.y = 0f;
            if (toTable.sqrMagnitude < 0.000001f)
            {
                toTable = Vector3.forward;
            }

            toTable.Normalize();

            position = seatPosition + Vector3.up * (0.50f * scale) + toTable * (0.20f * scale);
            // The up vector is turned 18 degrees about the sideways axis for the tilt.
            Vector3 lean = Quaternion.AngleAxis(-18f, Vector3.Cross(Vector3.up, toTable)) * Vector3.up;
            rotation = Quaternion.LookRotation(-toTable, lean);
        }

        // ---- Clicking --------------------------------------------------------------

        /// <summary>Ray vs plane at the table; inside if radial distance ≤ radius + margin.</summary>
        public static bool RayOnTable(Geometry g, Ray ray, float margin, out Vector3 point)
        {
            point = Vector3.zero;
            if (!g.Valid || Mathf.Abs(ray.direction.y) < 0.0001f)
            {
                return false;
            }

            // The plane is at the table surface height; t ≤ 0 means the table is behind the ray
            // origin.
            float t = (g.Center.y - ray.origin.y) / ray.direction.y;
            if (t <= 0f)
            {
                return false;
            }

            point = ray.origin + ray.direction * t;
            Vector3 radial = point - g.Center;
            radial.y = 0f;
            return radial.magnitude <= g.Radius + margin;
        }

        /// <summary>Fixed tilt from the hashed id (same card, same tilt everywhere).</summary>
        public static float Jitter(string id, float amplitude)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 0f;
            }

            int hash = 17;
            for (int i = 0; i < id.Length; i++)
            {
                // Overflow wraps in the default unchecked context, so the hash stays the same for
                // the same id.
                hash = hash * 31 + id[i];
            }

            return (Hash01(hash) * 2f - 1f) * amplitude;
        }

        /// <summary>Deterministic integer hash to 0..1 (same input = same card tilt).</summary>
        private static float Hash01(int x)
        {
            unchecked
            {
                uint h = (uint)x;
                h = (h ^ (h >> 16)) * 0x7feb352dU;
                h = (h ^ (h >> 15)) * 0x846ca68bU;
                h = h ^ (h >> 16);
                // The low 24 bits map exactly to a float in [0, 1).
                return (h & 0x00FFFFFFu) / 16777216f;
            }
        }

        /// <summary>
        /// Table size: the renderer with the largest XZ footprint on the prop
        /// (particles and card views are skipped); its top is the surface.
        /// If none is found, <paramref name="radius"/> stays at <see cref="ReferenceRadius"/>.
        /// <paramref name="decor"/> receives the other renderers that sit on the
        /// surface and cover at most 40 % of its footprint.
        /// </summary>
        public static bool Measure(DurakTable table, out Vector3 center, out float radius, List<Renderer> decor)
        {
            center = table != null ? table.transform.position : Vector3.zero;
            radius = ReferenceRadius;
            if (decor != null)
            {
                decor.Clear();
            }

            if (table == null)
            {
                return false;
            }

            Renderer[] all = table.GetComponentsInChildren<Renderer>(true);
            Renderer best = null;
            float bestArea = 0f;
            for (int i = 0; i < all.Length; i++)
            {
                Renderer rend = all[i];
                // Particles and card views are skipped so they cannot be measured as the table.
                if (rend == null || rend is ParticleSystemRenderer || rend.GetComponentInParent<CardView>() != null)
                {
                    continue;
                }

                Vector3 size = rend.bounds.size;
                float area = size.x * size.z;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = rend;
                }
            }

            if (best == null)
            {
                return false;
            }

            Bounds bounds = best.bounds;
            center = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            // The smaller half-extent is used, so a rectangular top gives a radius that fits
            // inside it.
            radius = Mathf.Min(bounds.extents.x, bounds.extents.z);

            if (decor != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer rend = all[i];
                    if (rend == null || rend == best)
                    {
                        continue;
                    }

                    Bounds b = rend.bounds;
                    // A 3 cm tolerance still counts items sunk slightly into the surface.
                    if (b.min.y < bounds.max.y - 0.03f) // below the surface
                    {
                        continue;
                    }

                    if (b.size.x * b.size.z > bestArea * 0.4f)
                    {
                        continue; // another big surface, not a decoration
                    }

                    decor.Add(rend);
                }
            }

            return true;
        }
    }
}
