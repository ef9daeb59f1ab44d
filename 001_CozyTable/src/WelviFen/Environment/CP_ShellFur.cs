/*
 * Fakes fur by stacking copies of the source mesh as child objects. Each copy has its own copy of
 * furMaterial with _ShellH set from its layer index and _FurLength from furLength. Shells are
 * built on enable and destroyed on disable, and the list holds the objects it owns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelviFen.Environment
{
    public class CP_ShellFur : MonoBehaviour
    {
        [Range(2, 16)] public int shells = 8;
        public float furLength = 0.014f;
        public MeshRenderer source;
        public Material furMaterial;

        readonly List<GameObject> _shells = new List<GameObject>();

        public int ShellCount => _shells.Count;

        void OnEnable() { Build(); }
        void OnDisable() { Clear(); }

        void Clear()
        {
            // Entries already destroyed elsewhere are skipped.
            foreach (var go in _shells)
                if (go) Destroy(go);
            _shells.Clear();
        }

        void Build()
        {
            Clear();
            // No shells are built without both a source renderer and a fur material.
            if (!source || !furMaterial) return;
            var src = source.GetComponent<MeshFilter>();
            var mesh = src.sharedMesh;

            // Starting at 1 gives heights from 1/shells up to 1: with 8 shells, 0.125 to 1.
            for (int i = 1; i <= shells; i++)
            {
                var go = new GameObject("FurShell_" + i);
                // The shells are not saved with the scene and exist only while the component is
                // enabled.
                go.hideFlags = HideFlags.DontSave;
                go.transform.SetParent(source.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                var m = new Material(furMaterial);
                m.name = furMaterial.name + "_" + i;
                m.SetFloat("_ShellH", (float)i / shells);
                m.SetFloat("_FurLength", furLength);
                // Queues run from 2451 to 2450+shells, so outer shells draw after inner ones.
                m.renderQueue = 2450 + i;
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // The shells reuse the source's lightmap slot and offset so they pick up the same
                // baked lighting.
                r.lightmapIndex = source.lightmapIndex;
                r.lightmapScaleOffset = source.lightmapScaleOffset;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                _shells.Add(go);
            }
        }
    }
}
