/*
 * Loads, clamps, saves and applies the user's graphics, display, audio and camera settings.
 * SettingsData holds the values under their JSON names. GameSettings keeps one shared instance in
 * current: Load sets it from the profile's file, and Apply sets it from a clamped copy of the
 * caller's data. Both Apply and ApplyOnStartup push the values to Unity's quality level, frame
 * rate, render pipeline asset, screen and AudioListener, then raise Changed. Load has to run
 * first: until then the file path is null, Save and ReadFile do nothing, and ApplyOnStartup
 * applies the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RalteVio.Shared;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>
    /// Пользовательские настройки графики, звука и управления в profile-dir/settings.json.
    /// Поля сериализуются под именами из JsonProperty.
    /// </summary>
    public sealed class SettingsData
    {
        /// <summary>0 = LOW (уровень качества 0), 1 = MEDIUM (тени ≤25, MSAA ≤2), 2 = HIGH.</summary>
        public const int QualityLow = 0;
        public const int QualityMedium = 1;
        public const int QualityHigh = 2;

        public const int WindowWindowed = 0;
        public const int WindowFullscreen = 1;
        public const int WindowBorderless = 2; // = FullScreenMode.FullScreenWindow

        [JsonProperty("version")] public int Version = 1;

        [JsonProperty("quality")] public int Quality = QualityHigh;

        /// <summary>-1 = не менять, 0 = окно, 1 = эксклюзивный полноэкранный режим,
        /// 2 = без рамки (FullScreenWindow).</summary>
        [JsonProperty("window_mode")] public int WindowMode = -1;

        [JsonProperty("width")] public int Width;   // 0 = текущее разрешение
        /// <summary>
        /// Width and Height must both be above 0 for ApplyDisplay to use them; otherwise the
        /// current window size is kept.
        /// </summary>
        [JsonProperty("height")] public int Height;

        [JsonProperty("vsync")] public bool VSync = true;

        /// <summary>Лимит fps при выключенном vsync, иначе игнорируется. Разрешённые: 0 (без лимита), 30, 60, 120.</summary>
        [JsonProperty("fps_limit")] public int FpsLimit = 60;

        [JsonProperty("render_scale")] public float RenderScale = 1.0f;

        /// <summary>Множитель базовой чувствительности камеры (BaseCameraSensitivity = 0.15).</summary>
        [JsonProperty("mouse_sensitivity")] public float MouseSensitivity = 1.0f;

        [JsonProperty("invert_y")] public bool InvertY;

        [JsonProperty("camera_first_person")] public bool FirstPersonCamera;

        [JsonProperty("volume_master")] public float MasterVolume = 1.0f;
        [JsonProperty("volume_music")] public float MusicVolume = 0.8f;
        [JsonProperty("volume_effects")] public float EffectsVolume = 1.0f;

        [JsonProperty("mirrors")] public bool Mirrors = true;
        [JsonProperty("chat_bubbles")] public bool ChatBubbles = true;
        [JsonProperty("chat_filter")] public bool ChatFilter = true;
        [JsonProperty("chat_font_size")] public int ChatFontSize = 1;

        public SettingsData Clone()
        {
            // A shallow copy is enough here, because every field is an int, bool or float, so the
            // copy shares nothing with the source.
            return (SettingsData)MemberwiseClone();
        }

        public void Clamp()
        {
            Quality = Mathf.Clamp(Quality, QualityLow, QualityHigh);
            // An unknown mode falls back to -1 ("leave the screen alone"). For example, 5 becomes
            // -1.
            if (WindowMode < -1 || WindowMode > WindowBorderless) WindowMode = -1;
            // Any limit outside the allowed set becomes 60. For example, 45 becomes 60.
            if (FpsLimit != 0 && FpsLimit != 30 && FpsLimit != 60 && FpsLimit != 120) FpsLimit = 60;
            // A non-positive value is first replaced by 1 and then clamped. So 0 gives 1, 0.3
            // gives 0.5 and 2 gives 1.
            RenderScale = Mathf.Clamp(RenderScale <= 0f ? 1f : RenderScale, 0.5f, 1f);
            // -1 gives 1, 0.1 gives 0.2 and 5 gives 3.
            MouseSensitivity = Mathf.Clamp(MouseSensitivity <= 0f ? 1f : MouseSensitivity, 0.2f, 3f);
            MasterVolume = Mathf.Clamp01(MasterVolume);
            MusicVolume = Mathf.Clamp01(MusicVolume);
            EffectsVolume = Mathf.Clamp01(EffectsVolume);
            // One negative dimension resets both, so the pair stays consistent.
            if (Width < 0 || Height < 0) { Width = 0; Height = 0; }
        }
    }

    /// <summary>
    /// settings.json в каталоге профиля. Файл необязателен, ошибки чтения игнорируются (дефолты).
    /// Запись идёт через RalteVio.Shared.CozyJson.Settings. Уровень качества, vsync, лимит fps,
    /// URP render scale и режим экрана применяются при старте и повторно в Apply(data, save).
    /// Чувствительность и вид от первого лица передаются камере через ApplyCamera.
    /// </summary>
    public static class GameSettings
    {
        public const string FileName = "settings.json";

        /// <summary>Базовая чувствительность камеры до умножения на <see cref="MouseSensitivity"/>.</summary>
        public const float BaseCameraSensitivity = 0.15f;

        /// <summary>
        /// Load and Apply replace this object rather than editing it. Current returns this live
        /// instance, so edits made through it skip Clamp but are still written by Save.
        /// </summary>
        static SettingsData current = new SettingsData();
        static string path;

        /// <summary>
        /// Raised at the end of Apply and ApplyOnStartup, but not by Load.
        /// </summary>
        public static event Action Changed;

        public static SettingsData Current => current;
        public static string FilePath => path;

        public static float MouseSensitivity => current.MouseSensitivity;
        public static bool InvertY => current.InvertY;
        public static bool FirstPersonCamera => current.FirstPersonCamera;
        public static float MasterVolume => current.MasterVolume;
        public static float MusicVolume => current.MusicVolume;
        public static float EffectsVolume => current.EffectsVolume;

        public static void Load(string profileDirectory)
        {
            path = Path.Combine(profileDirectory, FileName);
            SettingsData parsed = null;
            try
            {
                // A missing file, a null parse result or a read exception all lead to defaults
                // below.
                if (File.Exists(path))
                    parsed = CozyJson.TryDeserialize<SettingsData>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Cozy] settings.json не прочитан: {e.Message}");
            }
            current = parsed ?? new SettingsData();
            // Values from the file are clamped before anything uses them.
            current.Clamp();
            Debug.Log($"[Cozy] settings loaded {(parsed != null ? path : "(defaults)")} quality={current.Quality} sens={current.MouseSensitivity}");
        }

        /// <summary>
        /// Текущее содержимое settings.json без применения. null = файла нет или он битый.
        /// </summary>
        public static SettingsData ReadFile()
        {
            try
            {
                // Unlike Load, the result is neither clamped nor stored in current. Each call
                // returns a fresh object.
                return path != null && File.Exists(path)
                    ? CozyJson.TryDeserialize<SettingsData>(File.ReadAllText(path))
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Пишет settings.json через temp+rename; ошибки логируются, apply от них не зависит.</summary>
        public static bool Save()
        {
            if (path == null) return false;
            try
            {
                // The temp file is written completely before the real file is touched, so a failed
                // write leaves the old settings.json in place.
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(current, Formatting.Indented, CozyJson.Settings));
                // File.Move throws when the destination exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Cozy] settings.json не сохранён: {e.Message}");
                return false;
            }
        }

        public static void Apply(SettingsData data, bool save)
        {
            // Cloning means later edits to the caller's object don't reach current. A null
            // argument gives the defaults.
            current = (data ?? new SettingsData()).Clone();
            current.Clamp();
            ApplyGraphics();
            // false means command-line screen switches don't block a change the user made in the
            // menu.
            ApplyDisplay(false);
            ApplyAudio();
            // The values are applied even if saving fails, and Save's result is ignored.
            if (save) Save();
            Debug.Log($"[Cozy] settings applied quality={current.Quality} vsync={current.VSync} fps={current.FpsLimit} scale={current.RenderScale:F2} sens={current.MouseSensitivity:F2} invertY={current.InvertY}");
            if (Changed != null) Changed();
        }

        /// <summary>Первичное применение при загрузке игры: графика, дисплей (если экран не задан
        /// в командной строке) и звук.</summary>
        public static void ApplyOnStartup()
        {
            ApplyGraphics();
            // true lets -screen-* or -popupwindow arguments override the stored resolution and
            // mode at launch.
            ApplyDisplay(true);
            ApplyAudio();
            if (Changed != null) Changed();
        }

        public static void ApplyCamera(ThirdPersonCamera camera)
        {
            // The multiplier scales the base value. For example, a sensitivity of 2 gives 0.15 × 2
            // = 0.3.
            if (camera != null)
                camera.sensitivity = BaseCameraSensitivity * current.MouseSensitivity;
            if (camera != null)
                camera.SetDefaultFirstPerson(current.FirstPersonCamera);
        }

        // ------------------------------------------------------------- графика

        private static void ApplyGraphics()
        {
            int levels = QualitySettings.names != null ? QualitySettings.names.Length : 0;
            if (levels > 0)
            {
                // Low selects the first quality level, while Medium and High both select the last.
                // With 3 levels, Low gives 0 and the others give 2. Medium then differs only
                // through the pipeline tweaks below.
                int target = current.Quality == SettingsData.QualityLow ? 0 : levels - 1;
                // The level is switched only when it differs, and true also applies the expensive
                // changes.
                if (QualitySettings.GetQualityLevel() != target)
                {
                    QualitySettings.SetQualityLevel(target, true);
                }
            }
            QualitySettings.vSyncCount = current.VSync ? 1 : 0;
            // With vsync on, or with a limit of 0, the target is -1 (the platform default). With
            // vsync off and a limit of 30, the target is 30.
            Application.targetFrameRate = (current.VSync || current.FpsLimit <= 0) ? -1 : current.FpsLimit;
            // The quality level's pipeline override wins over the global default.
            RenderPipelineAsset asset = QualitySettings.renderPipeline != null
                ? QualitySettings.renderPipeline
                : GraphicsSettings.defaultRenderPipeline;
            // Without a pipeline asset, render scale and the Medium tweaks have nothing to act on.
            if (asset == null) return;
            SetUrp(asset, "renderScale", current.RenderScale);
            if (current.Quality == SettingsData.QualityMedium)
            {
                // Capping the remembered original, not the current value, keeps repeated Apply
                // calls from drifting. An original of 50 gives 25, an original of 20 stays 20, and
                // an unreadable value uses the fallback 30, which gives 25.
                SetUrp(asset, "shadowDistance", Mathf.Min(OriginalFloat(asset, "shadowDistance", 30f), 25f));
                // An original of 4 samples gives 2, and 1 stays 1.
                SetUrp(asset, "msaaSampleCount", Mathf.Min(OriginalInt(asset, "msaaSampleCount", 1), 2));
            }
            else
            {
                // Low and High undo the Medium caps. If SetUrp never changed a property, there is
                // nothing recorded and nothing is restored.
                RestoreUrp(asset, "shadowDistance");
                RestoreUrp(asset, "msaaSampleCount");
            }
        }

        /// <summary>
        /// Свойства URP-ассета по имени через рефлексию. Исходные значения запоминаются один раз,
        /// чтобы в редакторе при выходе вернуть ассет в исходное состояние.
        /// </summary>
        private static readonly Dictionary<UnityEngine.Object, Dictionary<string, object>> urpOriginals =
            new Dictionary<UnityEngine.Object, Dictionary<string, object>>();
        /// <summary>
        /// Makes sure the quit handler is registered only once per session.
        /// </summary>
        private static bool restoreHooked;

        private static void SetUrp(UnityEngine.Object asset, string property, object value)
        {
            try
            {
                PropertyInfo prop = asset.GetType().GetProperty(
                    property, BindingFlags.Public | BindingFlags.Instance);
                // A missing, read-only or write-only property is skipped without a warning.
                if (prop == null || !prop.CanWrite || !prop.CanRead) return;
                Dictionary<string, object> originals;
                if (!urpOriginals.TryGetValue(asset, out originals))
                {
                    originals = new Dictionary<string, object>();
                    urpOriginals[asset] = originals;
                }
                // Only the first value seen is kept, so later calls never overwrite the true
                // original with a value this class set.
                if (!originals.ContainsKey(property))
                    originals[property] = prop.GetValue(asset, null);
                // Convert.ChangeType turns the float or int passed in into the property's own
                // type. A failed conversion is logged by the catch below.
                prop.SetValue(asset, Convert.ChangeType(value, prop.PropertyType), null);
                HookRestore();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Cozy] URP {property}: {e.Message}");
            }
        }

        private static void RestoreUrp(UnityEngine.Object asset, string property)
        {
            Dictionary<string, object> originals;
            object value;
            // A property that SetUrp never changed has no original and is left untouched.
            if (!urpOriginals.TryGetValue(asset, out originals) || !originals.TryGetValue(property, out value)) return;
            try
            {
                PropertyInfo prop = asset.GetType().GetProperty(
                    property, BindingFlags.Public | BindingFlags.Instance);
                // The stored original already has the property's type, so no conversion is needed.
                if (prop != null && prop.CanWrite) prop.SetValue(asset, value, null);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Cozy] URP restore {property}: {e.Message}");
            }
        }

        private static float OriginalFloat(UnityEngine.Object asset, string property, float fallback)
        {
            object value = OriginalOrCurrent(asset, property);
            // If the stored or current value isn't a float, the fallback is used.
            return value is float ? (float)value : fallback;
        }

        private static int OriginalInt(UnityEngine.Object asset, string property, int fallback)
        {
            object value = OriginalOrCurrent(asset, property);
            return value is int ? (int)value : fallback;
        }

        private static object OriginalOrCurrent(UnityEngine.Object asset, string property)
        {
            Dictionary<string, object> originals;
            object value;
            // The remembered original is preferred because the live value may already be capped.
            if (urpOriginals.TryGetValue(asset, out originals) && originals.TryGetValue(property, out value))
                return value;
            try
            {
                PropertyInfo prop = asset.GetType().GetProperty(
                    property, BindingFlags.Public | BindingFlags.Instance);
                return prop != null ? prop.GetValue(asset, null) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void HookRestore()
        {
            // This runs only in the editor, where changes to the pipeline asset would otherwise
            // remain after play mode stops.
            if (restoreHooked || !Application.isEditor) return;
            restoreHooked = true;
            Application.quitting += () =>
            {
                foreach (KeyValuePair<UnityEngine.Object, Dictionary<string, object>> asset in urpOriginals)
                    foreach (KeyValuePair<string, object> original in asset.Value)
                        RestoreUrp(asset.Key, original.Key);
                // The dictionary is cleared so that a later SetUrp records fresh originals.
                urpOriginals.Clear();
            };
        }

        /// <summary>
        /// Есть ли у текущего render pipeline asset свойство renderScale, т. е. можно ли
        /// масштабировать 3D-рендер.
        /// </summary>
        public static bool HasRenderScale
        {
            get
            {
                RenderPipelineAsset asset = QualitySettings.renderPipeline != null
                    ? QualitySettings.renderPipeline
                    : GraphicsSettings.defaultRenderPipeline;
                // Uses the same public instance lookup as SetUrp, so a true result means SetUrp
                // can find the property.
                return asset != null && asset.GetType().GetProperty(
                    "renderScale", BindingFlags.Public | BindingFlags.Instance) != null;
            }
        }

        // ----------------------------------------------------------- дисплей

        public static FullScreenMode ToFullScreenMode(int mode)
        {
            if (mode == SettingsData.WindowFullscreen) return FullScreenMode.ExclusiveFullScreen;
            if (mode == SettingsData.WindowBorderless) return FullScreenMode.FullScreenWindow;
            // -1 and any other unknown value map to Windowed.
            return FullScreenMode.Windowed;
        }

        public static int FromFullScreenMode(FullScreenMode mode)
        {
            if (mode == FullScreenMode.ExclusiveFullScreen) return SettingsData.WindowFullscreen;
            // MaximizedWindow has no setting of its own, so a round trip turns it into
            // FullScreenWindow.
            if (mode == FullScreenMode.FullScreenWindow || mode == FullScreenMode.MaximizedWindow)
                return SettingsData.WindowBorderless;
            return SettingsData.WindowWindowed;
        }

        private static bool CommandLineSetsScreen()
        {
            string[] args = Environment.GetCommandLineArgs();
            // The check is case-insensitive, so "-Screen-Width" also counts.
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("-screen-", StringComparison.OrdinalIgnoreCase) ||
                    args[i].Equals("-popupwindow", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static void ApplyDisplay(bool startup)
        {
            // Play mode in the editor never resizes the screen.
            if (Application.isEditor) return; // в Play Mode дисплей не трогаем
            bool hasResolution = current.Width > 0 && current.Height > 0;
            bool hasMode = current.WindowMode >= 0;
            // With no stored resolution and no stored mode, the screen is left as it is.
            if (!hasResolution && !hasMode) return;
            if (startup && CommandLineSetsScreen())
            {
                Debug.Log("[Cozy] settings: -screen-* в командной строке — разрешение из настроек не применяем");
                return;
            }
            // A part that isn't stored is taken from the current screen.
            int width = hasResolution ? current.Width : Screen.width;
            int height = hasResolution ? current.Height : Screen.height;
            FullScreenMode mode = hasMode ? ToFullScreenMode(current.WindowMode) : Screen.fullScreenMode;
            // Borderless without a stored size fills the monitor. For example, a 1280x720 window
            // on a 1920x1080 display becomes 1920x1080.
            if (mode == FullScreenMode.FullScreenWindow && !hasResolution)
            {
                width = Screen.currentResolution.width;
                height = Screen.currentResolution.height;
            }
            // Calling SetResolution when nothing would change is skipped.
            if (Screen.width == width && Screen.height == height && Screen.fullScreenMode == mode) return;
            Screen.SetResolution(width, height, mode);
            Debug.Log($"[Cozy] settings: экран {width}x{height} {mode}");
        }

        /// <summary>Список разрешений для настроек: Screen.resolutions от 800x450 без повторов
        /// плюс текущее окно, по возрастанию.</summary>
        public static List<Vector2Int> Resolutions()
        {
            var all = new List<Vector2Int>();
            foreach (Resolution r in Screen.resolutions)
            {
                var v = new Vector2Int(r.width, r.height);
                // Modes that differ only in refresh rate collapse into one entry. Sizes below
                // 800x450 are dropped.
                if (v.x >= 800 && v.y >= 450 && !all.Contains(v)) all.Add(v);
            }
            var cur = new Vector2Int(Screen.width, Screen.height);
            // The current window is always listed, even if it is smaller than 800x450, so the menu
            // can show the active size.
            if (!all.Contains(cur)) all.Add(cur);
            // Entries are sorted by width, then height: 1280x720 comes before 1280x1024, which
            // comes before 1920x1080.
            all.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            return all;
        }

        // -------------------------------------------------------------- звук

        private static void ApplyAudio()
        {
            // Only the master volume is applied here. The music and effects values are exposed
            // through the static properties above.
            AudioListener.volume = current.MasterVolume;
        }
    }
}
