using System;
using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Зеркальная поверхность мебели: плоский рендерер, на который MirrorRenderSystem кладёт отражение. Даёт
    /// рамку плоскости (центр, нормаль к смотрящему, оси и края) и держит свою текстуру отражения.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MirrorSurface : MonoBehaviour
    {
        /// <summary>The mirror plane in world space; the extents are measured from center along right and up.</summary>
        public struct Frame
        {
            public Vector3 center;
            /// <summary>Out of the glass, toward whoever looks into it.</summary>
            public Vector3 normal;
            public Vector3 up;
            public Vector3 right;
            public float uMin, uMax, vMin, vMax;
            public float Width => uMax - uMin;
            public float Height => vMax - vMin;
        }

        static readonly List<MirrorSurface> all = new List<MirrorSurface>();
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
        static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");
        /// <summary>The reflection camera looks out from behind the glass, so its picture is turned left for right.</summary>
        static readonly Vector4 FlipX = new Vector4(-1f, 1f, 1f, 0f);

        public static IReadOnlyList<MirrorSurface> All => all;

        /// <summary>Real time the reflection was last drawn or kept on screen.</summary>
        public float lastUsedTime;

        Renderer surface;
        MaterialPropertyBlock block;

        public Renderer SurfaceRenderer => surface != null ? surface : surface = GetComponent<Renderer>();
        public RenderTexture ReflectionTexture { get; private set; }
        public bool ShowsReflection { get; private set; }
        /// <summary>Why the system did not draw this mirror last time (diagnostics).</summary>
        public string LastSkipReason { get; set; }

        /// <summary>A copy outside a placed piece of furniture (a ghost being moved, a showcase) never reflects.</summary>
        public bool IsPreviewCopy => GetComponentInParent<PlacedFurniture>(true) == null;

        void OnEnable() { if (!all.Contains(this)) all.Add(this); }
        void OnDisable() { all.Remove(this); }
        void OnDestroy() { all.Remove(this); ReleaseTexture(); }

        /// <summary>Adds a MirrorSurface to each mirror renderer under the root that has none; returns how many.</summary>
        public static int EnsureUnder(GameObject root)
        {
            if (root == null) return 0;
            int added = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!IsMirror(r) || r.GetComponent<MirrorSurface>() != null) continue;
                r.gameObject.AddComponent<MirrorSurface>();
                added++;
            }
            return added;
        }

        /// <summary>The glass is named for it (object or material "mirror"); the frame around it is not.</summary>
        static bool IsMirror(Renderer r)
        {
            string name = r.gameObject.name + " " + (r.sharedMaterial != null ? r.sharedMaterial.name : string.Empty);
            return name.IndexOf("mirror", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("frame", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// The plane of the glass from its mesh bounds: the thinnest axis is the normal, turned to the furniture's
        /// front (its forward); up is the other axis nearer world up. False for a mesh without two real sides.
        /// </summary>
        public bool TryGetFrame(out Frame frame)
        {
            frame = default;
            var filter = GetComponent<MeshFilter>();
            if (SurfaceRenderer == null || filter == null || filter.sharedMesh == null) return false;
            Bounds local = filter.sharedMesh.bounds;
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3[] axes = { t.right, t.up, t.forward };
            float[] half = { Mathf.Abs(local.extents.x * scale.x), Mathf.Abs(local.extents.y * scale.y), Mathf.Abs(local.extents.z * scale.z) };
            int n = 0;
            for (int i = 1; i < 3; i++) if (half[i] < half[n]) n = i;
            int a = (n + 1) % 3, b = (n + 2) % 3;
            if (half[a] < 0.01f || half[b] < 0.01f) return false;
            int u = Mathf.Abs(Vector3.Dot(axes[a], Vector3.up)) >= Mathf.Abs(Vector3.Dot(axes[b], Vector3.up)) ? a : b;
            int r = u == a ? b : a;
            PlacedFurniture furniture = GetComponentInParent<PlacedFurniture>(true);
            Transform front = furniture != null ? furniture.transform : t;
            Vector3 normal = axes[n];
            if (Vector3.Dot(normal, front.forward) < 0f) normal = -normal;
            Vector3 up = Vector3.Dot(axes[u], Vector3.up) < 0f ? -axes[u] : axes[u];
            frame.center = t.TransformPoint(local.center);
            frame.normal = normal;
            frame.up = up;
            frame.right = Vector3.Cross(up, normal);
            frame.uMin = -half[r]; frame.uMax = half[r];
            frame.vMin = -half[u]; frame.vMax = half[u];
            return true;
        }

        /// <summary>The texture the reflection is drawn into, made anew when the wanted size changes.</summary>
        public RenderTexture EnsureTexture(int w, int h)
        {
            if (ReflectionTexture != null && ReflectionTexture.width == w && ReflectionTexture.height == h) return ReflectionTexture;
            ReleaseTexture();
            ReflectionTexture = new RenderTexture(w, h, 24) { name = "MirrorReflection_" + name };
            ReflectionTexture.Create();
            return ReflectionTexture;
        }

        public void ReleaseTexture()
        {
            if (ShowsReflection) SetReflection(null);
            if (ReflectionTexture == null) return;
            ReflectionTexture.Release();
            Destroy(ReflectionTexture);
            ReflectionTexture = null;
        }

        /// <summary>Puts the reflection on the glass, turned left for right; null shows the plain material again.</summary>
        public void SetReflection(Texture texture)
        {
            Renderer r = SurfaceRenderer;
            ShowsReflection = texture != null && r != null;
            if (r == null) return;
            if (texture == null) { r.SetPropertyBlock(null); return; }
            if (block == null) block = new MaterialPropertyBlock();
            block.Clear();
            block.SetTexture(BaseMapId, texture);
            block.SetTexture(MainTexId, texture);
            block.SetVector(BaseMapStId, FlipX);
            block.SetVector(MainTexStId, FlipX);
            r.SetPropertyBlock(block);
        }

        /// <summary>A reflection was just drawn into the texture: it is in use and on the glass.</summary>
        public void MarkRendered()
        {
            lastUsedTime = Time.unscaledTime;
            if (!ShowsReflection && ReflectionTexture != null) SetReflection(ReflectionTexture);
        }
    }
}
