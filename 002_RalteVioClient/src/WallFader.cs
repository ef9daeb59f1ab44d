/*
 * Fades the renderers passed to Tick toward a target alpha by swapping their materials for cached,
 * alpha-blended copies and writing a scaled base color through a property block. Renderers whose
 * materials cannot be converted are hidden instead, either by rendering only their shadows or by
 * forcing rendering off. A renderer stays targeted while it keeps being passed in within 0.15 s of
 * unscaled time. After that it fades back to opaque, and End restores its original materials or
 * render settings. RestoreAll undoes every change, and Dispose also destroys the cached copies.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace RalteVio.Client {
internal sealed class WallFader
{
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    private sealed class State
    {
        public Material[] Original;
        public Material[] Copies;
        public Color[] BaseColors;
        public ShadowCastingMode Shadows;
        public bool Transparent;
        public float HoldUntil;
        /// <summary>
        /// Starting at -1 makes the first ApplyAlpha call always write, since the difference from
        /// any alpha in 0..1 is at least 0.001.
        /// </summary>
        public float AppliedAlpha = -1f;
        public float Alpha = 1f;
    }

    private readonly Dictionary<Renderer, State> states = new Dictionary<Renderer, State>();
    /// <summary>
    /// Source-to-copy cache shared by all renderers; a null value records a material that could not
    /// be converted, so it is not retried.
    /// </summary>
    private readonly Dictionary<Material, Material> fadeCopies = new Dictionary<Material, Material>();
    /// <summary>
    /// Reused buffer, because entries cannot be removed from states while it is being enumerated.
    /// </summary>
    private readonly List<Renderer> scratch = new List<Renderer>();
    private MaterialPropertyBlock block;
    private const float HoldSeconds = 0.15f;

    public void Tick(List<Renderer> occluders, float targetAlpha, float fadeSeconds, float dt)
    {
        float now = Time.unscaledTime;
        for (int i = 0; i < occluders.Count; i++)
        {
            Renderer r = occluders[i];
            if (r == null)
            {
                continue;
            }

            if (!states.TryGetValue(r, out State state))
            {
                // Already hidden renderers are skipped, since End would otherwise turn
                // forceRenderingOff back off or change their shadow mode.
                if (!r.enabled || r.forceRenderingOff || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    continue;
                }

                state = Begin(r);
                states[r] = state;
            }

            state.HoldUntil = now + HoldSeconds;
        }

        // Converts the fade duration into a per-tick step: fadeSeconds 0.5 and dt 0.02 give 0.04,
        // so a full 0-to-1 fade takes 25 ticks. Durations of 0.01 or less jump straight to the
        // target.
        float alphaStep = fadeSeconds > 0.01f ? dt / fadeSeconds : 1f;
        scratch.Clear();
        foreach (KeyValuePair<Renderer, State> pair in states)
        {
            Renderer r = pair.Key;
            State state = pair.Value;
            // Destroyed renderers compare equal to null here but remain keys, so they are queued
            // for removal.
            if (r == null)
            {
                scratch.Add(r);
                continue;
            }

            bool held = now < state.HoldUntil;
            float target = held ? targetAlpha : 1f;
            // Hidden (non-transparent) states still track alpha, which only decides when they are
            // restored.
            state.Alpha = Mathf.MoveTowards(state.Alpha, target, alphaStep);
            if (state.Transparent)
            {
                ApplyAlpha(r, state);
            }

            // An entry ends only when it is no longer held and is effectively opaque, e.g. alpha
            // 0.9995.
            if (target >= 1f && state.Alpha >= 0.999f)
            {
                scratch.Add(r);
            }
        }

        for (int i = 0; i < scratch.Count; i++)
        {
            End(scratch[i]);
        }
    }

    private State Begin(Renderer r)
    {
        var state = new State
        {
            Original = r.sharedMaterials,
            Shadows = r.shadowCastingMode
        };

        var copies = new Material[state.Original.Length];
        // An empty material array counts as a failure and falls through to hiding.
        bool ok = state.Original.Length > 0;
        for (int i = 0; i < state.Original.Length && ok; i++)
        {
            copies[i] = GetFadeCopy(state.Original[i]);
            ok = copies[i] != null;
        }

        if (ok)
        {
            state.Transparent = true;
            state.Copies = copies;
            state.BaseColors = new Color[copies.Length];
            for (int i = 0; i < copies.Length; i++)
            {
                // The copy's color at creation is the reference that ApplyAlpha scales.
                state.BaseColors[i] = copies[i].HasProperty(BaseColorId)
                    ? copies[i].GetColor(BaseColorId)
                    : Color.white;
            }
            r.sharedMaterials = copies;
        }
        else if (r.shadowCastingMode != ShadowCastingMode.Off)
        {
            // Keeps the shadow while hiding the visible surface.
            r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }
        else
        {
            r.forceRenderingOff = true;
        }
        return state;
    }

    private void End(Renderer r)
    {
        // The reference check, unlike Unity's overloaded one, lets destroyed renderers still be
        // removed from states. The later check then avoids touching them.
        if ((object)r == null)
        {
            return;
        }

        if (!states.TryGetValue(r, out State state))
        {
            return;
        }
        states.Remove(r);
        if (r == null)
        {
            return;
        }

        if (state.Transparent)
        {
            for (int i = 0; i < state.Original.Length; i++)
            {
                // Clears the per-material blocks written by ApplyAlpha as well as any
                // whole-renderer block.
                r.SetPropertyBlock(null, i);
            }
            r.SetPropertyBlock(null);
            r.sharedMaterials = state.Original;
        }
        else
        {
            r.shadowCastingMode = state.Shadows;
            r.forceRenderingOff = false;
        }
    }

    public void RestoreAll()
    {
        if (states.Count == 0)
        {
            return;
        }

        scratch.Clear();
        foreach (KeyValuePair<Renderer, State> pair in states)
        {
            scratch.Add(pair.Key);
        }

        for (int i = 0; i < scratch.Count; i++)
        {
            End(scratch[i]);
        }
        states.Clear();
    }

    public void Dispose()
    {
        RestoreAll();
        foreach (KeyValuePair<Material, Material> pair in fadeCopies)
        {
            if (pair.Value != null)
            {
                // Renderers are restored first, so none still reference a destroyed copy.
                Object.Destroy(pair.Value);
            }
        }
        fadeCopies.Clear();
    }

    private void ApplyAlpha(Renderer r, State s)
    {
        // Skips property block writes when alpha has barely changed.
        if (Mathf.Abs(s.AppliedAlpha - s.Alpha) < 0.001f)
        {
            return;
        }

        s.AppliedAlpha = s.Alpha;
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }

        for (int i = 0; i < s.Copies.Length; i++)
        {
            Color c = s.BaseColors[i];
            // A base alpha of 1 with Alpha 0.3 renders at 0.3.
            c.a *= s.Alpha;
            block.Clear();
            block.SetColor(BaseColorId, c);
            r.SetPropertyBlock(block, i);
        }
    }

    private Material GetFadeCopy(Material source)
    {
        if (source == null)
        {
            return null;
        }

        if (fadeCopies.TryGetValue(source, out Material copy))
        {
            return copy;
        }

        copy = null;
        // Only materials whose shader exposes both properties are converted. The copy is switched
        // to an alpha-blended surface with no depth writes, alpha testing off and the transparent
        // render queue.
        if (source.HasProperty("_Surface") && source.HasProperty("_BaseColor"))
        {
            copy = new Material(source)
            {
                name = source.name + " (Fade)"
            };
            copy.SetFloat("_Surface", 1f);
            if (copy.HasProperty("_Blend"))
            {
                copy.SetFloat("_Blend", 0f);
            }
            copy.SetOverrideTag("RenderType", "Transparent");
            copy.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            copy.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            if (copy.HasProperty("_SrcBlendAlpha"))
            {
                copy.SetInt("_SrcBlendAlpha", (int)BlendMode.One);
            }
            if (copy.HasProperty("_DstBlendAlpha"))
            {
                copy.SetInt("_DstBlendAlpha", (int)BlendMode.OneMinusSrcAlpha);
            }
            copy.SetInt("_ZWrite", 0);
            if (copy.HasProperty("_ZWriteControl"))
            {
                copy.SetFloat("_ZWriteControl", 2f);
            }
            copy.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            copy.DisableKeyword("_ALPHATEST_ON");
            copy.renderQueue = (int)RenderQueue.Transparent;
        }

        fadeCopies[source] = copy;
        return copy;
    }
}
}
