/*
 * Builds the client's launch options once, on first read, from the command-line arguments and an
 * optional raltevio.json one level above Application.dataPath, then runs the backend address
 * through ReleaseConfig. ProfileDirectory reads those options to pick a per-profile folder under
 * persistentDataPath. Reset drops the cached options so the next read loads them again.
 */
using System;
using System.IO;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Настройки запуска клиента: аргументы командной строки и файл «raltevio.json» рядом с exe.
    /// Профили — подпапки persistentDataPath.
    /// </summary>
    public static class AppLaunch
    {
        /// <summary>
        /// Cached result of Load. It is null until Options is first read, and again after Reset.
        /// </summary>
        private static LaunchOptions options;

        public const bool IsReleaseBuild = true;

        public static LaunchOptions Options
        {
            get
            {
                if (options == null) options = Load();
                return options;
            }
        }

        /// <summary>
        /// In a desktop player, dataPath is the data folder next to the executable, so ".." puts
        /// the file beside the exe.
        /// </summary>
        public static string ConfigFilePath =>
            Path.GetFullPath(Path.Combine(Application.dataPath, "..", "raltevio.json"));

        public static string ProfileDirectory
        {
            get
            {
                // Gives persistentDataPath/profiles/<Profile>. The first read here also triggers
                // Load through Options.
                var dir = Path.Combine(Path.Combine(Application.persistentDataPath, "profiles"), Options.Profile);
                try
                {
                    // CreateDirectory does nothing when the folder already exists. If creation
                    // fails, the path is still returned.
                    Directory.CreateDirectory(dir);
                }
                catch (Exception error)
                {
                    Debug.LogWarning("[Cozy] Не удалось создать папку профиля: " + error.Message);
                }
                return dir;
            }
        }

        public static LaunchOptions Load()
        {
            // Stays null when the file is missing or unreadable. Parse then gets only the
            // command-line arguments.
            string text = null;
            var path = ConfigFilePath;
            try
            {
                if (File.Exists(path))
                    text = File.ReadAllText(path);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Cozy] Не удалось прочитать " + path + ": " + error.Message);
            }

            // GetCommandLineArgs includes the executable path as its first element.
            var result = LaunchOptions.Parse(Environment.GetCommandLineArgs(), text);
            foreach (var warning in result.Warnings) Debug.LogWarning("[Cozy] " + warning);
            result.BackendUrl = ReleaseConfig.ResolveClientBackend(result.BackendUrl, IsReleaseBuild);
            Debug.Log($"[Cozy] launch profile={result.Profile} backend={(result.HasBackend ? result.BackendUrl : "-")} " +
                      $"server={(result.HasDirectServer ? result.ServerAddress + ":" + result.ServerPort : "-")}");
            return result;
        }

        /// <summary>Пересчитать настройки заново при следующем обращении.</summary>
        public static void Reset()
        {
            options = null;
        }
    }
}
