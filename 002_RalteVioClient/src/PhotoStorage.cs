using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace RalteVio.Client
{
    /// <summary>
    /// Paths and files of the photo gallery:
    ///
    ///   Live:    Pictures\RalteVio\   — RalteVio_YYYY-MM-dd_HH-mm-ss.png
    ///   Profile: profile dir\photos\    — with --photos-in-profile on the command line
    ///
    /// The live path takes Environment.SpecialFolder.MyPictures (not a hard-coded
    /// %USERPROFILE%\Pictures, which breaks under folder redirection) and falls back to
    /// persistentDataPath\Photos when that folder can't be resolved — play never aborts
    /// because the API returned nothing.
    /// </summary>
    public static class PhotoStorage
    {
        public const string FolderName = "RalteVio";
        public const string FilePrefix = "RalteVio_";
        public const int GalleryCount = 12;

        /// <summary>Forces the profile-local folder regardless of the command line.</summary>
        public static bool ForceProfileFolder;

        /// <summary>True when the client was launched with <see cref="ProfileArg"/> (or
        /// <see cref="ForceProfileFolder"/> is set). Read from Environment.GetCommandLineArgs and
        /// cached once — the command line cannot change after launch.</summary>
        public static bool UseProfileFolder
        {
            get
            {
                // The force flag wins on every read and is not cached, so it can be set or cleared
                // at any time.
                if (ForceProfileFolder) return true;
                if (argState == 0)
                {
                    // Marked as off before parsing, so an exception from GetCommandLineArgs leaves
                    // the cached answer as off and it is never retried.
                    argState = 1;
                    try
                    {
                        string[] args = Environment.GetCommandLineArgs();
                        for (int i = 0; i < args.Length; i++)
                            if (String.Equals(args[i], ProfileArg, StringComparison.OrdinalIgnoreCase))
                                argState = 2;
                    }
                    catch (Exception) { /* leave cached as switch-off */ }
                }
                return argState == 2;
            }
        }

        private static int argState; // 0 = unread, 1 = off, 2 = on
        public const string ProfileArg = "--photos-in-profile";

        /// <summary>The Windows Pictures folder, or null when it cannot be resolved.</summary>
        public static string PicturesFolder
        {
            get
            {
                try
                {
                    // This can return an empty string rather than throw; PhotoFolder treats empty
                    // the same as null.
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>The folder this run saves into: Pictures\RalteVio live,
        /// profile\photos in profile mode.</summary>
        public static string PhotoFolder
        {
            get
            {
                // Profile mode never falls back to the Pictures folder.
                if (UseProfileFolder) return Path.Combine(AppLaunch.ProfileDirectory, "photos");
                string pictures = PicturesFolder;
                // API returned nothing: never lose the snap, never abort play.
                return string.IsNullOrEmpty(pictures)
                    ? Path.Combine(UnityEngine.Application.persistentDataPath, "Photos")
                    : Path.Combine(pictures, FolderName);
            }
        }

        /// <summary>Thumbnail cache, always in persistentDataPath.</summary>
        public static string ThumbFolder
        {
            get { return Path.Combine(UnityEngine.Application.persistentDataPath, "photo_thumbs"); }
        }

        /// <summary>Filesystem-safe stamp (no colons) with a collision suffix: _2.._999.</summary>
        public static string NewPhotoPath(DateTime localNow)
        {
            string folder = PhotoFolder;
            // The invariant culture keeps digits and separators fixed; the format has no colons,
            // which are not allowed in Windows file names. 14:05:09 on 3 March 2024 gives
            // RalteVio_2024-03-03_14-05-09.png.
            string stamp = localNow.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string basePath = Path.Combine(folder, FilePrefix + stamp + ".png");
            string path = basePath;
            // Suffixes start at _2; after _999 is taken the loop stops and returns that last path
            // even though it exists, so the caller overwrites it.
            for (int i = 2; File.Exists(path) && i < 1000; i++)
                path = Path.Combine(folder, FilePrefix + stamp + "_" + i + ".png");
            return path;
        }

        /// <summary>Cache thumb of a photo: stem + stable hash of the full path, not the raw
        /// path — never writes into the user's Photos folder.</summary>
        public static string ThumbPathFor(string photoPath)
        {
            // The hash keeps thumbnails of same-named photos from different folders apart inside
            // the one cache folder.
            return Path.Combine(ThumbFolder, Path.GetFileNameWithoutExtension(photoPath) + "_" + PathHash(photoPath) + "_thumb.png");
        }

        /// <summary>32-bit FNV-1a over the lower-cased full path: stable across processes and
        /// platforms, unlike GetHashCode.</summary>
        private static string PathHash(string path)
        {
            string full;
            // An invalid path is hashed as given rather than failing.
            try { full = Path.GetFullPath(path); }
            catch (Exception) { full = path; }
            // FNV-1a 32-bit offset basis; 16777619 below is the FNV prime, and the multiply wraps
            // modulo 2^32 because uint arithmetic is unchecked by default.
            uint h = 2166136261u;
            // Lower-casing makes paths that differ only in letter case share one thumbnail, as on
            // a case-insensitive filesystem.
            string lower = full.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                h ^= lower[i];
                h *= 16777619u;
            }
            // Always eight lower-case hex digits, zero-padded, so thumbnail names have a
            // fixed-width hash.
            return h.ToString("x8");
        }

        /// <summary>Newest photos first, up to <paramref name="count"/>. Best-effort: a missing
        /// folder or an unreadable entry yields fewer (or zero) paths, never an exception.</summary>
        public static List<string> Latest(int count)
        {
            var result = new List<string>();
            try
            {
                string folder = PhotoFolder;
                if (!Directory.Exists(folder)) return result;
                var files = new List<FileInfo>();
                // The pattern is the literal FilePrefix plus .png, so files with other names in
                // the folder are never listed.
                foreach (var f in new DirectoryInfo(folder).GetFiles("RalteVio_*.png"))
                    files.Add(f);
                // Sorted by last write time, not by the timestamp in the name, so a photo edited
                // later counts as newer.
                files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                // A count of zero or less yields an empty list.
                for (int i = 0; i < files.Count && result.Count < count; i++)
                    result.Add(files[i].FullName);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Cozy] photo: не удалось прочитать папку снимков: {e.Message}");
            }
            return result;
        }

        /// <summary>file:// URL of a local path. System.Uri produces the correct local-file URI
        /// ("file:///C:/...", "file://server/share/...", percent-encoded spaces/unicode) and
        /// accepts backslashes.</summary>
        public static string FileUrl(string path)
        {
            try { return new Uri(Path.GetFullPath(path)).AbsoluteUri; }
            catch (Exception)
            {
                // Uri can't represent the path (degenerate input): best-effort conversion with
                // forward slashes and a file:// root.
                string s = path.Replace('\\', '/');
                return s.StartsWith("/") ? "file://" + s : "file:///" + s;
            }
        }

        /// <summary>Opens the photo folder in the OS file browser (creating it first, so the
        /// click never opens a missing folder). Never throws: a failed launch logs instead of
        /// killing the client.</summary>
        public static void OpenFolder()
        {
            string folder = PhotoFolder;
            // A failed create is only logged; the open is still tried.
            try { Directory.CreateDirectory(folder); }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Cozy] photo: папка снимков: {e.Message}");
            }
            UnityEngine.Debug.Log($"[Cozy] photo: open folder {folder}");
            Open(folder);
        }

        public static void OpenFile(string path)
        {
            // Missing files are ignored silently, so a stale gallery entry does nothing on click.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            Open(path);
        }

        private static void Open(string path)
        {
            var rt = UnityEngine.Application.platform;
            // Windows player and editor: explorer.exe <path> via ProcessStartInfo. If that fails,
            // and on every other platform, the file:// URL goes to Application.OpenURL.
            if (rt == UnityEngine.RuntimePlatform.WindowsPlayer ||
                rt == UnityEngine.RuntimePlatform.WindowsEditor)
            {
                try
                {
                    // Explorer wants backslashes, and a trailing backslash before the closing
                    // quote would escape the quote in the argument.
                    string full = Path.GetFullPath(path).Replace('/', '\\').TrimEnd('\\');
                    var psi = new ProcessStartInfo("explorer.exe", "\"" + full + "\"") { UseShellExecute = false };
                    // The process handle is disposed at once; the client does not wait for
                    // Explorer.
                    using (Process.Start(psi)) { }
                    return;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"[Cozy] photo: explorer.exe не запустился ({e.Message}) — открываю через URL");
                }
            }
            // Also reached when explorer.exe failed to start, and on every platform other than
            // Windows.
            UnityEngine.Application.OpenURL(FileUrl(path));
        }
    }
}
