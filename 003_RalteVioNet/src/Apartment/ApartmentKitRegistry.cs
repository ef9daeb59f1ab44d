/*
 * Catalog asset that maps string ids to wall and floor materials and to kit prefabs, together with
 * per-prefab opening size, category and light settings. The asset is fetched once from Resources
 * through Load and cached in static fields; FindMaterial and FindPrefab then do linear scans over
 * the inspector lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Net.Apartment
{
    /// <summary>
    /// Каталог материалов и мебели: id → ассет
    /// в инспекторе (RalteVio/ApartmentKit/ApartmentKitRegistry.asset).
    /// </summary>
    [CreateAssetMenu(menuName = "RalteVio/Apartment Kit Registry", fileName = "ApartmentKitRegistry")]
    public sealed class ApartmentKitRegistry : ScriptableObject
    {
        /// <summary>
        /// Path is relative to a Resources folder and has no extension, as Resources.Load requires.
        /// </summary>
        public const string ResourcePath = "RalteVio/ApartmentKit/ApartmentKitRegistry";

        public List<MaterialEntry> materials = new List<MaterialEntry>();
        public List<PrefabEntry>   prefabs   = new List<PrefabEntry>();

        [Tooltip("Прозрачные копии материалов стен — держат варианты шейдера в сборке (полупрозрачные стены камеры).")]
        public List<Material> fadeVariantKeepers = new List<Material>();

        [System.Serializable]
        public sealed class MaterialEntry
        {
            public string id;
            public Material material;
            [Tooltip("Сколько метров покрывает одна копия текстуры (UV стен и пола — в метрах).")]
            public float tilingMeters = 1f;
        }

        [System.Serializable]
        public sealed class PrefabEntry
        {
            public string id;
            public GameObject prefab;
            [Tooltip("Номинальная ширина/высота проёма префаба, м (kit.json opening; 0 — не масштабировать под проём).")]
            public float width;
            public float height;
            [Tooltip("kit.json category: door / window / light / plinth.")]
            public string category;

            [Header("Свет светильника (kit.json light)")]
            public bool hasLight;
            [Tooltip("Точка источника относительно опоры светильника (с учётом yaw).")]
            public Vector3 lightOffset;
            public Color lightColor = new Color(1f, 0.86f, 0.72f);
            public float lightIntensity = 1.2f;
            public float lightRange = 5f;
        }

        /// <summary>
        /// Returns the first entry whose id matches exactly (case-sensitive) and whose material is
        /// assigned. An entry with a null material is skipped, so a later entry with the same id
        /// can still match. Returns null for a null or empty id, or when nothing matches.
        /// </summary>
        public MaterialEntry FindMaterial(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < materials.Count; i++)
            {
                var m = materials[i];
                if (m != null && m.id == id && m.material != null) return m;
            }
            return null;
        }

        /// <summary>
        /// Same rules as FindMaterial: the first entry with a matching id and an assigned prefab
        /// wins, otherwise null.
        /// </summary>
        public PrefabEntry FindPrefab(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < prefabs.Count; i++)
            {
                var p = prefabs[i];
                if (p != null && p.id == id && p.prefab != null) return p;
            }
            return null;
        }

        static ApartmentKitRegistry cached;
        static bool loaded;

        public static ApartmentKitRegistry Load()
        {
            if (!loaded)
            {
                // The flag is set before loading, so if the asset is missing, the null result is
                // cached and Resources.Load is not called again.
                loaded = true;
                cached = Resources.Load<ApartmentKitRegistry>(ResourcePath);
            }
            return cached;
        }
    }
}
