// Stand-in for Unity's engine: the rendering members the network layer (003) calls beyond those in
// stubs/Unity/Rendering. Materials keep keywords and colours, renderers their material arrays; bounds come from the
// mesh (or a skinned renderer's local bounds) placed by the transform. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Color
    {
        public float maxColorComponent => Mathf.Max(Mathf.Max(r, g), b);
    }

    public enum MaterialGlobalIlluminationFlags { EmissiveIsBlack = 4 }

    public sealed partial class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();

        /// <summary>One id per property name, the same for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
            return id;
        }

        internal static string NameOf(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : null;
    }

    public partial class Material
    {
        HashSet<string> keywords = new HashSet<string>();
        Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        /// <summary>True once the property has been given a value (shaders define none here).</summary>
        public bool HasProperty(int nameID)
        {
            string n = Shader.NameOf(nameID);
            return n != null && (colors.ContainsKey(n) || floats.ContainsKey(n));
        }

        public Color GetColor(int nameID) => colors.TryGetValue(Shader.NameOf(nameID) ?? string.Empty, out var c) ? c : default;
        public void SetColor(int nameID, Color value) { string n = Shader.NameOf(nameID); if (n != null) colors[n] = value; }
    }

    public sealed partial class Mesh
    {
        public Bounds bounds { get; set; }
    }

    public partial class Renderer
    {
        Material[] materials;

        /// <summary>All material slots; the first is sharedMaterial.</summary>
        public Material[] sharedMaterials
        {
            get
            {
                if (materials == null || materials.Length == 0 || materials[0] != sharedMaterial)
                    materials = sharedMaterial != null ? new[] { sharedMaterial } : new Material[0];
                return (Material[])materials.Clone();
            }
            set
            {
                materials = value != null ? (Material[])value.Clone() : new Material[0];
                sharedMaterial = materials.Length > 0 ? materials[0] : null;
            }
        }

        internal virtual Bounds LocalBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            }
        }

        /// <summary>World-space box around the local bounds as the transform places them.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 e = local.extents;
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    Vector3 p = transform.TransformPoint(corner);
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBounds => localBounds;
    }

    public partial class ParticleSystemRenderer : Renderer { }
}
