/*
 * Builds a cached table of animation clip data (frame count, loop flag, category, pair distance,
 * contact frame) keyed by clip name. On first access, the Table getter loads the resource text and
 * hands it to Parse, which seeds entries from defaultFrames and merges manifest entries over them.
 * Reset swaps in a table parsed from a given string, or clears the cache with null so the next
 * access reloads the resource. TryGet, Seconds, PairSeconds and PairDistance all read through that
 * cache, and the pair methods combine a PairKind's two role clips.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RalteVio.Net
{
    // Frame counts for the cozy animation clips, read once from Resources/RalteVio/Social/social_clips.
    // Missing file or missing clip falls back to the built-in defaults below, so play never depends
    // on the manifest existing.
    public static class SocialClipTable
    {
        public struct ClipInfo
        {
            public string Clip;
            public int Frames;       // 0 = unknown, use the caller's fallback duration
            public bool Loop;
            public string Category;  // "dance" / "pair" / "reaction" / "bed" / "locomotion"
            public float PairDistance; // required characters distance for pair clips; 0 = unknown
            public int ContactFrame; // frame of pair contact (hug touch, high five); 0 = unknown
            /// <summary>
            /// Frames divided by Fps, so 75 frames give 2.5 s; zero or negative frames give 0.
            /// </summary>
            public float Seconds => Frames <= 0 ? 0f : Frames / Fps;
        }

        public const string ResourcePath = "RalteVio/Social/social_clips";
        public const float Fps = 30f;

        /// <summary>
        /// Null means not loaded yet; the table is static and shared by every caller.
        /// </summary>
        static Dictionary<string, ClipInfo> table;

        /// <summary>
        /// Only frame counts are stored here; loop flag and category for these names come from
        /// IsDefaultLoop and DefaultCategory.
        /// </summary>
        static readonly Dictionary<string, int> defaultFrames = new Dictionary<string, int>
        {
            { "AN_Wave", 60 }, { "AN_Laugh", 75 }, { "AN_Clap", 75 },
            { "AN_Shrug", 54 }, { "AN_BlowKiss", 66 }, { "AN_Surprise", 54 },
            { "AN_Dance_01", 180 }, { "AN_Dance_02", 180 }, { "AN_Dance_03", 180 },
            { "AN_Hug_A", 90 }, { "AN_Hug_B", 90 },
            { "AN_HighFive_A", 60 }, { "AN_HighFive_B", 60 },
            { "AN_Handshake_A", 75 }, { "AN_Handshake_B", 75 },
            { "AN_Bed_LieDown", 60 }, { "AN_Bed_LieIdle", 120 }, { "AN_Bed_GetUp", 54 },
            { "AN_Jump_Start", 8 }, { "AN_Jump_Air", 20 }, { "AN_Jump_Land", 10 },
        };

        static Dictionary<string, ClipInfo> Table
        {
            get
            {
                // A missing or unreadable resource still caches a defaults-only table, so loading
                // is not retried until Reset sets this back to null.
                if (table == null)
                {
                    string text = null;
                    try
                    {
                        var asset = Resources.Load<TextAsset>(ResourcePath);
                        if (asset != null) text = asset.text;
                    }
                    catch (Exception) { }
                    table = Parse(text);
                }
                return table;
            }
        }

        /// <summary>
        /// Passing null clears the cache so the next access reloads the resource; any other string,
        /// even an empty one, is parsed at once.
        /// </summary>
        public static void Reset(string json) => table = json == null ? null : Parse(json);

        // Builtin defaults first; manifest entries override by name. Malformed entries are skipped.
        public static Dictionary<string, ClipInfo> Parse(string json)
        {
            var result = new Dictionary<string, ClipInfo>();
            foreach (var kv in defaultFrames)
            {
                result[kv.Key] = new ClipInfo
                {
                    Clip = kv.Key,
                    Frames = kv.Value,
                    Loop = IsDefaultLoop(kv.Key),
                    Category = DefaultCategory(kv.Key),
                };
            }
            if (string.IsNullOrEmpty(json)) return result;

            JArray clips = null;
            try
            {
                JToken root = JToken.Parse(json);
                // Accepts either a bare array or an object holding a "clips" array; any other
                // shape leaves clips null and the defaults stand.
                clips = root as JArray ?? (root as JObject)?["clips"] as JArray;
            }
            catch (Exception) { return result; }
            if (clips == null) return result;

            foreach (var token in clips)
            {
                if (!(token is JObject obj)) continue;
                string name = (string)obj["clip"];
                if (string.IsNullOrEmpty(name)) continue;
                // A name with no default gets a new entry with Frames 0, and loop flag and
                // category taken from its name.
                if (!result.TryGetValue(name, out var info))
                    info = new ClipInfo { Clip = name, Loop = IsDefaultLoop(name), Category = DefaultCategory(name) };
                // Each field is only overwritten when present with a usable token type; otherwise
                // the default or earlier value stays. A name repeated in the manifest has each
                // later entry applied on top of the earlier ones.
                info.Frames = ReadInt(obj["frames"], info.Frames);
                var loopToken = obj["loop"];
                if (loopToken != null && loopToken.Type == JTokenType.Boolean) info.Loop = (bool)loopToken;
                var cat = obj["category"];
                if (cat != null && cat.Type == JTokenType.String) info.Category = (string)cat;
                info.PairDistance = ReadFloat(obj["pair_distance"], info.PairDistance);
                info.ContactFrame = ReadInt(obj["contact_frame"], info.ContactFrame);
                result[name] = info;
            }
            return result;
        }

        static int ReadInt(JToken token, int fallback)
        {
            if (token == null) return fallback;
            if (token.Type == JTokenType.Integer) return (int)token;
            // Fractional frame counts are rounded, so 59.7 becomes 60.
            if (token.Type == JTokenType.Float) return Mathf.RoundToInt((float)token);
            return fallback;
        }

        static float ReadFloat(JToken token, float fallback)
        {
            if (token == null) return fallback;
            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) return (float)token;
            return fallback;
        }

        static bool IsDefaultLoop(string clip) =>
            clip.StartsWith("AN_Dance_") || clip == "AN_Bed_LieIdle" || clip == "AN_Jump_Air";

        /// <summary>
        /// Prefix checks run before the suffix check, so a name such as AN_Bed_X_A counts as "bed",
        /// not "pair".
        /// </summary>
        static string DefaultCategory(string clip)
        {
            if (clip.StartsWith("AN_Dance_")) return "dance";
            if (clip.StartsWith("AN_Bed_")) return "bed";
            if (clip.StartsWith("AN_Jump_")) return "locomotion";
            // pair clips carry an _A/_B role suffix
            if (clip.EndsWith("_A") || clip.EndsWith("_B")) return "pair";
            // Names matching no rule, such as AN_Wave, fall to "reaction".
            return "reaction";
        }

        public static bool TryGet(string clip, out ClipInfo info)
        {
            // Guarded because a Dictionary lookup with a null key throws.
            if (clip == null) { info = default; return false; }
            return Table.TryGetValue(clip, out info);
        }

        // Manifest frames converted to seconds; missing or zero frames fall back to `fallback`.
        public static float Seconds(string clip, float fallback)
        {
            if (!TryGet(clip, out var info) || info.Frames <= 0) return fallback;
            return info.Seconds;
        }

        public static float PairSeconds(PairKind kind)
        {
            float fallback = PairActions.DefaultDuration(kind);
            // Takes the longer of the two role clips, each falling back separately: if the A clip
            // has 90 frames (3 s) and the B clip has none, the result is the larger of 3 s and the
            // kind's default duration.
            return Mathf.Max(Seconds(PairActions.ClipA(kind), fallback), Seconds(PairActions.ClipB(kind), fallback));
        }

        public static float PairDistance(PairKind kind)
        {
            // Values of 0.05 or less count as unknown; the A clip's distance wins over the B
            // clip's.
            if (TryGet(PairActions.ClipA(kind), out var info) && info.PairDistance > 0.05f) return info.PairDistance;
            if (TryGet(PairActions.ClipB(kind), out info) && info.PairDistance > 0.05f) return info.PairDistance;
            return PairActions.DefaultDistance(kind);
        }
    }
}
