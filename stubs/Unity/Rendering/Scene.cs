// Stand-in for Unity's engine: the rendering members the client (002) calls beyond Renderers.cs and Materials.cs:
// mesh data (vertices, normals, uv, colours, triangles per submesh, bounds), property blocks, material textures and
// tags, light, reflection-probe and render settings, primitives, particle systems and gradients. They keep what is
// set on them and compute what the code reads back (bounds, triangles); nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1, ViaScripting = 2 }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, IndividualFaces = 1, NoTimeSlicing = 2 }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>Ambient light as spherical harmonics: only the constant (ambient) term is kept.</summary>
    public partial struct SphericalHarmonicsL2
    {
        public Color ambient { get; private set; }
        public void Clear() => ambient = Color.clear;
        public void AddAmbientLight(Color color) => ambient = new Color(ambient.r + color.r, ambient.g + color.g, ambient.b + color.b, 1f);
    }
}

namespace UnityEngine
{
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); if (other != null) foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    }

    public partial class Renderer
    {
        MaterialPropertyBlock block;
        Dictionary<int, MaterialPropertyBlock> slotBlocks;

        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            (block ??= new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            slotBlocks ??= new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null) { slotBlocks.Remove(materialIndex); return; }
            var b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
            slotBlocks[materialIndex] = b;
        }
    }

    public partial class SkinnedMeshRenderer
    {
        Mesh mesh;
        float[] weights = new float[0];

        public Mesh sharedMesh { get => mesh; set { mesh = value; weights = new float[value != null ? value.blendShapeCount : 0]; } }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < weights.Length ? weights[index] : 0f;
        /// <summary>
        /// Because blendShapeCount is always 0 in this stub, weights stays empty, so every set is
        /// dropped and every get gives 0, whereas Unity keeps a weight for each blend shape of the
        /// mesh.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) { if (index >= 0 && index < weights.Length) weights[index] = value; }
    }

    public partial class ParticleSystemRenderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public partial class Material
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        /// <summary>
        /// These always use _Color and _MainTex here, whereas Unity's color and mainTexture follow
        /// the shader's [MainColor] and [MainTexture] properties, such as _BaseColor and _BaseMap
        /// on the URP Lit shader, and fall back to these names only when those are absent.
        /// </summary>
        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor(Shader.PropertyToID("_Color"), value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetTexture(int nameID, Texture value) { var n = Shader.NameOf(nameID); if (n != null) textures[n] = value; }
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID) ?? "");
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) { var n = Shader.NameOf(nameID); if (n != null) SetFloat(n, value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public sealed partial class Shader
    {
        /// <summary>
        /// This is always true here, whereas Unity gives false for a shader the platform can't run.
        /// </summary>
        public bool isSupported => true;
    }

    public sealed partial class Mesh
    {
        List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<Color> cols = new List<Color>();
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get => verts.ToArray(); set => verts = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector3[] normals { get => norms.ToArray(); set => norms = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector2[] uv { get => uvs.ToArray(); set => uvs = new List<Vector2>(value ?? new Vector2[0]); }
        public Color[] colors { get => cols.ToArray(); set => cols = new List<Color>(value ?? new Color[0]); }
        public int[] triangles { get => GetTriangles(0); set => SetTriangles(value, 0); }
        public int vertexCount => verts.Count;
        public int subMeshCount => subMeshes.Count;
        public bool isReadable => true;
        public int blendShapeCount => 0;

        public void SetVertices(List<Vector3> inVertices) => verts = new List<Vector3>(inVertices);
        public void SetNormals(List<Vector3> inNormals) => norms = new List<Vector3>(inNormals);
        public void SetColors(List<Color> inColors) => cols = new List<Color>(inColors);
        /// <summary>
        /// UVs on any channel other than 0 are dropped in this stub, whereas Unity keeps channels 0
        /// to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUVs) { if (channel == 0) uvs = new List<Vector2>(inUVs); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        /// <summary>
        /// Nothing is checked here: a submesh index past the end grows the list, and indices
        /// outside the vertices or not in threes are stored as given, whereas Unity reports an
        /// error and doesn't set them.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = (int[])tris.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < subMeshes.Count ? (int[])subMeshes[submesh].Clone() : new int[0];
        /// <summary>
        /// This is always -1 here, since this stub's meshes have no blend shapes, whereas Unity
        /// gives the index of a named shape.
        /// </summary>
        public int GetBlendShapeIndex(string blendShapeName) => -1;

        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Both methods do nothing in this stub: tangents are not computed, and
        /// markNoLongerReadable leaves isReadable true, whereas Unity then drops the CPU copy so
        /// isReadable turns false.
        /// </summary>
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal override void AfterMemberwiseClone()
        {
            verts = new List<Vector3>(verts); norms = new List<Vector3>(norms); uvs = new List<Vector2>(uvs); cols = new List<Color>(cols);
            subMeshes = subMeshes.ConvertAll(t => (int[])t.Clone());
        }
    }

    public partial class Light
    {
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int renderingLayerMask { get; set; } = 1;
    }

    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public sealed partial class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public bool boxProjection { get; set; }
        public int importance { get; set; } = 1;
        public float blendDistance { get; set; } = 1f;
        public Vector3 size { get; set; } = new Vector3(10, 10, 10);
        public Vector3 center { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float shadowDistance { get; set; } = 100f;
        public Texture bakedTexture { get; set; }
        /// <summary>Rendering is not rebuilt: returns a render id, and the probe keeps no image.</summary>
        public int RenderProbe() => ++renders;
        int renders;
    }

    public sealed partial class GameObject
    {
        /// <summary>A primitive: a mesh of its shape's size (its vertices only), a renderer and a collider for the cube.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            Vector3 half = type == PrimitiveType.Quad ? new Vector3(.5f, .5f, 0f) : type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f)
                : type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(.5f, type == PrimitiveType.Capsule ? 1f : 1f, .5f) : new Vector3(.5f, .5f, .5f);
            mesh.SetVertices(new List<Vector3> { -half, half });
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            // Only the cube gets a collider in this stub, whereas Unity adds a fitting collider to
            // every primitive type.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            return go;
        }
    }

    // ---------------------------------------------------------------- particles and gradients

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }

    public partial struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public partial struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public partial class Gradient
    {
        GradientColorKey[] colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    /// <summary>Keeps its settings; no particle is simulated.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        internal sealed class Settings
        {
            public bool loop = true, prewarm, useUnscaledTime, noiseEnabled, colorEnabled, playing = true;
            public float duration = 5f, gravity, noiseStrength = 1f, noiseFrequency = 0.5f, noiseScroll;
            public MinMaxCurve lifetime = 5f, speed = 5f, size = 1f, rate = 10f;
            public MinMaxGradient startColor = Color.white, color = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemShapeType shape = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
        }

        readonly Settings s = new Settings();

        // The modules write through to the system, as Unity's module handles do.
        public partial struct MainModule
        {
            internal Settings s;
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.lifetime; set => s.lifetime = value; }
            public MinMaxCurve startSpeed { get => s.speed; set => s.speed = value; }
            public MinMaxCurve startSize { get => s.size; set => s.size = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
            /// <summary>
            /// The setter keeps only constantMax, so a random range set here reads back as a single
            /// constant, whereas Unity keeps the whole curve; the same holds for noise strength and
            /// scrollSpeed.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value.constantMax; }
        }

        public partial struct EmissionModule
        {
            internal Settings s;
            public MinMaxCurve rateOverTime { get => s.rate; set => s.rate = value; }
        }

        public partial struct ShapeModule
        {
            internal Settings s;
            public ParticleSystemShapeType shapeType { get => s.shape; set => s.shape = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
        }

        public partial struct NoiseModule
        {
            internal Settings s;
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value.constantMax; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScroll; set => s.noiseScroll = value.constantMax; }
        }

        public partial struct ColorOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public MainModule main => new MainModule { s = s };
        public EmissionModule emission => new EmissionModule { s = s };
        public ShapeModule shape => new ShapeModule { s = s };
        public NoiseModule noise => new NoiseModule { s = s };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = s };

        public void Play() => s.playing = true;
        /// <summary>
        /// Both arguments are ignored in this stub, and only the playing flag changes, whereas
        /// Unity also stops child systems on request and can clear live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => s.playing = false;
    }
}
