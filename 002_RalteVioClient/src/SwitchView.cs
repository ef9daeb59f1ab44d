/*
 * Builds the visible wall switch for a light interactable and tilts its rocker to match the on/off
 * state. Init places either the kit prefab or a primitive fallback under this object, strips its
 * colliders and shadows, and finds a child named Rocker and records its rest rotation. It then
 * subscribes to Changed. Update swings the rocker toward the target tilt, while live state changes
 * only play the click.
 */
using RalteVio.Net.Apartment;
using RalteVio.Net.Interactables;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>
    /// Вид выключателя: префаб switch_01 из кита (или запасной из
    /// примитивов) на маркере. Рычажок плавно наклоняется по состоянию,
    /// при переключении — щелчок.
    /// </summary>
    public sealed class SwitchView : MonoBehaviour
    {
        public const string KitId = "switch_01";

        private Interactable it;
        private Transform rocker;
        private float angle;

        public void Init(Interactable target)
        {
            it = target;
            ApartmentKitRegistry kit = ApartmentKitRegistry.Load();
            ApartmentKitRegistry.PrefabEntry entry = kit != null ? kit.FindPrefab(KitId) : null;
            GameObject visual;
            if (entry != null)
            {
                visual = Instantiate(entry.prefab, transform, false);
                visual.name = KitId;
            }
            else
            {
                visual = Fallback(transform);
            }
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // Colliders are disabled before Destroy because Destroy takes effect only at the end
            // of the frame.
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
                Destroy(collider);
            }
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = ShadowCastingMode.Off;

            // Both the kit prefab and the fallback are searched for a child named Rocker. Without
            // one, the switch still clicks, but Update does nothing.
            rocker = FurnitureInteractables.FindDeep(visual.transform, "Rocker");
            if (rocker != null)
                rockerBase = rocker.localRotation;
            it.Changed += OnChanged;
            // Snaps to the current state, so a switch that is already on does not animate when it
            // appears.
            angle = it.IsOn ? TiltOn : TiltOff;
            ApplyRocker();
        }

        private void OnDestroy()
        {
            if (it != null)
                it.Changed -= OnChanged;
        }

        private void OnChanged(Interactable i, bool initial)
        {
            if (initial)
            {
                angle = i.IsOn ? TiltOn : TiltOff;
                ApplyRocker();
            }
            else
            {
                CozySound.Play("light_switch", transform.position, 1f);
            }
        }

        private void Update()
        {
            if (it == null || rocker == null)
                return;
            float target = it.IsOn ? TiltOn : TiltOff;
            if (Mathf.Approximately(angle, target))
                return;
            // At 140 degrees per second, the 14-degree swing between +7 and −7 takes about 0.1
            // seconds.
            angle = Mathf.MoveTowards(angle, target, RockerDegreesPerSecond * Time.deltaTime);
            ApplyRocker();
        }

        private void ApplyRocker()
        {
            // The tilt is applied about the rocker's local X axis on top of its recorded rest
            // rotation, so the prefab's own orientation is kept.
            if (rocker != null)
                rocker.localRotation = rockerBase * Quaternion.AngleAxis(angle, Vector3.right);
        }

        /// <summary>
        /// Запасной вид из примитивов, если префаба в ките нет.
        /// </summary>
        private static GameObject Fallback(Transform parent)
        {
            GameObject root = new GameObject("switch_01_fallback");
            root.transform.SetParent(parent, false);
            GameObject plate = Cube("Plate", root.transform,
                                    new Vector3(0f, 0f, 0.0045f), new Vector3(0.086f, 0.086f, 0.009f),
                                    new Color(0.86f, 0.83f, 0.77f));
            // The pivot is named Rocker so that Init finds it the same way as in the kit prefab.
            // The mesh sits offset inside the pivot, so it tilts about the pivot.
            GameObject pivot = new GameObject("Rocker");
            pivot.transform.SetParent(root.transform, false);
            pivot.transform.localPosition = new Vector3(0f, 0f, 0.011f);
            Cube("RockerMesh", pivot.transform, new Vector3(0f, 0f, 0.0035f),
                 new Vector3(0.044f, 0.056f, 0.007f), new Color(0.78f, 0.58f, 0.32f));
            plate.name = "Plate";
            return root;
        }

        private static GameObject Cube(string name, Transform parent, Vector3 pos,
                                       Vector3 size, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            Collider collider = go.GetComponent<Collider>();
            if (collider != null)
                Destroy(collider);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            // The blue channel picks the material: the plate colour (blue 0.77) gets the white
            // material, and the rocker colour (blue 0.32) gets the brass one.
            bool metal = color.b < 0.5f;
            Material material = metal ? brass : white;
            // Each material is created once, cached in a static field and then shared by every
            // fallback switch.
            if (material == null)
            {
                // Falls back to the Standard shader when URP Lit is not found.
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null)
                    shader = Shader.Find("Standard");
                material = new Material(shader)
                {
                    name = metal ? "Switch_Brass (runtime)" : "Switch_White (runtime)",
                };
                // Colour is set under both property names, since URP Lit uses _BaseColor and
                // Standard uses _Color.
                if (material.HasProperty("_BaseColor"))
                    material.SetColor("_BaseColor", color);
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", color);
                if (material.HasProperty("_Metallic"))
                    material.SetFloat("_Metallic", metal ? 1f : 0f);
                if (material.HasProperty("_Smoothness"))
                    material.SetFloat("_Smoothness", metal ? 0.7f : 0.45f);
                if (metal)
                    brass = material;
                else
                    white = material;
            }
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Rocker tilt in degrees about local X for the on and off states.
        /// </summary>
        private const float TiltOn = -7f;
        private const float TiltOff = 7f;
        private const float RockerDegreesPerSecond = 140f;
        /// <summary>
        /// Rest rotation of the rocker, captured in Init before any tilt is applied.
        /// </summary>
        private Quaternion rockerBase = Quaternion.identity;
        private static Material white;
        private static Material brass;
    }
}
