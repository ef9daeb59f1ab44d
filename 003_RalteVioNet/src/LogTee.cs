/*
 * Copies every log message a built player receives into a file created per process beside the data
 * folder, adding the stack trace for errors and exceptions. Init runs before the first scene loads
 * and opens the writer. OnLog, registered on the threaded log event, then writes each message
 * under a lock on that writer.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace RalteVio.Net
{
    // Mirrors every Debug.Log of a player build to a local file and appends
    // Unity's stack trace for each Error/Exception. Editor leaves Unity's own
    // console untouched.
    public static class LogTee
    {
        static StreamWriter writer;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            // A non-null writer means setup already succeeded, so a second call does nothing.
            if (Application.isEditor || writer != null) return;
            try
            {
                string role = Application.isBatchMode ? "server" : "client";
                string repo = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
                // The process id in the file name keeps a server and several clients started from
                // one folder from overwriting each other's files.
                string file = Path.Combine(repo, "runtime-" + role + "-" + Process.GetCurrentProcess().Id + ".log");
                writer = new StreamWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                writer.AutoFlush = true;
                Application.logMessageReceivedThreaded += OnLog;
                writer.WriteLine("[LogTee] " + DateTime.Now.ToString("s") + " role=" + role);
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[LogTee] disabled: " + ex.Message); }
        }

        static void OnLog(string condition, string stackTrace, LogType type)
        {
            StreamWriter w = writer;
            if (w == null) return;
            // Messages can arrive on any thread, so the lock keeps concurrent lines from
            // interleaving.
            lock (w)
            {
                w.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + type + "] " + condition);
                if (type == LogType.Error || type == LogType.Exception)
                    w.WriteLine(stackTrace);
            }
        }
    }
}
