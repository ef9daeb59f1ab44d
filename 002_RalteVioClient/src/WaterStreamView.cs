/*
 * Draws running water under a tap interactable while it is on, and plays a looping water sound at
 * the tap. Init must be called once: it picks the tap point and the nearest drain, builds the
 * column and splash as separate scene objects from one static material and cached meshes, and
 * subscribes to the interactable's Changed event. Apply switches the parts and the sound when the
 * state changes. While the water is on, LateUpdate reshapes the parts each frame. The enable,
 * disable and destroy hooks keep the sound and the parts in step with the component.
 */
using RalteVio.Net.Interactables;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>
    /// Running water of a tap interactable: a translucent column from the tap down to the nearest
    /// drain (or a fixed drop when there is none) and a splash disc at its foot, shown while the
    /// interactable is on, together with a looping water sound.
    /// </summary>
    public sealed class WaterStreamView : MonoBehaviour
    {
        public const string MaterialResource = "RalteVio/Interactables/M_Water";
        /// <summary>Base radius of the column in metres.</summary>
        private const float Radius = 0.0075f;

        private Interactable it;
        private Transform tap;
        private Transform drain;
        private GameObject stream, splash;
        private string soundKey;
        /// <summary>
        /// Last applied on state. Apply compares against it so that sounds play only on real
        /// transitions.
        /// </summary>
        private bool on;

        /// <summary>
        /// Shared by every instance and built on first use.
        /// </summary>
        private static Material material;
        private static Mesh tube, disc;

        public bool Visible => stream != null && stream.activeSelf;
        public float Length { get; private set; }

        public void Init(Interactable target)
        {
            it = target;
            // The interactable's point is used as the spout when it is set; otherwise its own
            // transform stands in.
            tap = it.point != null ? it.point : it.transform;
            drain = FindDrain();
            soundKey = "water_" + it.Key;
            stream = Part("WaterStream", Tube());
            splash = Part("WaterSplash", Disc());
            it.Changed += OnChanged;
            // Passing initial as true makes Apply start or stop the loop sound even though on has
            // not changed yet.
            Apply(it.IsOn, true);
        }

        /// <summary>
        /// Scans every transform under the owner root, inactive ones included, for a drain name. It
        /// keeps the one horizontally closest to the tap and ignores height. Only drains within
        /// 0.25 m count: a drain 0.1 m off gives a squared distance of 0.01, under the 0.0625
        /// limit, while one 0.3 m off gives 0.09 and is skipped. Null means no drain was found.
        /// </summary>
        private Transform FindDrain()
        {
            Transform best = null;
            var bestSq = 0.25f * 0.25f;
            foreach (var t in it.OwnerRoot.GetComponentsInChildren<Transform>(true))
                if (InteractCatalog.IsDrain(t.name))
                {
                    var flat = t.position - tap.position;
                    flat.y = 0f;
                    if (flat.sqrMagnitude < bestSq)
                    {
                        bestSq = flat.sqrMagnitude;
                        best = t;
                    }
                }

            return best;
        }

        /// <summary>
        /// Parts have no parent, so UpdateShape places them in world space and OnDestroy must
        /// destroy them itself.
        /// </summary>
        private GameObject Part(string name, Mesh mesh)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = WaterMaterial();
            // Water neither casts nor receives shadows.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.SetActive(false);
            return go;
        }

        private void OnChanged(Interactable i, bool initial) => Apply(i.IsOn, initial);

        private void Apply(bool value, bool initial)
        {
            var was = on;
            on = value;
            if (stream != null) stream.SetActive(on);
            if (splash != null) splash.SetActive(on);
            if (on) UpdateShape();
            // The loop is started or stopped only on a real change, or when initial forces it to
            // match the state.
            if (on != was || initial)
                CozySound.Loop(soundKey, "water_tap_loop", tap != null ? tap.position : transform.position, on);
            // One-shot cue when the tap is turned off.
            if (!on && was && !initial)
                CozySound.Play("water_off", tap != null ? tap.position : transform.position);
        }

        /// <summary>
        /// Runs after Update, so the water follows a tap that moved earlier in the same frame.
        /// </summary>
        private void LateUpdate()
        {
            if (on) UpdateShape();
        }

        /// <summary>
        /// Stretches the column from the tap down to the drain (or 20cm below the tap), wobbling its
        /// cross-section over time, and places the pulsing splash just above the bottom.
        /// </summary>
        private void UpdateShape()
        {
            if (tap == null || stream == null) return;
            var top = tap.position;
            // Example: a tap at y 1.00 and a drain at 0.85 give a Length of 0.15. With no drain
            // the column is 0.20 long. The 0.02 floor keeps the scale positive when the drain sits
            // at or above the tap.
            var bottom = drain != null ? drain.position.y : top.y - 0.20f;
            Length = Mathf.Max(0.02f, top.y - bottom);
            var t = Time.time;
            // squeeze stays within 0.82 to 1.18. Scaling x by squeeze and z by (2 - squeeze) makes
            // one axis thin while the other widens. The column also spins at 90 degrees per
            // second.
            var squeeze = 1f + 0.12f * Mathf.Sin(t * 37f) + 0.06f * Mathf.Sin(t * 23f + 1.3f);
            stream.transform.SetPositionAndRotation(top, Quaternion.Euler(0f, t * 90f, 0f));
            // The tube mesh has radius 1 and runs from y 0 down to -1, so these scales hang it
            // Length below the tap.
            stream.transform.localScale = new Vector3(Radius * squeeze, Length, Radius * (2f - squeeze));
            // The splash radius wobbles between 0.027 and 0.043 m. It sits 4 mm above the bottom,
            // under the tap's x and z rather than the drain's.
            var wide = 0.035f + 0.008f * Mathf.Sin(t * 29f);
            splash.transform.SetPositionAndRotation(new Vector3(top.x, bottom + 0.004f, top.z), Quaternion.identity);
            splash.transform.localScale = new Vector3(wide, 1f, wide);
        }

        // A disabled view must not keep the water sound playing.
        private void OnDisable()
        {
            // on is left true here. OnEnable's Apply then sees no change but still restarts the
            // loop, because initial is true.
            if (on) CozySound.Loop(soundKey, "water_tap_loop", transform.position, false);
            if (stream != null) stream.SetActive(false);
            if (splash != null) splash.SetActive(false);
        }

        private void OnEnable()
        {
            // Before Init, it is null and nothing is applied.
            if (it != null) Apply(it.IsOn, true);
        }

        private void OnDestroy()
        {
            // Unsubscribing stops the interactable from calling back into a destroyed view.
            if (it != null) it.Changed -= OnChanged;
            if (stream != null) Destroy(stream);
            if (splash != null) Destroy(splash);
        }

        /// <summary>
        /// Shared water material: the resource asset if present, otherwise a runtime material on the
        /// first available lit shader, configured as transparent water.
        /// </summary>
        public static Material WaterMaterial()
        {
            if (material != null) return material;
            material = Resources.Load<Material>(MaterialResource);
            if (material != null) return material;
            // Only reached if the asset is missing.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Simple Lit");
            if (shader == null) shader = Shader.Find("Standard");
            material = new Material(shader) { name = "CozyWater (runtime)" };
            ConfigureWater(material);
            return material;
        }

        public static void ConfigureWater(Material m)
        {
            // Pale blue, half transparent.
            var tint = new Color(0.74f, 0.88f, 1f, 0.5f);
            // _BaseColor is used by URP shaders and _Color by Standard; whichever the shader has
            // gets the tint.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            // Glossy, not metallic.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.95f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // Transparent surface with alpha blending.
            if (m.HasProperty("_Surface"))
            {
                m.SetFloat("_Surface", 1f);
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_SrcBlendAlpha")) m.SetInt("_SrcBlendAlpha", (int)BlendMode.One);
                if (m.HasProperty("_DstBlendAlpha")) m.SetInt("_DstBlendAlpha", (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = (int)RenderQueue.Transparent;
            }
        }

        /// <summary>
        /// Built once and cached. Vertices 2i and 2i+1 are the top (y 0) and bottom (y -1) at step
        /// i, with radial normals and u running from 0 to 1. There are eleven columns, and the last
        /// repeats the first position so that the seam gets its own u of 1.
        /// </summary>
        private static Mesh Tube()
        {
            if (tube != null) return tube;
            const int n = 10;
            var v = new Vector3[(n + 1) * 2];
            var nm = new Vector3[v.Length];
            var uv = new Vector2[v.Length];
            var tri = new int[n * 6];
            for (var i = 0; i <= n; i++)
            {
                var a = i * Mathf.PI * 2f / n;
                var c = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v[i * 2] = c;
                v[i * 2 + 1] = c + Vector3.down;
                nm[i * 2] = c;
                nm[i * 2 + 1] = c;
                uv[i * 2] = new Vector2(i / (float)n, 1f);
                uv[i * 2 + 1] = new Vector2(i / (float)n, 0f);
            }

            for (var i = 0; i < n; i++)
            {
                // For i = 9 the quad uses vertices 18 to 21, and 20 and 21 are the repeated
                // column, so no index goes past the 22-entry array.
                var a = i * 2;
                var b = a + 1;
                var c = a + 2; // closed ring: the wrap is part of this range
                var d = a + 3;
                tri[i * 6] = a;
                tri[i * 6 + 1] = c;
                tri[i * 6 + 2] = b;
                tri[i * 6 + 3] = b;
                tri[i * 6 + 4] = c;
                tri[i * 6 + 5] = d;
            }

            tube = new Mesh { name = "WaterTube", vertices = v, normals = nm, uv = uv, triangles = tri };
            tube.RecalculateBounds();
            return tube;
        }

        /// <summary>
        /// A 14-sided fan of unit radius in the XZ plane, facing up, with the centre at index 0.
        /// The modulo closes the fan: for i = 13, the last triangle reuses rim vertex 1.
        /// </summary>
        private static Mesh Disc()
        {
            if (disc != null) return disc;
            const int n = 14;
            var v = new Vector3[n + 1];
            var nm = new Vector3[n + 1];
            var uv = new Vector2[n + 1];
            var tri = new int[n * 3];
            v[0] = Vector3.zero;
            nm[0] = Vector3.up;
            uv[0] = new Vector2(0.5f, 0.5f);
            for (var i = 0; i < n; i++)
            {
                var a = i * Mathf.PI * 2f / n;
                v[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                nm[i + 1] = Vector3.up;
                uv[i + 1] = new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a));
                tri[i * 3] = 0;
                tri[i * 3 + 1] = 1 + (i + 1) % n;
                tri[i * 3 + 2] = 1 + i;
            }

            disc = new Mesh { name = "WaterSplash", vertices = v, normals = nm, uv = uv, triangles = tri };
            disc.RecalculateBounds();
            return disc;
        }
    }
}
