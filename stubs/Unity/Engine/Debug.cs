// Stand-in for Unity's engine: Debug. Messages go to standard output (warnings and errors with a prefix) and to
// Application.logMessageReceived / logMessageReceivedThreaded.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        static readonly object gate = new object();

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, exception?.StackTrace);

        /// <summary>
        /// Log, LogWarning and LogError pass an empty stack trace to the log events here, unlike
        /// Unity, which by default passes the calling script's stack.
        /// </summary>
        static void Write(LogType type, object message, string stack = "")
        {
            string text = message is Exception e ? e.GetType().Name + ": " + e.Message : message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : type == LogType.Exception ? "[Exception] " : "[Error] ";
            lock (gate)
            {
                Console.Out.WriteLine(prefix + text);
                if (type == LogType.Exception && stack != null) Console.Out.WriteLine(stack);
                Console.Out.Flush();
            }
            Application.RaiseLog(text, stack ?? "", type);
        }
    }
}
