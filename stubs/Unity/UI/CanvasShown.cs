// Stand-in for Unity's engine: a disabled Canvas draws nothing under it, so its graphics are neither shown nor hit by
// raycasts (the Player's typed input reads the same rule).
namespace UnityEngine
{
    public sealed partial class Canvas
    {
        /// <summary>Whether every canvas above this component is enabled.</summary>
        public static bool Shows(Component c)
        {
            foreach (var canvas in c.GetComponentsInParent<Canvas>()) if (!canvas.enabled) return false;
            return true;
        }
    }
}
