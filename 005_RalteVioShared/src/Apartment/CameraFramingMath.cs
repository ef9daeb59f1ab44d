using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    /// <summary>
    /// Scene query used by the third-person framing.
    /// </summary>
    public interface ICameraWorld
    {
        /// <summary>
        /// Free distance along the ray from <paramref name="origin"/>, up to
        /// <paramref name="maxDistance"/>. <paramref name="soft"/> reports that the blocking
        /// surface is see-through.
        /// </summary>
        float Reach(Vector3 origin, Vector3 dir, float maxDistance, out bool soft);
    }

    public struct CameraFramingChoice
    {
        public bool Obstructed;
        public int LiftStep;
        public float Lift;
        public int Shift;

        /// <summary>Signed sideways distance the eye rail was shifted by.</summary>
        public float ShiftMeters;
        public float Reach;
        public float CameraDistance;
        public Vector3 Camera;
        public float HeadDistance;
        public float Score;
    }

    public struct CameraFramingInput
    {
        /// <summary>Camera pivot; the camera rays start here.</summary>
        public Vector3 Pivot;

        public float Yaw;

        /// <summary>The user's pitch preference; the framing never goes below it.</summary>
        public float BasePitch;
        public float Distance;

        /// <summary>Top of the camera's volume (world Y).</summary>
        public float MaxCameraY;

        /// <summary>Shortest eye distance kept for movement responsiveness.</summary>
        public float MinFollow;

        /// <summary>Head keep-out sphere; a non-positive radius is ignored.</summary>
        public Vector3 HeadCenter;
        public float HeadKeepOut;

        /// <summary>Framing distance from the head at which it stops being "obscured".</summary>
        public float ComfortDistance;

        /// <summary>
        /// Cap on how far above <see cref="BasePitch"/> the camera may lift (degrees), in steps of
        /// <c>LiftMaxDegrees / LiftSteps</c>. Effective only up to the roof: see
        /// <see cref="CameraFramingMath.CeilingReach"/>.
        /// </summary>
        public float LiftMaxDegrees;

        /// <summary>Number of lift steps; values below one count as one.</summary>
        public int LiftSteps;

        /// <summary>Highest pitch any lifted framing may reach.</summary>
        public float PitchCap;

        /// <summary>
        /// Maximum sideways eye shift tried on each side; below 0.05 the side candidates are
        /// skipped.
        /// </summary>
        public float ShoulderOffset;

        /// <summary>Last accepted framing, for the stickiness margin; -1 = none yet this session.</summary>
        public int PrevLiftStep;

        public int PrevShift;
    }

    public static class CameraFramingMath
    {
        /// <summary>Unit vector from the head toward the pitch&amp;yaw camera position.</summary>
        public static Vector3 Back(float pitchDeg, float yawDeg)
        {
            float pitch = pitchDeg * Mathf.Deg2Rad;
            float yaw = yawDeg * Mathf.Deg2Rad;
            float cp = Mathf.Cos(pitch);
            // Yaw 0 and pitch 0 give (0, 0, -1), which is straight behind along -Z. Positive pitch
            // raises the point.
            return new Vector3(-cp * Mathf.Sin(yaw), Mathf.Sin(pitch), -cp * Mathf.Cos(yaw));
        }

        /// <summary>Horizontal unit right vector of the yaw heading.</summary>
        public static Vector3 Right(float yawDeg)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            // Yaw 0 gives +X. This stays perpendicular to Back's horizontal part for any yaw.
            return new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
        }

        /// <summary>
        /// Distance along the pitch ray at which the camera reaches the ceiling. Near-horizontal
        /// rays (pitch &lt;= 0.5°) are not limited. Zero means "no budget".
        /// </summary>
        public static float CeilingReach(float pitchDeg, float headroom, float maxDistance)
        {
            if (pitchDeg <= 0.5f)
            {
                // Near-horizontal rays gain almost no height, and dividing by their tiny sine
                // would explode.
                return maxDistance;
            }
            if (headroom <= 0.02f)
            {
                return 0f;
            }
            // Headroom 1 at a 30° pitch gives a reach of 2.
            return Mathf.Min(maxDistance, headroom / Mathf.Sin(pitchDeg * Mathf.Deg2Rad));
        }

        /// <summary>
        /// Distance along a ray at which it leaves a sphere of <paramref name="radius"/> around
        /// <paramref name="center"/>; zero when the ray misses the sphere or the radius is not positive.
        /// </summary>
        public static float HeadExit(Vector3 origin, Vector3 dir, Vector3 center, float radius)
        {
            if (radius <= 0f)
            {
                return 0f;
            }
            Vector3 toHead = center - origin;
            float along = Vector3.Dot(toHead, dir);
            // Ray-sphere quadratic with a unit dir: the exit is at along + sqrt(along² − c).
            float c = toHead.sqrMagnitude - radius * radius;
            float disc = along * along - c;
            if (disc <= 0f)
            {
                return 0f;
            }
            // If the sphere lies wholly behind the origin, the exit is negative and is clamped to
            // zero.
            return Mathf.Max(0f, along + Mathf.Sqrt(disc));
        }

        /// <summary>
        /// Head-aware floor for a heading ray: the follow floor, never shrunk below the distance at
        /// which the ray exits the head keep-out sphere.
        /// </summary>
        public static float MinAllowed(Vector3 origin, Vector3 dir, float minFollow, Vector3 headCenter,
            float headKeepOut)
        {
            return Mathf.Max(minFollow, HeadExit(origin, dir, headCenter, headKeepOut));
        }

        /// <summary>Room on one side along the right vector, capped at the wanted offset.</summary>
        public static float SideRoom(ICameraWorld world, Vector3 pivot, float yaw, int side, float want)
        {
            if (side == 0 || want <= 0f)
            {
                return 0f;
            }
            // A 0.12 clearance is kept from the side wall. The probe reaches 0.12 further to
            // compensate.
            float possible = world.Reach(pivot, Right(yaw) * side, want + 0.12f, out bool soft) - 0.12f;
            return Mathf.Clamp(possible, 0f, want);
        }

        /// <summary>
        /// Camera position for a candidate heading. Lifted or shifted framings never reach past
        /// the roof, and the camera is kept at or below <see cref="CameraFramingInput.MaxCameraY"/>.
        /// </summary>
        public static Vector3 Place(ICameraWorld world, CameraFramingInput input, float lift,
            float shiftMeters, out float reach, out float distance, out bool soft, out bool forced)
        {
            // The lift is capped at PitchCap, but a PitchCap below BasePitch never pulls the pitch
            // under the base.
            float pitch = Mathf.Min(input.BasePitch + lift, Mathf.Max(input.BasePitch, input.PitchCap));
            Vector3 back = Back(pitch, input.Yaw);
            Vector3 rail = input.Pivot + Right(input.Yaw) * shiftMeters;
            float want = Mathf.Max(0.05f, input.Distance);
            reach = world.Reach(rail, back, want, out soft);
            // Only lifted or shifted candidates are limited by the roof. The unmodified framing
            // relies on the world reach alone.
            if (lift > 0.01f || Mathf.Abs(shiftMeters) > 0.01f)
            {
                reach = Mathf.Min(reach, CeilingReach(pitch, input.MaxCameraY - rail.y, want));
            }
            reach = Mathf.Max(0f, reach);
            // The follow floor never exceeds the wanted distance, and it grows if needed to clear
            // the head sphere.
            float floor = MinAllowed(rail, back, Mathf.Min(input.MinFollow, want), input.HeadCenter,
                input.HeadKeepOut);
            // The floor wins over reach, so the camera may sit past a surface. Evaluate penalises
            // that case.
            distance = Mathf.Max(Mathf.Min(reach, want), floor);
            // "Forced" means the ray was blocked before 85% of the wanted distance.
            forced = reach < want * 0.85f;
            Vector3 cam = rail + back * distance;
            if (cam.y > input.MaxCameraY)
            {
                // The height is clamped to the roof, but never below the rail, even when the rail
                // itself is above MaxCameraY.
                cam.y = Mathf.Max(rail.y, input.MaxCameraY);
            }
            return cam;
        }

        /// <summary>
        /// Distance from the natural (unobstructed) camera position to the head.
        /// </summary>
        public static float NaturalHeadDistance(CameraFramingInput input)
        {
            Vector3 back = Back(input.BasePitch, input.Yaw);
            float want = Mathf.Max(0.05f, input.Distance);
            // The same head-aware floor as Place, so this distance matches what an unobstructed
            // frame would show.
            float natural = Mathf.Max(want, MinAllowed(input.Pivot, back, Mathf.Min(input.MinFollow, want),
                input.HeadCenter, input.HeadKeepOut));
            return Vector3.Distance(input.Pivot + back * natural, input.HeadCenter);
        }

        /// <summary>
        /// Whether the head is hidden: the camera is closer to it than the larger of
        /// <paramref name="nearHide"/> and the smaller of the comfort distance and the natural head
        /// distance minus a margin. While hidden, the threshold grows by the hysteresis.
        /// </summary>
        public static bool HideHead(float headDistance, float naturalHeadDistance, bool wasHidden,
            float nearHide, float comfort, float hysteresis)
        {
            // With comfort 1.5, a natural distance of 1.0 and nearHide 0.3, the threshold is
            // max(0.3, min(1.5, 0.88)) = 0.88.
            float threshold = Mathf.Max(nearHide, Mathf.Min(comfort, naturalHeadDistance - 0.12f));
            if (wasHidden)
            {
                // Hysteresis stops the head flickering between hidden and shown near the
                // threshold.
                threshold += Mathf.Max(0f, hysteresis);
            }
            return headDistance < threshold;
        }

        public static CameraFramingChoice Evaluate(ICameraWorld world, CameraFramingInput input,
            int liftStep, float lift, int shift, float shiftMeters)
        {
            CameraFramingChoice choice = new CameraFramingChoice
            {
                LiftStep = liftStep, Lift = lift, Shift = shift, ShiftMeters = shiftMeters,
                Obstructed = true,
            };
            float want = Mathf.Max(0.05f, input.Distance);
            // score the framing the renderer will actually place
            Vector3 cam = Place(world, input, lift, shiftMeters, out float reach, out float camDistance,
                out bool soft, out bool forced);
            choice.Reach = reach;
            choice.CameraDistance = camDistance;
            choice.Camera = cam;
            choice.HeadDistance = Vector3.Distance(cam, input.HeadCenter);
            float reachFrac = Mathf.Clamp01(reach / want);
            // Keep is at least 0.05 above the keep-out, so the division below never divides by
            // zero.
            float keep = Mathf.Max(input.HeadKeepOut + 0.05f, input.ComfortDistance);
            float head = Mathf.Clamp01((choice.HeadDistance - input.HeadKeepOut) / (keep - input.HeadKeepOut));
            // Weights: a clear ray counts 0.55, head distance 0.45, so a perfect candidate scores
            // 1 before penalties.
            float score = 0.55f * reachFrac + 0.45f * head;
            score -= 0.0015f * lift; // least change: close ties resolve toward the natural framing
            if (shift != 0)
            {
                score -= 0.05f; // a sideways shift costs more than a lift
            }
            if (soft)
            {
                score -= 0.04f; // a see-through surface still costs something
            }
            if (camDistance > reach + 0.03f)
            {
                score -= 0.12f; // a placement that still lies beyond a surface
            }
            // A small bonus for repeating last frame's choice stops the camera hopping between
            // near-equal candidates.
            if (liftStep == input.PrevLiftStep && shift == input.PrevShift)
            {
                score += 0.03f;
            }
            choice.Score = score;
            return choice;
        }

        /// <summary>
        /// Keeps the natural framing when its ray is clear; otherwise scores every lift step on the
        /// centered rail and, when a shoulder offset is set, on each side with enough room, and
        /// returns the best.
        /// </summary>
        public static CameraFramingChoice Choose(ICameraWorld world, CameraFramingInput input)
        {
            float want = Mathf.Max(0.05f, input.Distance);
            Vector3 naturalBack = Back(input.BasePitch, input.Yaw);
            float naturalReach = world.Reach(input.Pivot, naturalBack, want, out bool naturalSoft);

            // A clear, solid natural ray is returned as is, without scoring. The 5% slack
            // tolerates small contact noise.
            if (naturalReach >= want * 0.95f && !naturalSoft)
            {
                float naturalAllowed = Mathf.Max(want, MinAllowed(input.Pivot, naturalBack,
                    Mathf.Min(input.MinFollow, want), input.HeadCenter, input.HeadKeepOut));
                Vector3 naturalCam = input.Pivot + naturalBack * naturalAllowed;
                return new CameraFramingChoice
                {
                    Obstructed = false,
                    Reach = naturalReach,
                    CameraDistance = naturalAllowed,
                    Camera = naturalCam,
                    HeadDistance = Vector3.Distance(naturalCam, input.HeadCenter),
                    Score = 1f,
                };
            }

            // A LiftSteps value of zero or less would divide by zero, so at least one step is
            // used.
            int steps = Mathf.Max(1, input.LiftSteps);
            float stepDeg = Mathf.Max(0f, input.LiftMaxDegrees) / steps;
            float offset = Mathf.Max(0f, input.ShoulderOffset);
            var best = new CameraFramingChoice { Score = float.MinValue };
            // Centered rail first, then right and left.
            int[] sides = { 0, 1, -1 };
            for (int si = 0; si < sides.Length; si++)
            {
                int side = sides[si];
                float shiftMeters = 0f;
                if (side != 0)
                {
                    if (offset < 0.05f)
                    {
                        // A break rather than a continue, so both side rails are skipped.
                        break; // side shifts disabled
                    }
                    float room = SideRoom(world, input.Pivot, input.Yaw, side, offset);
                    // A side with less than half the wanted offset free is not tried.
                    if (room < offset * 0.5f)
                    {
                        continue; // not enough room on this side
                    }
                    shiftMeters = side * room;
                }
                for (int i = 0; i <= steps; i++)
                {
                    float lift = i * stepDeg;
                    // Step 0 is always evaluated. Higher steps stop once the pitch passes
                    // PitchCap.
                    if (i > 0 && input.BasePitch + lift > input.PitchCap + 0.01f)
                    {
                        break;
                    }
                    CameraFramingChoice c = Evaluate(world, input, i, lift, side, shiftMeters);
                    if (c.Score > best.Score)
                    {
                        best = c;
                    }
                }
            }
            return best;
        }
    }
}
