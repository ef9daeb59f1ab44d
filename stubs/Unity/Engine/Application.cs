// Stand-in for Unity's engine: Application. Paths lie under the data folder the Player is given; Quit ends the
// Player's loop; log messages are raised here for listeners.
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static partial class Application
    {
        static string dataFolder = Path.Combine(Path.GetTempPath(), "raltevio-player");
        static int mainThread = Thread.CurrentThread.ManagedThreadId;

        public static string dataPath => Path.Combine(dataFolder, "Data");
        public static string persistentDataPath => Path.Combine(dataFolder, "persistent");
        public static bool isBatchMode { get; internal set; }
        public static bool runInBackground { get; set; }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Always true here, even when the window is not focused, unlike Unity, which reports
        /// whether the player has input focus.
        /// </summary>
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            StandIn.Engine.ExitCode = exitCode;
            StandIn.Engine.QuitRequested = true;
        }

        /// <summary>The Player's data folder: dataPath is its "Data" folder, persistentDataPath its "persistent" folder.</summary>
        internal static void SetDataFolder(string folder, bool batchMode)
        {
            dataFolder = Path.GetFullPath(folder);
            Directory.CreateDirectory(dataPath);
            Directory.CreateDirectory(persistentDataPath);
            isBatchMode = batchMode;
        }

        internal static void ResetState() { runInBackground = false; targetFrameRate = -1; mainThread = Thread.CurrentThread.ManagedThreadId; }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (Thread.CurrentThread.ManagedThreadId == mainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
