using System;
using System.Collections.Generic;
using RalteVio.Shared.Apartment;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Apartment
{
    // Third-person camera: ceiling fit and the framing choice (lift steps, shoulder rails, roof, head).
    public class CameraFramingTests
    {
        // Axis-aligned boxes; Reach is the distance to the first box the ray enters.
        sealed class BoxWorld : ICameraWorld
        {
            public readonly List<(Vector3 Min, Vector3 Max, bool Soft)> Boxes = new List<(Vector3, Vector3, bool)>();

            static float C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

            public float Reach(Vector3 o, Vector3 d, float max, out bool soft)
            {
                soft = false;
                float best = max;
                foreach (var b in Boxes)
                {
                    float t0 = 0f, t1 = max;
                    for (int i = 0; i < 3 && t0 <= t1; i++)
                    {
                        float oi = C(o, i), di = C(d, i), lo = C(b.Min, i), hi = C(b.Max, i);
                        if (Math.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) t0 = float.MaxValue; continue; }
                        float ta = (lo - oi) / di, tb = (hi - oi) / di;
                        t0 = Math.Max(t0, Math.Min(ta, tb));
                        t1 = Math.Min(t1, Math.Max(ta, tb));
                    }
                    if (t0 <= t1 && t0 < best) { best = t0; soft = b.Soft; }
                }
                return best;
            }
        }

        static CameraFramingInput Input() => new CameraFramingInput
        {
            Pivot = new Vector3(0, 1.6f, 0), Yaw = 0, BasePitch = 10, Distance = 3, MaxCameraY = 10, MinFollow = 0.5f,
            HeadCenter = new Vector3(0, 1.6f, 0), HeadKeepOut = 0.25f, ComfortDistance = 1f,
            LiftMaxDegrees = 40, LiftSteps = 4, PitchCap = 60, ShoulderOffset = 0.5f, PrevLiftStep = -1,
        };

        // keepFraction 0.5, minDistance 1.5
        [Theory]
        [InlineData(2.7f, 4f, 30f, 2.2f, 30f)]      // shorten the boom to fit under the roof
        [InlineData(2.0f, 4f, 30f, 2f, 11.537f)]    // floor of 2 reached: lower the pitch
        [InlineData(4.0f, 4f, 30f, 4f, 30f)]        // already under the roof
        [InlineData(1.61f, 4f, 30f, 4f, 0f)]        // no headroom: level out
        [InlineData(1.61f, 4f, -10f, 4f, -10f)]     // a level or downward boom is left alone
        public void CeilingFitShortensFirstThenLowersPitch(float maxY, float distance, float pitch, float wantDistance, float wantPitch)
        {
            CameraCeilingMath.Fit(1.6f, maxY, 1.5f, 0.5f, ref distance, ref pitch);
            Assert.Equal(wantDistance, distance, 3);
            Assert.Equal(wantPitch, pitch, 3);
        }

        [Theory]
        [InlineData(0.5f, 1f, 5f)]
        [InlineData(30f, 0.02f, 0f)]
        [InlineData(30f, 1f, 2f)]
        [InlineData(30f, 10f, 5f)]
        public void CeilingReachLimitsRisingRays(float pitch, float headroom, float want)
            => Assert.Equal(want, CameraFramingMath.CeilingReach(pitch, headroom, 5f), 4);

        [Theory]
        [InlineData(0f, 2f, 0.5f, 2.5f)]   // through the sphere
        [InlineData(0f, 0.1f, 0.5f, 0.6f)] // starting inside
        [InlineData(2f, 2f, 0.5f, 0f)]     // miss
        [InlineData(0f, -2f, 0.5f, 0f)]    // behind the origin
        [InlineData(0f, 2f, 0f, 0f)]       // no keep-out
        public void HeadExitAlongAForwardRay(float cx, float cz, float radius, float want)
            => Assert.Equal(want, CameraFramingMath.HeadExit(Vector3.zero, new Vector3(0, 0, 1), new Vector3(cx, 0, cz), radius), 4);

        // nearHide 0.3, comfort 1.5
        [Theory]
        [InlineData(0.8f, 1.0f, false, 0.1f, true)]   // threshold natural - 0.12 = 0.88
        [InlineData(0.9f, 1.0f, false, 0.1f, false)]
        [InlineData(0.9f, 1.0f, true, 0.1f, true)]    // hysteresis while hidden
        [InlineData(0.9f, 1.0f, true, -1f, false)]    // negative hysteresis ignored
        [InlineData(0.25f, 0.2f, false, 0f, true)]    // nearHide floor
        [InlineData(1.4f, 3.0f, false, 0f, true)]     // comfort cap
        public void HideHeadThresholdAndHysteresis(float headDistance, float natural, bool wasHidden, float hysteresis, bool hidden)
            => Assert.Equal(hidden, CameraFramingMath.HideHead(headDistance, natural, wasHidden, 0.3f, 1.5f, hysteresis));

        [Fact]
        public void ClearNaturalRayKeepsTheNaturalFraming()
        {
            var input = Input();
            var c = CameraFramingMath.Choose(new BoxWorld(), input);
            Assert.False(c.Obstructed);
            Assert.Equal(3f, c.CameraDistance, 4);
            var want = input.Pivot + CameraFramingMath.Back(10, 0) * 3;
            Assert.Equal(want.y, c.Camera.y, 4);
            Assert.Equal(want.z, c.Camera.z, 4);
            Assert.Equal(CameraFramingMath.NaturalHeadDistance(input), c.HeadDistance, 4);
        }

        [Fact]
        public void RoofLimitsOnlyLiftedOrShiftedFramings()
        {
            var input = Input();
            input.BasePitch = 30;
            input.MaxCameraY = 2.6f; // 1 m above the pivot
            var world = new BoxWorld();
            var cam = CameraFramingMath.Place(world, input, 0, 0, out float reach, out _, out _, out bool forced);
            Assert.Equal(3f, reach, 4);
            Assert.False(forced);
            Assert.Equal(2.6f, cam.y, 4); // clamped under the roof instead
            CameraFramingMath.Place(world, input, 10, 0, out reach, out float distance, out _, out forced);
            Assert.Equal(1f / Mathf.Sin(40 * Mathf.Deg2Rad), reach, 4);
            Assert.Equal(reach, distance, 4);
            Assert.True(forced);
            CameraFramingMath.Place(world, input, 0, 0.3f, out reach, out _, out _, out _);
            Assert.Equal(2f, reach, 4);
        }

        // A pillar right behind the pivot blocks the centred rail at every lift; both shoulder rails are clear.
        [Theory]
        [InlineData(0.5f, false, 0, 1)]   // right is tried first and wins the tie
        [InlineData(0.5f, false, -1, -1)] // last frame's choice keeps a small bonus
        [InlineData(0.5f, true, 0, -1)]   // wall 0.2 m to the right: less than half the offset free
        [InlineData(0.04f, false, 0, 0)]  // offset below 0.05: no side rails
        public void ChooseMovesToAShoulderRailWithRoom(float offset, bool rightWall, int prevShift, int wantShift)
        {
            var world = new BoxWorld();
            world.Boxes.Add((new Vector3(-0.3f, 0, -1.2f), new Vector3(0.3f, 10, -1f), false));
            if (rightWall) world.Boxes.Add((new Vector3(0.2f, 0, -5), new Vector3(0.3f, 10, 5), false));
            var input = Input();
            input.ShoulderOffset = offset;
            input.PrevLiftStep = 0;
            input.PrevShift = prevShift;
            var c = CameraFramingMath.Choose(world, input);
            Assert.True(c.Obstructed);
            Assert.Equal(wantShift, c.Shift);
            Assert.Equal(wantShift * (wantShift == 0 ? 0f : 0.5f), c.ShiftMeters, 3);
        }

        // A wall 2.05 m high 1 m behind: pitches of 30° and more clear it, lower ones do not.
        [Theory]
        [InlineData(60f, 2)]
        [InlineData(25f, 0)] // 30° is past the cap
        public void ChooseLiftsOverALowWallUpToPitchCap(float pitchCap, int wantStep)
        {
            var world = new BoxWorld();
            world.Boxes.Add((new Vector3(-5, 0, -1.2f), new Vector3(5, 2.05f, -1f), false));
            var input = Input();
            input.ShoulderOffset = 0;
            input.PitchCap = pitchCap;
            var c = CameraFramingMath.Choose(world, input);
            Assert.True(c.Obstructed);
            Assert.Equal(wantStep, c.LiftStep);
        }
    }
}
