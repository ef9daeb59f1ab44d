// Stand-in for Unity's render pipeline objects the client (002) sets: volumes with their profiles, components and
// parameters, the blended volume stack, the pipeline asset and render requests, URP camera and light data. They keep
// what is set on them; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract void CopyFrom(VolumeParameter other);
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        internal override void CopyFrom(VolumeParameter other) { value = ((VolumeParameter<T>)other).value; overrideState = true; }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        internal IEnumerable<VolumeParameter> Parameters()
        {
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.GetValue(this) is VolumeParameter p) yield return p;
        }

        public void SetAllOverridesTo(bool state) { foreach (var p in Parameters()) p.overrideState = state; }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T existing)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.name = typeof(T).Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public partial class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }

    /// <summary>The blended values: per parameter, the highest-priority active global volume that overrides it.</summary>
    public sealed partial class VolumeStack
    {
        public T GetComponent<T>() where T : VolumeComponent
        {
            var result = ScriptableObject.CreateInstance<T>();
            var volumes = new List<Volume>(Object.FindObjectsByType<Volume>(FindObjectsSortMode.None));
            // A new component is built on each call, so edits to it are not seen by later calls;
            // Unity's stack instead hands back the same component, refreshed as volumes update.
            volumes.Sort((a, b) => a.priority.CompareTo(b.priority));
            foreach (var v in volumes)
            {
                // Local volumes are skipped outright, while Unity blends them in by the camera's
                // distance to their colliders.
                if (!v.isActiveAndEnabled || !v.isGlobal || v.weight <= 0f || v.sharedProfile == null) continue;
                if (!v.sharedProfile.TryGet(out T c) || !c.active) continue;
                var from = new List<VolumeParameter>(c.Parameters());
                var to = new List<VolumeParameter>(result.Parameters());
                // An overridden value is copied whole from any volume with weight above zero, so
                // later, higher-priority volumes replace earlier ones; Unity instead interpolates
                // each value by the volume's weight.
                for (int i = 0; i < from.Count; i++) if (from[i].overrideState) to[i].CopyFrom(from[i]);
            }
            return result;
        }
    }

    public sealed partial class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; } = new VolumeStack();
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }

    public abstract partial class RenderPipeline
    {
        public partial class StandardRequest
        {
            public RenderTexture destination { get; set; }
        }

        /// <summary>Every request is accepted (and renders nothing).</summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => camera != null;
    }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21, Metal = 16 }
}

namespace UnityEngine
{
    public static partial class QualitySettings
    {
        static int level = 2;

        /// <summary>
        /// The quality level names are fixed here, whereas Unity reads them from the project's
        /// quality settings.
        /// </summary>
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static partial class SystemInfo
    {
        /// <summary>A player's device (nothing is drawn on it here); a batch-mode process has none.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
        /// <summary>
        /// A fixed size, whereas Unity reports the limit of the device's graphics card.
        /// </summary>
        public static int maxTextureSize => 16384;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum FilmGrainLookup { Thin1 = 0, Thin2 = 1, Medium1 = 2, Medium2 = 3, Medium3 = 4, Medium4 = 5, Medium5 = 6, Medium6 = 7, Large01 = 8, Large02 = 9, Custom = 10 }
    public enum DepthOfFieldMode { Off = 0, Gaussian = 1, Bokeh = 2 }

    public sealed partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraRenderType renderType { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
    }

    public sealed partial class UniversalAdditionalLightData : MonoBehaviour
    {
        public uint renderingLayers { get; set; } = 1;
    }

    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public static partial class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light) =>
            light.GetComponent<UniversalAdditionalLightData>() ?? light.gameObject.AddComponent<UniversalAdditionalLightData>();
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>();
        public VolumeParameter<float> contrast = new VolumeParameter<float>();
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>(Color.white);
        public VolumeParameter<float> saturation = new VolumeParameter<float>();
    }

    public sealed partial class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new VolumeParameter<float>();
        public VolumeParameter<float> tint = new VolumeParameter<float>();
    }

    public sealed partial class Bloom : VolumeComponent
    {
        public VolumeParameter<float> threshold = new VolumeParameter<float>(0.9f);
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> scatter = new VolumeParameter<float>(0.7f);
    }

    public sealed partial class Vignette : VolumeComponent
    {
        public VolumeParameter<Color> color = new VolumeParameter<Color>(Color.black);
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> smoothness = new VolumeParameter<float>(0.2f);
        public VolumeParameter<bool> rounded = new VolumeParameter<bool>();
    }

    public sealed partial class ChannelMixer : VolumeComponent
    {
        public VolumeParameter<float> redOutRedIn = new VolumeParameter<float>(100f), redOutGreenIn = new VolumeParameter<float>(), redOutBlueIn = new VolumeParameter<float>();
        public VolumeParameter<float> greenOutRedIn = new VolumeParameter<float>(), greenOutGreenIn = new VolumeParameter<float>(100f), greenOutBlueIn = new VolumeParameter<float>();
        public VolumeParameter<float> blueOutRedIn = new VolumeParameter<float>(), blueOutGreenIn = new VolumeParameter<float>(), blueOutBlueIn = new VolumeParameter<float>(100f);
    }

    public sealed partial class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new VolumeParameter<FilmGrainLookup>();
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> response = new VolumeParameter<float>(0.8f);
    }

    public sealed partial class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>();
        public VolumeParameter<float> focusDistance = new VolumeParameter<float>(10f);
        public VolumeParameter<float> focalLength = new VolumeParameter<float>(50f);
        public VolumeParameter<float> aperture = new VolumeParameter<float>(5.6f);
        public VolumeParameter<int> bladeCount = new VolumeParameter<int>(5);
    }
}
