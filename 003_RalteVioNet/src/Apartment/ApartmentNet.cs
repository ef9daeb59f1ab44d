/*
 * Keeps every peer on the same apartment layout by syncing only a template id, and keeps a static
 * record of the built apartment's parts. On spawn, ApartmentNet has the server publish the id its
 * local ApartmentBuilder already built. Clients then hand that id, and every later change, to
 * their own builder. ApartmentRuntime holds the current build. BeginBuild resets it and stores the
 * template and floor, the Add calls register ceilings, walls and openings, and EndBuild bumps
 * Revision and raises Changed. CeilingHeightAt resolves a ceiling height from the floor polygons,
 * or else from a named legacy scene object.
 */
using System.Collections.Generic;
using RalteVio.Shared.Apartment;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Net.Apartment
{
    /// <summary>
    /// Server-authoritative current apartment layout. The server publishes only a template
    /// identifier, not geometry: every build runs the same local builder and deterministic
    /// template generation that operates on the connected client.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ApartmentNet : NetworkBehaviour
    {
        /// <summary>
        /// Awake sets this only if it is empty, OnNetworkSpawn always overwrites it, and OnDestroy
        /// clears it only while it still points to this component.
        /// </summary>
        public static ApartmentNet Instance { get; private set; }

        public NetworkVariable<FixedString64Bytes> TemplateId = new NetworkVariable<FixedString64Bytes>();

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;
            if (IsServer)
            {
                var builder = ApartmentBuilder.Instance;
                // The server publishes only after its builder has produced a non-empty id;
                // otherwise TemplateId keeps its default value.
                if (builder != null && !string.IsNullOrEmpty(builder.BuiltTemplateId))
                    ServerSetTemplate(builder.BuiltTemplateId);
            }
            else
            {
                // Clients also apply the value already present at spawn, since the change callback
                // only reports later changes.
                TemplateId.OnValueChanged += OnTemplateChanged;
                Apply(TemplateId.Value.ToString());
            }
        }

        public override void OnNetworkDespawn()
        {
            // On the server this removes a handler that was never added, which has no effect.
            TemplateId.OnValueChanged -= OnTemplateChanged;
        }

        public void ServerSetTemplate(string templateId)
        {
            if (!IsServer || !IsSpawned || string.IsNullOrEmpty(templateId)) return;
            var next = FixedStrings.To64(templateId);
            // Equal values are not reassigned, so rebuilding the same template does not trigger
            // another write.
            if (!TemplateId.Value.Equals(next)) TemplateId.Value = next;
        }

        private void OnTemplateChanged(FixedString64Bytes previous, FixedString64Bytes current)
        {
            Apply(current.ToString());
        }

        /// <summary>
        /// This is static and depends only on the scene's ApartmentBuilder. An empty id, such as
        /// the default FixedString before the server sets it, is ignored.
        /// </summary>
        private static void Apply(string templateId)
        {
            if (string.IsNullOrEmpty(templateId)) return;
            var builder = ApartmentBuilder.Instance;
            if (builder == null)
            {
                Debug.LogWarning("[RalteVio] apartment: нет ApartmentBuilder в сцене, шаблон " + templateId + " не применён");
                return;
            }
            builder.ClientUseTemplate(templateId);
        }
    }

    /// <summary>
    /// Renderers starts as an empty array, so readers can iterate it without a null check unless
    /// someone reassigns it.
    /// </summary>
    public sealed class ApartmentWallInfo
    {
        public Vector3 Center;
        public Vector3 Normal;
        public float Length;
        public Renderer[] Renderers = new Renderer[0];
    }

    public sealed class ApartmentOpeningRenderer
    {
        public Renderer Renderer;
        public Transform Transform;
        /// <summary>
        /// These are mesh-space bounds, taken from SkinnedMeshRenderer.localBounds or the
        /// MeshFilter's shared mesh, not world bounds.
        /// </summary>
        public Bounds LocalBounds;
        public bool Leaf;
    }

    public static class ApartmentRuntime
    {
        public const float DefaultCeilingHeight = 2.7f;
        public const string LegacyCeilingName = "CP_Room_Ceiling";

        /// <summary>
        /// Every EndBuild increments this, including the one run by Clear, so a consumer can cache
        /// it and compare to detect any rebuild.
        /// </summary>
        public static int Revision { get; private set; }
        public static bool HasTemplate { get; private set; }
        public static string TemplateId { get; private set; }
        public static event System.Action Changed;
        public static ApartmentTemplate Template { get; private set; }
        public static ApartmentFloor Floor { get; private set; }
        public static IReadOnlyList<Renderer> CeilingRenderers { get { return ceilings; } }
        public static IReadOnlyList<ApartmentWallInfo> Walls { get { return walls; } }
        public static IReadOnlyList<ApartmentOpeningRenderer> OpeningRenderers { get { return openings; } }
        /// <summary>
        /// BeginBuild resets this to 0; otherwise it is only written from outside.
        /// </summary>
        public static int OpenedDoorLeaves { get; set; }

        /// <summary>
        /// Call this first, then the Add methods, then EndBuild. A null template empties every list
        /// and leaves HasTemplate false. BuildFloor runs once per build here, not per query.
        /// </summary>
        public static void BeginBuild(ApartmentTemplate template)
        {
            ceilings.Clear();
            walls.Clear();
            wallByCollider.Clear();
            openings.Clear();
            OpenedDoorLeaves = 0;
            Template = template;
            Floor = template != null ? template.BuildFloor() : null;
            TemplateId = template != null ? template.Id : null;
            HasTemplate = template != null;
        }

        public static void AddCeilingRenderer(Renderer r)
        {
            if (r != null) ceilings.Add(r);
        }
        public static void AddWall(ApartmentWallInfo wall, IEnumerable<Collider> colliders)
        {
            if (wall == null) return;
            walls.Add(wall);
            if (colliders == null) return;
            // Null colliders are skipped, and a collider registered twice maps to the last wall
            // added.
            foreach (var c in colliders)
                if (c != null) wallByCollider[c] = wall;
        }

        public static void AddOpeningRenderer(Renderer r, bool leaf)
        {
            if (r == null) return;
            Bounds bounds;
            var skinned = r as SkinnedMeshRenderer;
            // Skinned renderers use their own local bounds. Others need a MeshFilter with a shared
            // mesh, or they are dropped without being registered.
            if (skinned != null) bounds = skinned.localBounds;
            else
            {
                var filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return;
                bounds = filter.sharedMesh.bounds;
            }
            openings.Add(new ApartmentOpeningRenderer
            {
                Renderer = r, Transform = r.transform, LocalBounds = bounds, Leaf = leaf
            });
        }

        public static void EndBuild()
        {
            Revision++;
            // Revision is bumped before Changed fires, so handlers already see the new value.
            if (Changed != null) Changed();
        }

        public static void Clear()
        {
            BeginBuild(null);
            // This stamp makes the frame gap exceed 120, forcing the next legacy lookup in
            // CeilingHeightAt to rescan the scene instead of reusing a cached height.
            legacyCheckedFrame = -1000;
            EndBuild();
        }

        /// <summary>
        /// The return value says whether the legacy ceiling object exists. A BoxCollider is added
        /// only when it has no collider yet.
        /// </summary>
        public static bool EnsureLegacyCeilingCollider()
        {
            var old = GameObject.Find(LegacyCeilingName);
            if (old == null) return false;
            if (old.GetComponent<Collider>() != null) return true;
            var filter = old.GetComponent<MeshFilter>();
            var box = old.AddComponent<BoxCollider>();
            if (filter != null && filter.sharedMesh != null)
            {
                var b = filter.sharedMesh.bounds;
                var size = b.size;
                // A flat mesh gets at least 0.1 thickness, grown upward so the bottom face stays
                // put. For example, size.y 0 at center y 2.7 becomes size 0.1 at center 2.75, with
                // the bottom still at 2.7.
                size.y = Mathf.Max(size.y, 0.1f);
                box.center = b.center + Vector3.up * ((size.y - b.size.y) * 0.5f);
                box.size = size;
            }
            return true;
        }

        public static bool TryGetWall(Collider c, out ApartmentWallInfo wall)
        {
            wall = null;
            return c != null && wallByCollider.TryGetValue(c, out wall);
        }

        /// <summary>
        /// The first polygon containing the point (tolerance 0.001) wins. Otherwise the polygon
        /// with the nearest edge wins. For example, a point 0.3 from a 2.5 room and 1.2 from a 3.0
        /// room gets 2.5.
        /// </summary>
        public static float CeilingHeightAt(Vector3 worldPoint)
        {
            var floor = Floor;
            if (floor != null && floor.Count > 0)
            {
                var p = new Vector2(worldPoint.x, worldPoint.z);
                float best = float.MaxValue, height = DefaultCeilingHeight;
                for (int i = 0; i < floor.Count; i++)
                {
                    var poly = floor.Polygons[i];
                    if (Polygon2D.Contains(poly, p, 0.001f)) return floor.CeilingHeights[i];
                    float d = Polygon2D.DistanceToEdges(poly, p);
                    if (d < best) { best = d; height = floor.CeilingHeights[i]; }
                }
                return height;
            }

            // Legacy fixed rooms have no geometry model; keep their one old ceiling behavior.
            if (Time.frameCount - legacyCheckedFrame > 120)
            {
                // The name lookup runs at most once per 121 frames, and the result is cached in
                // legacyCeiling. The -1 reset covers the object going missing.
                legacyCheckedFrame = Time.frameCount;
                legacyCeiling = -1f;
                var o = GameObject.Find(LegacyCeilingName);
                if (o != null)
                {
                    var r = o.GetComponent<Renderer>();
                    var c = o.GetComponent<Collider>();
                    // Renderer bounds take precedence over collider bounds, and the bottom of the
                    // bounds is used as the ceiling height.
                    if (r != null) legacyCeiling = r.bounds.min.y;
                    else if (c != null) legacyCeiling = c.bounds.min.y;
                }
            }
            // Heights of 0.5 or less, including -1 for "not found", fall back to the default 2.7.
            return legacyCeiling > 0.5f ? legacyCeiling : DefaultCeilingHeight;
        }

        private static readonly List<Renderer> ceilings = new List<Renderer>();
        private static readonly List<ApartmentWallInfo> walls = new List<ApartmentWallInfo>();
        private static readonly Dictionary<Collider, ApartmentWallInfo> wallByCollider = new Dictionary<Collider, ApartmentWallInfo>();
        private static readonly List<ApartmentOpeningRenderer> openings = new List<ApartmentOpeningRenderer>();
        private static float legacyCeiling = -1f;
        private static int legacyCheckedFrame = -1000;
    }
}
