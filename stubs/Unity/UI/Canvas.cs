// Stand-in for Unity's engine: Canvas and CanvasScaler. A root canvas lays its RectTransform over the screen: in
// overlay mode the world space is screen pixels (scaled by the scaler's factor), in camera mode it stands on the
// camera's plane at planeDistance. Layout is computed when read, so ForceUpdateCanvases has nothing left to do.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var up = t.GetComponent<Canvas>(); if (up != null) c = up; } return c; } }

        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<CanvasScaler>();
                return scaler != null ? scaler.ComputeScale(Screen.width, Screen.height) : 1f;
            }
        }

        public static void ForceUpdateCanvases() { }

        internal void DriveRoot(RectTransform rt, ref Vector2 anchorMin, ref Vector2 anchorMax, ref Vector2 pivot, ref Vector2 anchoredPosition, ref Vector2 sizeDelta)
        {
            if (renderMode == RenderMode.WorldSpace) return;
            float s = scaleFactor, w = Screen.width, h = Screen.height;
            anchorMin = anchorMax = Vector2.zero;
            pivot = new Vector2(.5f, .5f);
            sizeDelta = new Vector2(w / s, h / s);
            if (renderMode == RenderMode.ScreenSpaceCamera && worldCamera != null)
            {
                // On the camera's plane: one canvas unit covers as much as one screen pixel does at that depth.
                var cam = worldCamera.transform;
                float pixel = 2f * planeDistance * (float)System.Math.Tan(worldCamera.fieldOfView * Mathf.Deg2Rad / 2f) / h;
                var centre = cam.position + cam.forward * planeDistance;
                anchoredPosition = new Vector2(centre.x, centre.y);
                rt.lp.z = centre.z;
                rt.lr = cam.rotation;
                rt.ls = Vector3.one * (pixel * s);
                return;
            }
            anchoredPosition = new Vector2(w / 2, h / 2);
            rt.lp.z = 0;
            rt.lr = Quaternion.identity;
            rt.ls = new Vector3(s, s, s);
        }
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }

        // Scale with screen size: the logarithmic blend of width and height ratios, as Unity's "Match" mode does.
        internal float ComputeScale(float width, float height)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            double logW = System.Math.Log(width / referenceResolution.x, 2), logH = System.Math.Log(height / referenceResolution.y, 2);
            return (float)System.Math.Pow(2, logW + (logH - logW) * matchWidthOrHeight);
        }
    }
}
