// Stand-in for Unity's engine: meshes, materials, renderers and lights keep what is set on them; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightmapBakeType { Mixed = 1, Baked = 2, Realtime = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public partial struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
        public bool isBaked;
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public sealed partial class Shader : Object
    {
        /// <summary>A shader by name (shaders are engine assets here: each name gives one shader object).</summary>
        public static Shader Find(string name)
        {
            // Any name gives a shader here, created on first use, whereas Unity returns null for a
            // name it can't find.
            if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name };
            return s;
        }
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
    }

    public partial class Material : Object
    {
        Dictionary<string, float> floats = new Dictionary<string, float>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            floats = new Dictionary<string, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
            colors = new Dictionary<string, Color>(source.colors);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        /// <summary>
        /// Only floats set on this material count, and GetFloat gives 0 when unset, whereas Unity
        /// answers from the shader's properties, so a declared but unset property is found and
        /// reads the shader's default.
        /// </summary>
        public bool HasProperty(string name) => floats.ContainsKey(name);

        internal override void AfterMemberwiseClone()
        {
            floats = new Dictionary<string, float>(floats);
            keywords = new HashSet<string>(keywords);
            colors = new Dictionary<string, Color>(colors);
        }
    }

    public sealed partial class Mesh : Object
    {
        public Mesh() { name = ""; }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }

    public partial class MeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public abstract partial class RenderPipeline
    {
        /// <summary>Rendering is not rebuilt: a request renders nothing and its destination keeps its pixels.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed partial class UniversalRenderPipeline : RenderPipeline
    {
        public partial class SingleCameraRequest
        {
            public RenderTexture destination { get; set; }
        }
    }
}
