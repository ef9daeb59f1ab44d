/*
 * Builds flat quads outside the apartment's exterior windows that show a day or night view, and
 * drives the day–night change from a phase value. Rebuild clears earlier results and makes sure a
 * material exists. It then places one quad outside each non-door opening that has a room on
 * exactly one side. When apartment data is missing, Rebuild instead puts the view material on a
 * legacy backdrop object found by name. SetPhase either feeds crossfade parameters to the shader
 * or swaps between two fallback materials. Clear undoes every change made to the legacy backdrop.
 * The component owns the meshes and materials it creates and destroys them itself.
 */
using System.Collections.Generic;
using RalteVio.Client;
using RalteVio.Net.Apartment;
using RalteVio.Shared.Apartment;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>
    /// Виды за окнами квартиры.
    /// </summary>
    public sealed class WindowViews : MonoBehaviour
    {
        public const string ShaderResource = "RalteVio/Lighting/CozyWindowView";
        public const string DayTextureResource = "RalteVio/Lighting/T_WindowView_Day";
        public const string NightTextureResource = "RalteVio/Lighting/T_WindowView_Night";

        /// <summary>
        /// Distance from the wall's outer face to the first quad. Each further window on the same
        /// wall line is pushed out by depthStep more, so the quads sit at different depths.
        /// </summary>
        public float distance = 2.2f;
        public float depthStep = 0.35f;
        /// <summary>
        /// Added on each side of the opening's width.
        /// </summary>
        public float sideMargin = 4f;
        public float centerHeight = 1.9f;
        /// <summary>
        /// Extra height above and below the textured core. It repeats the texture's top and bottom
        /// rows.
        /// </summary>
        public float extendUp = 8f;
        public float extendDown = 3f;

        public const string LegacyBackdropName = "CP_CityBackdrop";

        /// <summary>
        /// Quads and meshes created by Rebuild. Clear destroys them.
        /// </summary>
        readonly List<GameObject> views = new List<GameObject>();
        readonly List<Mesh> meshes = new List<Mesh>();
        Material material;
        Material fallbackNight;
        Texture2D dayTex;
        Texture2D nightTex;
        /// <summary>
        /// These record changes made to the legacy backdrop (hidden, or its materials replaced) so
        /// that Clear can restore it.
        /// </summary>
        GameObject hiddenLegacy;
        Renderer legacyRenderer;
        Material[] legacyMaterials;
        /// <summary>
        /// Says which fallback material is in use. It matters only when the crossfade shader is
        /// unavailable.
        /// </summary>
        bool fallbackIsNight;

        public int ViewCount { get { return views.Count; } }
        /// <summary>
        /// World direction of the facade with the largest total window width. It is zero when no
        /// window quad was built.
        /// </summary>
        public Vector3 MainFacadeOutward { get; private set; }
        public Material Material { get { return material; } }
        public bool UsesCrossfadeShader { get; private set; }
        public float CurrentNightBlend { get; private set; }

        void OnDestroy()
        {
            Clear();
            if (material != null) Destroy(material);
            if (fallbackNight != null) Destroy(fallbackNight);
        }

        /// <summary>
        /// Creates the material once. It tries the resource shader first, then Shader.Find, and
        /// falls back to two URP Unlit materials (day and night). It returns false only when no
        /// shader is found at all.
        /// </summary>
        bool EnsureMaterial()
        {
            if (material != null) return true;
            dayTex = Resources.Load<Texture2D>(DayTextureResource);
            nightTex = Resources.Load<Texture2D>(NightTextureResource);
            Shader shader = Resources.Load<Shader>(ShaderResource);
            if (shader == null) shader = Shader.Find("RalteVio/WindowView");
            if (shader != null && shader.isSupported)
            {
                material = new Material(shader) { name = "WindowView (runtime)" };
                material.SetTexture("_DayTex", dayTex);
                material.SetTexture("_NightTex", nightTex);
                UsesCrossfadeShader = true;
            }
            else
            {
                Shader fb = Shader.Find("Universal Render Pipeline/Unlit");
                if (fb == null)
                {
                    Debug.LogWarning("[RalteVio] daynight: нет шейдера вида за окном — виды не строятся");
                    return false;
                }
                material = new Material(fb) { name = "WindowView day (fallback)" };
                material.SetTexture("_BaseMap", dayTex);
                fallbackNight = new Material(fb) { name = "WindowView night (fallback)" };
                fallbackNight.SetTexture("_BaseMap", nightTex);
                UsesCrossfadeShader = false;
                Debug.LogWarning("[RalteVio] daynight: шейдер RalteVio/WindowView не найден — вид за окном без плавного перехода");
            }
            // Missing textures only produce a warning; the material is still used.
            if (dayTex == null || nightTex == null)
                Debug.LogWarning("[RalteVio] daynight: нет текстур вида за окном (Resources/" + DayTextureResource + ")");
            return true;
        }

        /// <summary>
        /// Keeps the materials and reactivates the legacy object only if this component hid it. It
        /// also puts back the legacy renderer's original materials.
        /// </summary>
        public void Clear()
        {
            foreach (GameObject go in views)
            {
                if (go != null) Destroy(go);
            }
            views.Clear();
            foreach (Mesh m in meshes)
            {
                if (m != null) Destroy(m);
            }
            meshes.Clear();
            if (hiddenLegacy != null) hiddenLegacy.SetActive(true);
            hiddenLegacy = null;
            if (legacyRenderer != null && legacyMaterials != null) legacyRenderer.sharedMaterials = legacyMaterials;
            legacyRenderer = null;
            legacyMaterials = null;
        }

        public void Rebuild(Transform parent)
        {
            // Clearing first stops repeated calls from stacking quads, and restores the legacy
            // backdrop before it is checked again.
            Clear();
            MainFacadeOutward = Vector3.zero;
            if (!EnsureMaterial()) return;
            ApartmentTemplate template = ApartmentRuntime.Template;
            ApartmentFloor floor = ApartmentRuntime.Floor;
            ApartmentBuilder builder = ApartmentBuilder.Instance;
            GameObject legacy = GameObject.Find(LegacyBackdropName);
            // Without template, floor or builder there is nothing to place, so the current view
            // material goes onto the legacy backdrop instead. Its original materials are saved
            // first.
            if (template == null || floor == null || builder == null)
            {
                if (legacy != null)
                {
                    legacyRenderer = legacy.GetComponent<Renderer>();
                    if (legacyRenderer != null)
                    {
                        legacyMaterials = legacyRenderer.sharedMaterials;
                        legacyRenderer.sharedMaterial = CurrentMaterial();
                    }
                }
                Debug.Log("[RalteVio] daynight: window views legacy backdrop=" + (legacyRenderer != null));
                return;
            }
            Transform space = RoomLightLayers.ApartmentRoot(builder);
            Transform wrapper = space != null ? space : builder.transform;
            Dictionary<string, int> openings = new Dictionary<string, int>();
            Dictionary<string, float> facades = new Dictionary<string, float>();
            Dictionary<string, Vector3> outwards = new Dictionary<string, Vector3>();
            MainFacadeOutward = Vector3.zero;
            for (int w = 0; w < template.Walls.Count; w++)
            {
                ApartmentWall wall = template.Walls[w];
                if (wall == null || wall.Openings == null) continue;
                ApartmentWallFaces.WallShape shape = null;
                foreach (ApartmentOpening op in wall.Openings)
                {
                    // Doors are skipped. The wall shape is computed only when the wall's first
                    // window is met; if it is null, the rest of that wall is skipped.
                    if (op == null || op.IsDoor) continue;
                    if (shape == null) shape = ApartmentWallFaces.Shape(template, w);
                    if (shape == null) break;
                    Vector2 span = ApartmentTemplate.OpeningSpan(op);
                    float mid = (span.x + span.y) * 0.5f;
                    Vector2 center = shape.A + shape.Dir * mid;
                    // Probes a point 0.1 past the wall's half-thickness on each side. Only
                    // openings with a room on exactly one side count as exterior windows.
                    bool roomL = floor.RoomIndexAt(template.ToWorld(center + shape.Left * (shape.Half + 0.1f))) >= 0;
                    bool roomR = floor.RoomIndexAt(template.ToWorld(center - shape.Left * (shape.Half + 0.1f))) >= 0;
                    if (roomL == roomR) continue;
                    Vector2 outward = roomL ? -shape.Left : shape.Left;
                    // Rounds the direction and the plane offset to tenths to group windows on the
                    // same outer wall line. For example, outward (1,0) with center (3.04,5) gives
                    // "10:0:30".
                    string key = Mathf.RoundToInt(outward.x * 10f) + ":" + Mathf.RoundToInt(outward.y * 10f) + ":" + Mathf.RoundToInt(Vector2.Dot(center, outward) * 10f);
                    int count;
                    openings.TryGetValue(key, out count);
                    openings[key] = count + 1;
                    // count is the number of earlier windows in the same group. With Half 0.1 and
                    // the defaults, the first quad sits 2.3 out and the second 2.65.
                    float outDist = shape.Half + distance + depthStep * count;
                    // A 1.2-wide opening gives a quad 1.2 + 2×4 = 9.2 wide.
                    float width = span.y - span.x + sideMargin * 2f;
                    // This key uses direction only. It sums the raw opening widths per facade
                    // direction, which are used to choose MainFacadeOutward.
                    string facadeKey = Mathf.RoundToInt(outward.x * 10f) + ":" + Mathf.RoundToInt(outward.y * 10f);
                    float accum;
                    facades.TryGetValue(facadeKey, out accum);
                    facades[facadeKey] = accum + (span.y - span.x);
                    outwards[facadeKey] = wrapper.TransformDirection(new Vector3(outward.x, 0f, outward.y)).normalized;
                    views.Add(BuildView(parent, wrapper, center + outward * outDist, outward, width, "WindowView_" + w + "_" + views.Count));
                }
            }
            // Only a strictly larger total replaces the current best, so on a tie the facade met
            // first in the loop stays.
            float best = 0f;
            foreach (KeyValuePair<string, float> kv in facades)
            {
                if (kv.Value > best)
                {
                    best = kv.Value;
                    MainFacadeOutward = outwards[kv.Key];
                }
            }
            // The legacy backdrop is hidden only if at least one quad exists and the backdrop was
            // active. Clear then re-enables only what was hidden here.
            if (views.Count > 0 && legacy != null && legacy.activeSelf)
            {
                legacy.SetActive(false);
                hiddenLegacy = legacy;
            }
            Debug.Log("[RalteVio] daynight: window views=" + views.Count + " crossfade=" + UsesCrossfadeShader + " legacyHidden=" + (hiddenLegacy != null));
        }

        GameObject BuildView(Transform parent, Transform space, Vector2 center, Vector2 outward, float width, string name)
        {
            float half = width * 0.5f;
            Vector3 worldCenter = space.TransformPoint(new Vector3(center.x, centerHeight, center.y));
            Vector3 viewForward = -space.TransformDirection(new Vector3(outward.x, 0f, outward.y)).normalized;
            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            // The root faces outward, so the Vector3.back normals set below point back toward the
            // room.
            root.transform.SetPositionAndRotation(worldCenter, Quaternion.LookRotation(-viewForward, Vector3.up));
            // The core height is half the width: a 9.2-wide quad has a 4.6-tall textured core.
            float vHalf = half * 0.5f;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // There are four rows: the bottom extension, the core's bottom and top, and the top
            // extension. Each extension row reuses the V of the core row next to it, so the edge
            // texels stretch. V is held just inside 0 and 1.
            float[] rowY = new[] { -vHalf - extendDown, -vHalf, vHalf, vHalf + extendUp };
            float[] rowV = new[] { 0.002f, 0.002f, 0.998f, 0.998f };
            for (int row = 0; row < rowY.Length; row++)
            {
                vertices.Add(new Vector3(-half, rowY[row], 0f));
                uvs.Add(new Vector2(0f, rowV[row]));
                vertices.Add(new Vector3(half, rowY[row], 0f));
                uvs.Add(new Vector2(1f, rowV[row]));
            }
            // Three bands of two triangles each make 18 indices.
            for (int row = 0; row + 1 < rowY.Length; row++)
            {
                int o = row * 2;
                triangles.Add(o);
                triangles.Add(o + 2);
                triangles.Add(o + 1);
                triangles.Add(o + 1);
                triangles.Add(o + 2);
                triangles.Add(o + 3);
            }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            Vector3[] normals = new Vector3[vertices.Count];
            for (int index = 0; index < normals.Length; index++) normals[index] = Vector3.back;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            // The mesh is tracked so that Clear can destroy it.
            meshes.Add(mesh);
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rend = root.AddComponent<MeshRenderer>();
            rend.sharedMaterial = CurrentMaterial();
            // The quad is a pure backdrop: no shadows, probes or motion vectors.
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            rend.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return root;
        }

        Material CurrentMaterial()
        {
            // The night fallback is returned only in fallback mode, when the night state is set
            // and a night material exists.
            if (UsesCrossfadeShader || !fallbackIsNight || fallbackNight == null) return material;
            return fallbackNight;
        }

        public void SetPhase(float phase)
        {
            // Before any material exists, this does nothing and CurrentNightBlend keeps its value.
            if (material == null) return;
            // The night blend is 0 up to phase 0.42 and 1 from 0.62, with a smoothstep in between.
            // Phase 0.52 gives 0.5.
            float night = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.62f, phase));
            CurrentNightBlend = night;
            if (UsesCrossfadeShader)
            {
                // day rises from 0 to 1 over phase 0 to 0.5. The tint moves toward warm by day²
                // and dims to 0.72 at day 1. Phase 0.25 gives a warm weight of 0.25 and a
                // brightness of 0.86.
                float day = Mathf.Clamp01(phase / 0.5f);
                Color tint = Color.Lerp(Color.white, new Color(1f, 0.74f, 0.58f), day * day)
                           * Mathf.Lerp(1f, 0.72f, day);
                material.SetFloat("_Blend", night);
                material.SetColor("_DayTint", tint);
                material.SetFloat("_NightBoost", 1.4f);
                material.SetFloat("_Exposure", 1f);
                return;
            }
            // The fallback switches at night ≥ 0.5 (phase ≥ 0.52). Materials are reassigned only
            // when that state changes.
            bool wantNight = night >= 0.5f;
            if (wantNight == fallbackIsNight) return;
            fallbackIsNight = wantNight;
            Material mat = CurrentMaterial();
            foreach (GameObject go in views)
            {
                if (go != null) go.GetComponent<Renderer>().sharedMaterial = mat;
            }
            // The legacy backdrop follows the same day or night material when it is being used.
            if (legacyRenderer != null) legacyRenderer.sharedMaterial = mat;
        }

        public string Describe()
        {
            return "views=" + views.Count + " nightBlend=" + CurrentNightBlend.ToString("F2")
                 + " crossfade=" + UsesCrossfadeShader
                 + " legacy=" + (legacyRenderer != null ? "material" : hiddenLegacy != null ? "hidden" : "-");
        }
    }
}
