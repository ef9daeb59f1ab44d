// Stand-in for Unity's engine: Camera does the projection math (perspective, looking along its transform's forward)
// and draws nothing; Ray is the line it hands out.
using System;

namespace UnityEngine
{
    public partial struct Ray
    {
        Vector3 dir;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => dir; set => dir = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + dir * distance;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Read-only here and recomputed from the pixel size on each read; in Unity aspect can also
        /// be set, and stays at that value until ResetAspect.
        /// </summary>
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        /// <summary>x, y in 0..1 across the view; z the distance along the camera's forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // Perspective only, whatever the camera's settings; Unity uses an orthographic
            // projection for these conversions on an orthographic camera.
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = TanHalf, z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3(0.5f + local.x / (z * t * aspect) / 2f, 0.5f + local.y / (z * t) / 2f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float t = TanHalf;
            var local = new Vector3((position.x - 0.5f) * 2f * t * aspect * position.z, (position.y - 0.5f) * 2f * t * position.z, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

        public Ray ViewportPointToRay(Vector3 position)
        {
            var near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>Rendering is not rebuilt: the target keeps its pixels.</summary>
        public void Render() { }
    }
}
