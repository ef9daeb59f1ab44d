/*
 * Stores a character's appearance as one JSON file in a directory the caller chooses, and builds a
 * text key for comparing two appearances. Load and Save catch every exception and only log a
 * warning, so callers never see a failure. Load returns null when the file is missing or cannot be
 * read. Save fills in defaults through AppearanceCatalog before writing the whole object.
 */
using System;
using System.IO;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Внешность персонажа на этом устройстве: <c>appearance.json</c> в заданной папке.
    /// </summary>
    public static class AppearanceCache
    {
        public const string FileName = "appearance.json";

        static string PathIn(string directory)
        {
            return Path.Combine(directory, FileName);
        }

        /// <summary>
        /// null — файла нет или он не прочитан. Иначе dto из файла.
        /// </summary>
        public static AppearanceDto Load(string directory)
        {
            try
            {
                string path = PathIn(directory);
                if (File.Exists(path))
                {
                    // An exception from reading or deserializing is caught below and makes Load
                    // return null.
                    return CozyJson.TryDeserialize<AppearanceDto>(File.ReadAllText(path));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Cozy] " + FileName + " не прочитан: " + e.Message);
            }
            return null;
        }

        /// <summary>Нормализует и пишет весь набор полей.</summary>
        public static void Save(string directory, AppearanceDto dto)
        {
            // A null dto writes nothing, so any existing file stays as it is.
            if (dto == null)
            {
                return;
            }
            try
            {
                // Defaults are applied before serializing, so the file always holds a complete set
                // of fields.
                string json = CozyJson.Serialize(AppearanceCatalog.WithDefaults(dto));
                File.WriteAllText(PathIn(directory), json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Cozy] " + FileName + " не сохранён: " + e.Message);
            }
        }

        /// Стабильная строка набора полей: сравнивать состояния целиком.
        public static string Key(AppearanceDto d)
        {
            if (d == null)
            {
                // Null maps to the empty string, so two null appearances give equal keys.
                return string.Empty;
            }
            // Fields are joined with "|" in a fixed order, and accessories are joined with commas.
            // Accessory order therefore changes the key: ["a","b"] gives "a,b", not "b,a". A null
            // accessory list and an empty one give the same segment.
            return d.Body + "|" + d.Skin + "|" + d.Hair + "|" + d.HairColor + "|"
                + d.Top + "|" + d.Bottom + "|" + d.Shoes + "|"
                + (d.Accessories != null ? string.Join(",", d.Accessories) : string.Empty) + "|"
                + d.Head + "|" + d.Face + "|" + d.Eyes + "|"
                + d.TopColor + "|" + d.BottomColor + "|" + d.ShoesColor;
        }
    }
}
