// Stand-in for Unity's engine: Screen, the player window's size (1920×1080 unless the Player is told otherwise); the
// safe area is the whole screen.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);

        internal static void SetSize(int w, int h) { width = w; height = h; }
    }
}
