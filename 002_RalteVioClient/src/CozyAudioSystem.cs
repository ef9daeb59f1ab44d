using System.Collections.Generic;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Звук игры: то, что слышит CozySound. Звуки по id из манифеста (CozyAudioBank), клипы из библиотеки
    /// (CozyAudioLibrary); разовые — из пула источников, петли — по ключу, музыка и фон — по треку, который
    /// выбирает CozyAudioDirector. Громкость — из настроек (музыка / эффекты, общая — у AudioListener).
    /// </summary>
    public sealed class CozyAudioSystem : MonoBehaviour, CozySound.IBackend
    {
        public const int PoolSize = 16;

        private readonly Dictionary<string, CozySoundDef> defs = new Dictionary<string, CozySoundDef>();
        private readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        private readonly List<AudioSource> pool = new List<AudioSource>();
        private readonly Dictionary<AudioSource, string> playing = new Dictionary<AudioSource, string>();
        private readonly Dictionary<string, AudioSource> loops = new Dictionary<string, AudioSource>();
        private readonly HashSet<string> reported = new HashSet<string>();
        private CozyAudioLibrary library;
        private CozyAudioDirector director;
        private AudioSource music, ambience;
        private string musicId, ambienceId;

        /// <summary>
        /// Starts with the first scene, as the mirrors do; a process without a player (batch mode) has nothing to hear.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Application.isBatchMode || FindAnyObjectByType<CozyAudioSystem>() != null) return;
            var host = new GameObject("CozyAudio");
            DontDestroyOnLoad(host);
            host.AddComponent<CozyAudioSystem>();
        }

        private void Awake()
        {
            CozyAudioBank bank = CozyAudioBank.Load(out string error);
            if (bank == null) Debug.LogWarning("[Cozy] audio: " + error + " — звуков не будет");
            else foreach (CozySoundDef def in bank.Sounds) if (!string.IsNullOrEmpty(def.Id)) defs[def.Id] = def;
            library = CozyAudioLibrary.Load();
            if (library == null) Debug.LogWarning("[Cozy] audio: нет " + CozyAudioLibrary.ResourcePath + " — звуки без клипов");
            music = NewSource("Music", true);
            ambience = NewSource("Ambience", true);
            CozySound.Backend = this;
            director = gameObject.AddComponent<CozyAudioDirector>();
            director.Bind(this);
            Debug.Log("[Cozy] audio: " + defs.Count + " sounds");
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(CozySound.Backend, this)) CozySound.Backend = null;
        }

        private AudioSource NewSource(string name, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            return source;
        }

        /// <summary>The definition of a sound id; an unknown id is reported once.</summary>
        private CozySoundDef Def(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (defs.TryGetValue(id, out CozySoundDef def)) return def;
            if (reported.Add(id)) Debug.LogWarning("[Cozy] audio: нет звука " + id + " в " + CozyAudioBank.ResourcePath);
            return null;
        }

        /// <summary>One of the sound's files at random; null without a library or that clip.</summary>
        private AudioClip Clip(CozySoundDef def)
        {
            if (library == null || def.Files == null || def.Files.Count == 0) return null;
            string file = def.Files[Random.Range(0, def.Files.Count)];
            return library.Find(System.IO.Path.ChangeExtension(file, null));
        }

        /// <summary>Music and ambience by the music level; the other categories by the effects level.</summary>
        private static float CategoryVolume(CozySoundDef def)
        {
            return def.Category == CozyAudioBank.CategoryMusic || def.Category == CozyAudioBank.CategoryAmbience
                ? GameSettings.MusicVolume : GameSettings.EffectsVolume;
        }

        /// <summary>Pitch in the bank is a random spread around 1 (0: none).</summary>
        private static float Pitch(CozySoundDef def) => 1f + (def.Pitch > 0f ? Random.Range(-def.Pitch, def.Pitch) : 0f);

        private static void Place(AudioSource source, CozySoundDef def, Vector3 position, bool spatial)
        {
            bool inSpace = spatial && def.Spatial;
            source.spatialBlend = inSpace ? 1f : 0f;
            source.minDistance = def.MinDistance;
            source.maxDistance = def.MaxDistance;
            source.rolloffMode = AudioRolloffMode.Linear;
            if (inSpace) source.transform.position = position;
        }

        // ------------------------------------------------------------------ CozySound.IBackend

        public void Play(string id, Vector3 position, bool spatial, float volume)
        {
            CozySoundDef def = Def(id);
            if (def == null) return;
            // Within the cooldown a repeat is dropped, and so is one past the sound's instance limit.
            float now = Time.unscaledTime;
            if (lastPlayed.TryGetValue(id, out float last) && now - last < def.Cooldown) return;
            int instances = 0;
            foreach (var pair in playing) if (pair.Value == id && pair.Key.isPlaying) instances++;
            if (instances >= Mathf.Max(1, def.MaxInstances)) return;
            AudioClip clip = Clip(def);
            if (clip == null) return;
            AudioSource source = FreeSource();
            if (source == null) return;
            lastPlayed[id] = now;
            playing[source] = id;
            source.clip = clip;
            source.loop = false;
            source.volume = def.Volume * volume * CategoryVolume(def);
            source.pitch = Pitch(def);
            Place(source, def, position, spatial);
            source.Play();
        }

        private AudioSource FreeSource()
        {
            foreach (AudioSource source in pool) if (!source.isPlaying) return source;
            if (pool.Count >= PoolSize) return null;
            AudioSource added = NewSource("Sfx_" + pool.Count, false);
            pool.Add(added);
            return added;
        }

        public void Loop(string key, string id, Vector3 position, bool play)
        {
            if (string.IsNullOrEmpty(key)) return;
            loops.TryGetValue(key, out AudioSource source);
            if (!play)
            {
                if (source == null) return;
                loops.Remove(key);
                Destroy(source.gameObject);
                return;
            }
            CozySoundDef def = Def(id);
            if (def == null) return;
            if (source == null)
            {
                AudioClip clip = Clip(def);
                if (clip == null) return;
                source = NewSource("Loop_" + key, true);
                source.clip = clip;
                source.volume = def.Volume * CategoryVolume(def);
                source.pitch = Pitch(def);
                loops[key] = source;
                Place(source, def, position, true);
                source.Play();
                return;
            }
            Place(source, def, position, true);
        }

        /// <summary>A track chosen by hand (null returns to the automatic one).</summary>
        public void Music(string id) => director.SetManualMusic(id);

        public void Ambience(string id) => director.SetManualAmbience(id);

        // ------------------------------------------------------------------ driven by CozyAudioDirector

        public void StopAllLoops()
        {
            foreach (AudioSource source in loops.Values) if (source != null) Destroy(source.gameObject);
            loops.Clear();
        }

        /// <summary>The background music; null is silence. The same track again keeps playing where it is.</summary>
        public void SetMusicTrack(string id) => SetTrack(music, ref musicId, id);

        public void SetAmbienceTrack(string id) => SetTrack(ambience, ref ambienceId, id);

        private void SetTrack(AudioSource source, ref string current, string id)
        {
            if (id == current) return;
            current = id;
            source.Stop();
            Debug.Log("[Cozy] audio: " + source.name.ToLowerInvariant() + " " + (id ?? "-"));
            CozySoundDef def = Def(id);
            source.clip = def != null ? Clip(def) : null;
            if (source.clip == null) return;
            source.volume = def.Volume * CategoryVolume(def);
            source.Play();
        }

        private void Update()
        {
            // The music and effects levels may change in the settings at any time.
            if (musicId != null && defs.TryGetValue(musicId, out CozySoundDef m)) music.volume = m.Volume * CategoryVolume(m);
            if (ambienceId != null && defs.TryGetValue(ambienceId, out CozySoundDef a)) ambience.volume = a.Volume * CategoryVolume(a);
        }
    }
}
