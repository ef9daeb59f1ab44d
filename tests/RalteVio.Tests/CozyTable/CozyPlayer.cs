/*
 * Runs cozytable through PlayerHost in this process. The constructor hooks the log and starts the
 * program; Dispose unhooks the log and resets the engine so the next test starts empty. Static
 * helpers find buttons, labels and hand cards by object name across the loaded scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalteVio.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RalteVio.Tests.CozyTable
{
    /// <summary>The cozytable program started by the Player in this process, stepped at 60 frames a second of game time.</summary>
    sealed class CozyPlayer : IDisposable
    {
        public readonly List<string> Log = new List<string>();

        public CozyPlayer(params string[] args)
        {
            Application.logMessageReceived += OnLog;
            PlayerHost.Start("cozytable", args);
            Step(3);   // Bootstrap → MainMenu
        }

        void OnLog(string text, string stack, LogType type) => Log.Add(text);
        public void Dispose() { Application.logMessageReceived -= OnLog; Engine.Reset(); }

        public string Scene => SceneManager.GetActiveScene().name;

        public void Step(int frames = 1) => Engine.StepFrames(frames);

        public static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>
        /// Single throws when no button or more than one button has this name, so each caption used
        /// must be unique in the scene.
        /// </summary>
        public static Button Button(string caption) => All<Button>().Single(b => b.name == caption);
        public static bool HasButton(string caption) => All<Button>().Any(b => b.name == caption);
        public static Text Label(string name) => All<Text>().Single(t => t.name == name);

        /// <summary>Clicks through onClick, then lets the frame finish (deferred destroys, scene loads).</summary>
        public void Click(string caption) { Button(caption).onClick.Invoke(); Step(2); }

        public void OpenTable() { Click("Открыть прототип"); Step(); }

        /// <summary>
        /// Hand cards are named "Card N". Sorting by the number after the five-character prefix
        /// puts Card 10 after Card 9, not after Card 1.
        /// </summary>
        public static RectTransform[] Cards() => All<RectTransform>().Where(r => r.name.StartsWith("Card ")).OrderBy(r => int.Parse(r.name.Substring(5))).ToArray();
    }
}
