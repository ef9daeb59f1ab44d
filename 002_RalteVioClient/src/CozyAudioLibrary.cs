/*
 * Holds a Resources asset that maps relative clip paths to AudioClips. Find builds a
 * case-insensitive dictionary from the entries on its first call and answers every later lookup
 * from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Установленные клипы: путь → клип. Лежит в Resources, поиск по пути
    /// без учёта регистра. Путь — от <c>Assets/RalteVio/Audio</c>, без расширения.
    /// </summary>
    public sealed class CozyAudioLibrary : ScriptableObject
    {
        public const string ResourcePath = "RalteVio/Audio/CozyAudioLibrary";

        [Serializable]
        public sealed class Entry
        {
            [Tooltip("Путь относительно Assets/RalteVio/Audio без расширения: UI/ui_click_01")]
            public string path;
            public AudioClip clip;
        }

        public List<Entry> entries = new List<Entry>();

        private Dictionary<string, AudioClip> map;

        public AudioClip Find(string path)
        {
            if (map == null)
            {
                // Built only once, so changes to entries after the first Find are not seen.
                // Entries without a path or clip are skipped, and a later duplicate path (ignoring
                // case) overwrites an earlier one.
                map = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
                foreach (Entry e in entries)
                    if (e != null && !string.IsNullOrEmpty(e.path) && e.clip != null)
                        map[e.path] = e.clip;
            }
            // A null path returns null instead of reaching TryGetValue, which would throw on a
            // null key.
            return path != null && map.TryGetValue(path, out AudioClip clip) ? clip : null;
        }

        public static CozyAudioLibrary Load()
        {
            try
            {
                // Null when the asset is absent or loading throws.
                return Resources.Load<CozyAudioLibrary>(ResourcePath);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
