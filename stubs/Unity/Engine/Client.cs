// Stand-in for Unity's engine: value types, math and small statics the client (002) calls beyond the rest of
// stubs/Unity: Vector2Int, Plane, LayerMask, Matrix4x4 (projection only), GeometryUtility (frustum tests), Bounds
// queries, interpolation (Slerp, SmoothDamp, angles), Cursor, GUIUtility's clipboard, screen modes and resolutions,
// Application.OpenURL, Resources.UnloadAsset and the Animator members the client sets.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public bool Equals(Vector2Int o) => this == o;
        public override bool Equals(object o) => o is Vector2Int v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
    }

    public partial struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }

        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }

        /// <summary>Where the ray meets the plane; false (enter 0) when parallel, negative enter when behind the origin.</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, normal), ndot = -Vector3.Dot(ray.origin, normal) - distance;
            if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }

    /// <summary>Layer names: Unity's built-in ones and those the project uses (LocalFirstPerson at 8).</summary>
    public partial struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "LocalFirstPerson" };
        int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < names.Length; i++) if (names[i].Length > 0 && names[i] == layerName) return i;
            return -1;
        }
    }

    public partial struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        /// <summary>An off-centre perspective projection, as OpenGL's glFrustum.</summary>
        public static Matrix4x4 Frustum(float left, float right, float bottom, float top, float zNear, float zFar) => new Matrix4x4
        {
            m00 = 2f * zNear / (right - left), m02 = (right + left) / (right - left),
            m11 = 2f * zNear / (top - bottom), m12 = (top + bottom) / (top - bottom),
            m22 = -(zFar + zNear) / (zFar - zNear), m23 = -2f * zFar * zNear / (zFar - zNear), m32 = -1f,
        };
    }

    public static partial class GeometryUtility
    {
        /// <summary>The six planes (left, right, bottom, top, near, far) of the camera's view, normals inward.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform;
            Vector3 p = t.position, f = t.forward, u = t.up, r = Vector3.Cross(u, f);
            // The planes are built from fieldOfView, aspect and the clip distances, so a
            // projectionMatrix set on the camera has no effect on them here, unlike Unity, which
            // derives the planes from the camera's projection and world-to-camera matrices.
            float tanV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), tanH = tanV * camera.aspect;
            // Each side plane holds the camera's position, an edge of the view and the axis across it; its normal is
            // turned to face forward (into the view).
            Plane Side(Vector3 axis, Vector3 edge) { var n = Vector3.Cross(axis, edge).normalized; return new Plane(Vector3.Dot(n, f) < 0f ? -n : n, p); }
            // The array is filled in place and its length is only checked by these six writes,
            // unlike Unity, which throws when the array does not hold exactly six planes.
            planes[0] = Side(u, f - r * tanH);
            planes[1] = Side(u, f + r * tanH);
            planes[2] = Side(r, f - u * tanV);
            planes[3] = Side(r, f + u * tanV);
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }

        /// <summary>True unless the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var pl in planes)
            {
                var n = pl.normal;
                var far = bounds.center + new Vector3(n.x >= 0 ? bounds.extents.x : -bounds.extents.x, n.y >= 0 ? bounds.extents.y : -bounds.extents.y, n.z >= 0 ? bounds.extents.z : -bounds.extents.z);
                if (Vector3.Dot(pl.normal, far) + pl.distance < 0f) return false;
            }
            return true;
        }
    }

    public partial struct Bounds
    {
        public void Encapsulate(Bounds b)
        {
            Vector3 min = Vector3.Min(this.min, b.min), max = Vector3.Max(this.max, b.max);
            center = (min + max) * 0.5f; size = max - min;
        }

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));
        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

        /// <summary>Slab test; distance is where the ray enters (0 when it starts inside).</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tmin = 0f, tmax = float.MaxValue;
            Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) { distance = 0f; return false; } continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Mathf.Max(tmin, t1); tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) { distance = 0f; return false; }
            }
            distance = tmin;
            return true;
        }
    }

    public partial struct Vector2
    {
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public partial struct Vector3
    {
        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException("Invalid Vector3 index!");
            set { if (index == 0) x = value; else if (index == 1) y = value; else if (index == 2) z = value; else throw new IndexOutOfRangeException("Invalid Vector3 index!"); }
        }

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static float Angle(Vector3 from, Vector3 to)
        {
            float denom = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return denom < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denom, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>Turns a toward b (directions) and blends their lengths.</summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-6f || lb < 1e-6f) return Lerp(a, b, t);
            Vector3 na = a / la, nb = b / lb;
            float dot = Mathf.Clamp(Dot(na, nb), -1f, 1f), theta = (float)Math.Acos(dot) * t;
            Vector3 rel = nb - na * dot;
            if (rel.sqrMagnitude < 1e-12f) rel = Math.Abs(na.x) < 0.9f ? Cross(na, right) : Cross(na, up);
            return (na * (float)Math.Cos(theta) + rel.normalized * (float)Math.Sin(theta)) * Mathf.Lerp(la, lb, t);
        }

        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime) =>
            SmoothDamp(current, target, ref currentVelocity, smoothTime, Mathf.Infinity, Time.deltaTime);

        /// <summary>A critically damped spring toward target (Game Programming Gems 4), per axis.</summary>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            // With a finite maxSpeed each axis is clamped on its own, so a diagonal move can go
            // faster than maxSpeed, unlike Unity, which clamps the length of the whole change
            // vector.
            var v = currentVelocity;
            var r = new Vector3(
                Mathf.SmoothDamp(current.x, target.x, ref v.x, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.y, target.y, ref v.y, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.z, target.z, ref v.z, smoothTime, maxSpeed, deltaTime));
            currentVelocity = v;
            return r;
        }
    }

    public partial struct Quaternion
    {
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            if (Dot(a, b) < 0f) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            float dot = Math.Min(Dot(a, b), 1f), half = (float)Math.Acos(dot), s = (float)Math.Sin(half);
            float wa = s < 1e-6f ? 1f - t : (float)Math.Sin((1f - t) * half) / s, wb = s < 1e-6f ? t : (float)Math.Sin(t * half) / s;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).Normalized();
        }
    }

    public partial struct Color
    {
        public Color linear => new Color(Mathf.GammaToLinearSpace(r), Mathf.GammaToLinearSpace(g), Mathf.GammaToLinearSpace(b), a);
    }

    public static partial class Mathf
    {
        public const float Infinity = float.PositiveInfinity;

        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); return d > 180f ? d - 360f : d; }
        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);

        public static float GammaToLinearSpace(float value) =>
            value <= 0.04045f ? value / 12.92f : (float)Math.Pow((value + 0.055f) / 1.055f, 2.4f);
        public static float LinearToGammaSpace(float value) =>
            value <= 0.0031308f ? value * 12.92f : 1.055f * (float)Math.Pow(value, 1f / 2.4f) - 0.055f;

        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime, exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target, original = target, maxChange = maxSpeed * smoothTime;
            change = Clamp(change, -maxChange, maxChange);
            target = current - change;
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (original - current > 0f == output > original) { output = original; currentVelocity = deltaTime > 0f ? (output - original) / deltaTime : 0f; }
            return output;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static partial class Cursor
    {
        /// <summary>
        /// Setting these only stores the value here; no system pointer is locked, confined or
        /// hidden, unlike Unity, which applies them to the real cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public partial class GUIUtility
    {
        /// <summary>The system clipboard is not reached: the text is kept here.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static partial class Screen
    {
        static Resolution? desktop;
        static readonly bool screenHooked = HookScreen();

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// <summary>The display's own size: the screen the Player was given, whatever the window is set to later.</summary>
        public static Resolution currentResolution => desktop ??= new Resolution { width = width, height = height };

        /// <summary>The display's modes: the common 16:9 and 16:10 sizes up to the display's own.</summary>
        public static Resolution[] resolutions
        {
            get
            {
                var list = new List<Resolution>();
                var d = currentResolution;
                foreach (var (w, h) in new[] { (1280, 720), (1280, 800), (1366, 768), (1600, 900), (1680, 1050), (1920, 1080), (1920, 1200), (2560, 1440), (3840, 2160) })
                    if (w <= d.width && h <= d.height) list.Add(new Resolution { width = w, height = h });
                if (!list.Exists(r => r.width == d.width && r.height == d.height)) list.Add(d);
                return list.ToArray();
            }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            _ = currentResolution;
            SetSize(width, height);
            fullScreenMode = fullscreenMode;
        }

        static bool HookScreen() { StandIn.Engine.Resetting += () => { desktop = null; fullScreenMode = FullScreenMode.FullScreenWindow; }; return true; }
    }

    public static partial class Application
    {
        /// <summary>No browser or file viewer is opened here: the URL is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);
    }

    public static partial class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        /// <summary>
        /// The body is empty, so nothing is released, unlike Unity, which unloads the asset from
        /// memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        /// <summary>The engine's built-in assets: a font by its file name (one object per name); other kinds are none here.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (!builtin.TryGetValue(path, out var o) || !o) builtin[path] = o = new Font(System.IO.Path.GetFileNameWithoutExtension(path));
            return (T)o;
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, Fixed = 1, UnscaledTime = 2 }

    public partial struct AnimatorStateInfo
    {
        /// <summary>The stand-in's states have no layer paths: the full path hash is the state's own name hash.</summary>
        public int fullPathHash => shortNameHash;
        /// <summary>
        /// Both are fixed at 1 here, whatever the state or the Animator's settings, unlike Unity,
        /// which reports the state's speed and its multiplier.
        /// </summary>
        public float speed => 1f;
        public float speedMultiplier => 1f;
    }

    public partial class Animator
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) =>
            CrossFadeInFixedTime(stateHashName, fixedTransitionDuration, layer, 0f);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) =>
            CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
    }

    public partial class Transform
    {
        public Vector3 right => rotation * Vector3.right;
    }

    public partial class Camera
    {
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool usePhysicalProperties { get; set; }
        /// <summary>Kept as set; the projection math (WorldToScreenPoint, …) uses fieldOfView, not this matrix.</summary>
        public Matrix4x4 projectionMatrix { get; set; }
        /// <summary>
        /// Both bodies are empty here; in Unity these drop a custom world-to-camera or culling
        /// matrix so the camera goes back to computing it itself.
        /// </summary>
        public void ResetWorldToCameraMatrix() { }
        public void ResetCullingMatrix() { }
    }
}

namespace Unity.Collections
{
    public partial struct FixedString32Bytes
    {
        /// <summary>The length in UTF-8 bytes.</summary>
        public int Length => System.Text.Encoding.UTF8.GetByteCount(ToString());
    }
}
