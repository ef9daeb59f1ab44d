/*
 * Switches a lamp's non-directional lights and emissive materials on and off to follow a networked
 * light value. Bind stores the key, gathers lights and renderers with Collect, then applies the
 * current value. After that, ValueChanged events and a half-second poll in Update keep the lamp in
 * step. When off, emissive materials are swapped for non-emissive copies held in static
 * dictionaries shared by every lamp. A static registry of enabled lamps lets CountFor total lamps
 * and lights per key.
 */
using System.Collections.Generic;
using RalteVio.Net.Apartment;
using UnityEngine;

namespace RalteVio.Net.Interactables
{
    [DisallowMultipleComponent]
    public sealed class CozyLamp : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled lamps, filled in OnEnable and emptied in OnDisable. CountFor reads
        /// it.
        /// </summary>
        static readonly List<CozyLamp> all = new List<CozyLamp>();
        public static IReadOnlyList<CozyLamp> All => all;

        /// <summary>
        /// Maps each emissive source material to its one off copy, so lamps that share a material
        /// also share a single copy instead of cloning it per lamp.
        /// </summary>
        static readonly Dictionary<Material, Material> offCopies = new Dictionary<Material, Material>();
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        readonly List<Light> lights = new List<Light>();
        readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// onSets and offSets run parallel to renderers: entry i holds the material arrays renderer
        /// i shows when on and when off.
        /// </summary>
        readonly List<Material[]> onSets = new List<Material[]>();
        readonly List<Material[]> offSets = new List<Material[]>();
        bool collected;

        public InteractKey Key { get; private set; }
        public bool IsOn { get; private set; }
        public int LightCount => lights.Count;
        public int EnabledLights
        {
            get
            {
                var n = 0;
                foreach (var l in lights)
                    if (l != null && l.enabled) n++;
                return n;
            }
        }

        public void Bind(InteractKey key)
        {
            Key = key;
            Collect();
            // The value is read with InteractRules' default for the Light action, and any nonzero
            // result means on.
            Apply(InteractablesNet.GetValue(key, InteractRules.DefaultValue(InteractAction.Light)) != 0);
        }

        void OnEnable()
        {
            if (!all.Contains(this)) all.Add(this);
            InteractablesNet.ValueChanged += OnValueChanged;
        }

        void OnDisable()
        {
            all.Remove(this);
            InteractablesNet.ValueChanged -= OnValueChanged;
        }

        void OnValueChanged(InteractKey key)
        {
            // Events arrive for every key, so a lamp reacts only to its own, and an unbound lamp
            // ignores them all.
            if (!Key.IsValid || !key.Equals(Key)) return;
            Apply(InteractablesNet.GetValue(Key, InteractRules.DefaultValue(InteractAction.Light)) != 0);
        }

        public void Collect()
        {
            // Lights collected earlier stay in the set even if Apply has since disabled them, so
            // recollecting an off lamp does not lose them. Disabled lights that were never
            // collected are left out.
            var keep = new HashSet<Light>(lights);
            lights.Clear();
            renderers.Clear();
            onSets.Clear();
            offSets.Clear();

            foreach (var l in GetComponentsInChildren<Light>(true))
            {
                if (l == null) continue;
                if (l.type == LightType.Directional) continue;
                if (l.enabled || keep.Contains(l)) lights.Add(l);
            }

            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                var changed = false;
                var off = new Material[mats.Length];
                for (var i = 0; i < mats.Length; i++)
                {
                    // A slot currently showing an off copy is mapped back to its source. This
                    // keeps onSets holding the originals even when Collect runs while the lamp is
                    // off.
                    if (mats[i] != null && originals.TryGetValue(mats[i], out var original)) mats[i] = original;
                    off[i] = OffCopy(mats[i]);
                    // Slots without an off copy keep their own material. A renderer with no
                    // emissive slot at all is dropped below and never swapped.
                    if (off[i] != null) changed = true;
                    else off[i] = mats[i];
                }

                if (!changed) continue;
                renderers.Add(r);
                onSets.Add(mats);
                offSets.Add(off);
            }

            collected = true;
        }

        static Material OffCopy(Material m)
        {
            // Only materials with the _EMISSION keyword and an emission colour qualify. One whose
            // brightest emission channel is below 0.01, such as (0.005, 0, 0), yields no copy.
            if (m == null || !m.IsKeywordEnabled("_EMISSION") || !m.HasProperty(EmissionColorId)) return null;
            var c = m.GetColor(EmissionColorId);
            if (c.maxColorComponent < 0.01f) return null;
            if (offCopies.TryGetValue(m, out var copy) && copy != null) return copy;
            copy = new Material(m) { name = m.name + " (Off)" };
            copy.SetColor(EmissionColorId, Color.black);
            copy.DisableKeyword("_EMISSION");
            copy.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            offCopies[m] = copy;
            // The reverse map lets Collect turn an off copy back into its source.
            originals[copy] = m;
            return copy;
        }

        public void Apply(bool on)
        {
            // A lamp that was never bound still collects on first use.
            if (!collected) Collect();
            IsOn = on;
            foreach (var l in lights)
                if (l != null && l.enabled != on) l.enabled = on;
            ApplyMaterials();
        }

        /// <summary>
        /// Maps each off copy back to the material it was made from.
        /// </summary>
        static readonly Dictionary<Material, Material> originals = new Dictionary<Material, Material>();

        void ApplyMaterials()
        {
            for (var i = 0; i < renderers.Count; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                var want = IsOn ? onSets[i] : offSets[i];
                var alt = IsOn ? offSets[i] : onSets[i];
                var cur = r.sharedMaterials;
                // A renderer already in the wanted state is skipped. It is swapped only when it
                // shows exactly the other set, so materials replaced by other code are left as
                // they are.
                if (SameSet(cur, want)) continue;
                if (SameSet(cur, alt)) r.sharedMaterials = want;
            }
        }

        static bool SameSet(Material[] a, Material[] b)
        {
            // Compares slot by slot by reference; arrays of different length never match.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        float nextCheck;

        void Update()
        {
            // Polls at most every 0.5 s of unscaled time, so pausing or slowing game time does not
            // stop it.
            if (!Key.IsValid || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;
            var on = InteractablesNet.GetValue(Key, InteractRules.DefaultValue(InteractAction.Light)) != 0;
            // When the value has not changed, materials are still reapplied, which restores
            // renderers whose arrays were put back to the other set.
            if (on != IsOn) Apply(on);
            else ApplyMaterials();
        }

        /// <summary>
        /// Returns how many registered lamps use the key. The out values carry the sums of those
        /// lamps' enabled and collected lights.
        /// </summary>
        public static int CountFor(InteractKey key, out int enabledLights, out int totalLights)
        {
            var n = 0;
            enabledLights = 0;
            totalLights = 0;
            foreach (var l in all)
            {
                if (l == null || !l.Key.Equals(key)) continue;
                n++;
                enabledLights += l.EnabledLights;
                totalLights += l.lights.Count;
            }

            return n;
        }
    }
}
