// Stand-in for Unity's engine: Time, advanced once a frame by UnityEngine.StandIn.Engine. deltaTime is capped at
// maximumDeltaTime (0.1 s) and scaled by timeScale; the unscaled values follow the clock the frame was stepped with.
namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.1f;
        public static int frameCount => StandIn.Engine.Frame;
        public static float realtimeSinceStartup => StandIn.Engine.RealtimeSinceStartup;
        public static double realtimeSinceStartupAsDouble => StandIn.Engine.RealtimeSinceStartup;

        internal static void ResetClock() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; timeScale = 1f; maximumDeltaTime = 0.1f; }

        internal static void Advance(float unscaled)
        {
            if (unscaled < 0) unscaled = 0;
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            deltaTime = Mathf.Min(unscaled, maximumDeltaTime) * timeScale;
            time += deltaTime;
        }
    }
}
