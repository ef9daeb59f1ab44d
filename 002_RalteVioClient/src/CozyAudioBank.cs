/*
 * Loads the audio manifest from Resources and reads it into a list of sound definitions. Each
 * definition gives a sound id, the files behind it and its playback settings. Load returns either
 * a bank whose Sounds list is not null, or null together with an error text. Any field the JSON
 * leaves out keeps its initializer default from CozySoundDef.
 */
using System;
using System.Collections.Generic;
using RalteVio.Shared;
using Newtonsoft.Json;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Манифест аудио — <c>Resources/RalteVio/Audio/audio_bank.json</c>.
    /// Звук задаётся по <c>id</c>, файлы — из <c>files</c>.
    /// </summary>
    public sealed class CozyAudioBank
    {
        /// <summary>
        /// No extension, because Resources.Load takes paths without one.
        /// </summary>
        public const string ResourcePath = "RalteVio/Audio/audio_bank";

        public const string CategoryMusic = "music";
        public const string CategorySfx = "sfx";
        public const string CategoryUi = "ui";
        public const string CategoryAmbience = "ambience";

        [JsonProperty("version")]
        public int Version;

        [JsonProperty("root")]
        public string Root;

        [JsonProperty("sounds")]
        public List<CozySoundDef> Sounds = new List<CozySoundDef>();

        /// <summary>
        /// null + внятная <paramref name="error"/> — когда манифест не загрузился или не прочитался.
        /// </summary>
        public static CozyAudioBank Load(out string error)
        {
            error = null;
            TextAsset asset = null;
            try
            {
                asset = Resources.Load<TextAsset>(ResourcePath);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (asset == null)
            {
                // Keeps the exception message if Resources.Load threw; otherwise reports that the
                // asset is missing.
                error = error ?? "нет Resources/RalteVio/Audio/audio_bank.json";
                return null;
            }

            CozyAudioBank bank = CozyJson.TryDeserialize<CozyAudioBank>(asset.text);
            // An explicit "sounds": null in the JSON replaces the empty-list initializer, so a
            // parsed bank can still have a null list; callers can rely on Sounds being non-null.
            if (bank == null || bank.Sounds == null)
            {
                error = "audio_bank.json не прочитан";
                return null;
            }

            return bank;
        }
    }

    public sealed class CozySoundDef
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("category")]
        public string Category = CozyAudioBank.CategorySfx;

        [JsonProperty("files")]
        public List<string> Files = new List<string>();

        [JsonProperty("volume")]
        public float Volume = 1f;

        [JsonProperty("pitch")]
        public float Pitch;

        [JsonProperty("min_distance")]
        public float MinDistance = 1f;

        [JsonProperty("max_distance")]
        public float MaxDistance = 15f;

        [JsonProperty("loop")]
        public bool Loop;

        [JsonProperty("max_instances")]
        public int MaxInstances = 4;

        [JsonProperty("cooldown")]
        public float Cooldown = 0.05f;

        [JsonProperty("spatial")]
        public bool Spatial;
    }
}
