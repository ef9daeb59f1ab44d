using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    public enum WallJointKind
    {
        /// <summary>XZ-isolated wall: regular caps, no corner resolution needed.</summary>
        Free,

        /// <summary>Parallel collinear continuation: no extension or trim.</summary>
        Through,

        /// <summary>Owner side of a corner: extended to cover the other walls meeting there.</summary>
        CornerOwner,

        /// <summary>Non-owner side: trimmed to the owner half-extent; cap omitted at a corner.</summary>
        Trimmed
    }

    /// <summary>
    /// One wall end's joint. <see cref="Extension"/> is meters beyond the wall end:
    /// negative = trim inward, positive = extension outward.
    /// </summary>
    public struct WallEndJoint
    {
        public float Extension;
        public bool Cap;
        public bool CapOuter;
        public WallJointKind Kind;
    }

    public struct WallQuad
    {
        public Vector3 P0;
        public Vector3 P1;
        public Vector3 P2;
        public Vector3 P3;

        /// <summary>Outward-facing quad normal.</summary>
        public Vector3 Normal;

        /// <summary>Mesh submesh index.</summary>
        public int Submesh;

        public bool UvAlongU;

        public bool FlipU;
        public string Kind;
    }

    public static class ApartmentWallJoints
    {
        /// <summary>
        /// Endpoint-coincidence / collinearity tolerance (meters).
        /// </summary>
        public const float PointEps = 0.002f;

        /// <summary>Direction-parallel tolerance.</summary>
        private const float ParallelEps = 0.001f;

        /// <summary>Floor for the sine of the angle between walls, so glancing corners
        /// (below about 12°) keep a bounded extension or trim.</summary>
        private const float MinSin = 0.2f;

        private struct Arm
        {
            public int Wall;

            /// <summary>Direction pointing away from the junction along this wall.</summary>
            public Vector2 Dir;
            public float Half;
        }

        public static WallEndJoint Resolve(ApartmentTemplate t, int wallIndex, bool atB)
        {
            WallEndJoint result = new WallEndJoint();
            ApartmentWall w = t.Walls[wallIndex];
            Vector2 a = ApartmentTemplate.P(w.A);
            Vector2 b = ApartmentTemplate.P(w.B);
            Vector2 spanDir = b - a;
            float len = spanDir.magnitude;
            float ownHalf = t.WallThicknessOf(w) * 0.5f;
            // A near-zero-length wall has no direction; it is given a plain cap half its thickness
            // past each end.
            if (len < 1e-4f)
            {
                result.Extension = ownHalf;
                result.Cap = true;
                return result;
            }
            spanDir /= len;
            Vector2 end = atB ? b : a;
            Vector2 outward = atB ? spanDir : -spanDir;
            Vector2 lateral = new Vector2(-spanDir.y, spanDir.x);

            // Collect arms: own wall plus every other wall meeting this endpoint.
            var arms = new List<Arm>();
            // Arm 0 is always the wall being resolved. Later code relies on this (groupOf[0], and
            // loops starting at 1).
            arms.Add(new Arm { Wall = wallIndex, Dir = -outward, Half = ownHalf });
            for (int i = 0; i < t.Walls.Count; i++)
            {
                if (i == wallIndex)
                {
                    continue;
                }
                ApartmentWall o = t.Walls[i];
                if (o == null || !ApartmentTemplate.IsPoint(o.A) || !ApartmentTemplate.IsPoint(o.B))
                {
                    continue;
                }
                Vector2 oa = ApartmentTemplate.P(o.A);
                Vector2 ob = ApartmentTemplate.P(o.B);
                Vector2 od = ob - oa;
                float olen = od.magnitude;
                if (olen < 1e-4f)
                {
                    continue;
                }
                od /= olen;
                float oh = t.WallThicknessOf(o) * 0.5f;
                // Endpoint coincidence is tested before the T-junction case, so a wall sharing
                // this endpoint is never also counted as passing through it.
                if ((oa - end).sqrMagnitude <= PointEps * PointEps)
                {
                    arms.Add(new Arm { Wall = i, Dir = od, Half = oh });
                }
                else if ((ob - end).sqrMagnitude <= PointEps * PointEps)
                {
                    arms.Add(new Arm { Wall = i, Dir = -od, Half = oh });
                }
                else
                {
                    // T-junction: a foreign wall whose centerline passes through this endpoint
                    float along = Vector2.Dot(end - oa, od);
                    // A T-junction counts only when the endpoint lies strictly inside the other
                    // wall, away from its ends, and on its centerline within PointEps.
                    if (along <= PointEps || along >= olen - PointEps)
                    {
                        continue;
                    }
                    if (Mathf.Abs(Cross(od, end - oa)) > PointEps)
                    {
                        continue;
                    }
                    // Both directions are added, so the through wall's group holds opposite arms
                    // and becomes the owner of the joint.
                    arms.Add(new Arm { Wall = i, Dir = od, Half = oh });
                    arms.Add(new Arm { Wall = i, Dir = -od, Half = oh });
                }
            }

            if (arms.Count == 1)
            {
                result.Kind = WallJointKind.Free;
                result.Extension = ownHalf;
                result.Cap = true;
                return result;
            }

            // Group arms into collinear lines by direction (d ≡ -d).
            var groupOf = new int[arms.Count];
            var lineDirOf = new List<Vector2>();
            for (int i = 0; i < arms.Count; i++)
            {
                groupOf[i] = -1;
                for (int g = 0; g < lineDirOf.Count; g++)
                {
                    // For unit directions, |cross| is the sine of the angle between them. The
                    // first arm seen sets each group's reference direction.
                    if (Mathf.Abs(Cross(lineDirOf[g], arms[i].Dir)) < ParallelEps)
                    {
                        groupOf[i] = g;
                        break;
                    }
                }
                if (groupOf[i] < 0)
                {
                    lineDirOf.Add(arms[i].Dir);
                    groupOf[i] = lineDirOf.Count - 1;
                }
            }
            int groupCount = lineDirOf.Count;
            var groupOpposite = new bool[groupCount];
            var groupMinWall = new int[groupCount];
            var groupMaxHalf = new float[groupCount];
            for (int g = 0; g < groupCount; g++)
            {
                groupMinWall[g] = int.MaxValue;
            }
            for (int i = 0; i < arms.Count; i++)
            {
                int g = groupOf[i];
                // An arm pointing against the reference direction means the line continues through
                // the junction on both sides.
                if (Vector2.Dot(arms[i].Dir, lineDirOf[g]) < 0f)
                {
                    groupOpposite[g] = true;
                }
                groupMinWall[g] = Mathf.Min(groupMinWall[g], arms[i].Wall);
                groupMaxHalf[g] = Mathf.Max(groupMaxHalf[g], arms[i].Half);
            }
            bool anyOpposite = false;
            for (int g = 0; g < groupCount; g++)
            {
                anyOpposite |= groupOpposite[g];
            }

            // Owner = the eligible collinear group (one holding opposite arms, when any group does)
            // with the lowest minimum wall index.
            int ownerGroup = -1;
            // Ownership depends only on wall indices, so every wall meeting at the joint picks the
            // same owner independently.
            for (int g = 0; g < groupCount; g++)
            {
                if (anyOpposite && !groupOpposite[g])
                {
                    continue;
                }
                if (ownerGroup < 0 || groupMinWall[g] < groupMinWall[ownerGroup])
                {
                    ownerGroup = g;
                }
            }
            int myGroup = groupOf[0];

            // All arms are collinear: a straight continuation, so the wall gets neither extension
            // nor cap.
            if (groupCount == 1)
            {
                result.Kind = WallJointKind.Through;
                return result;
            }
            if (myGroup == ownerGroup)
            {
                // The owner line passes straight through, so the other walls trim against it and
                // the owner needs no change.
                if (groupOpposite[ownerGroup])
                {
                    result.Kind = WallJointKind.Through;
                    return result;
                }
                // Corner owner: extend far enough to cover every other arm; the cap side follows
                // the side those arms lean toward.
                float extension = 0f;
                float outerAccum = 0f;
                for (int i = 1; i < arms.Count; i++)
                {
                    if (groupOf[i] == ownerGroup)
                    {
                        continue;
                    }
                    // The extension is half / sin. A perpendicular wall 0.2 thick needs 0.1; at
                    // 30° it needs 0.2. Under MinSin it is capped at 5 × half.
                    float armSine = Mathf.Max(MinSin, Mathf.Abs(Cross(outward, arms[i].Dir)));
                    extension = Mathf.Max(extension, arms[i].Half / armSine);
                    outerAccum += Vector2.Dot(lateral, arms[i].Dir);
                }
                result.Kind = WallJointKind.CornerOwner;
                result.Extension = extension;
                result.Cap = true;
                // The cap goes on the side (along lateral) toward which the other arms lean in
                // sum.
                result.CapOuter = outerAccum > 0f;
                return result;
            }
            // Trimmed participant: end meets the owner's interior line at the owner half-extent.
            float sine = Mathf.Max(MinSin, Mathf.Abs(Cross(outward, lineDirOf[ownerGroup])));
            result.Kind = WallJointKind.Trimmed;
            // The value is negative, so the wall stops short of the junction point. No cap is set.
            result.Extension = -groupMaxHalf[ownerGroup] / sine;
            return result;
        }

        public static void Span(ApartmentTemplate t, int wallIndex, out float uStart, out float uEnd,
            out WallEndJoint start, out WallEndJoint end)
        {
            ApartmentWall w = t.Walls[wallIndex];
            float len = (ApartmentTemplate.P(w.B) - ApartmentTemplate.P(w.A)).magnitude;
            start = Resolve(t, wallIndex, false);
            end = Resolve(t, wallIndex, true);
            // U is measured from A. With length 4 and 0.1 of extension at each end, U runs from
            // -0.1 to 4.1.
            uStart = -start.Extension;
            uEnd = len + end.Extension;
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }
    }
}
