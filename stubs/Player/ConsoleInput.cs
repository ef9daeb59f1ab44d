// Stand-in for the Unity player's window input: a person types lines on standard input and the Player turns them into
// mouse and keyboard input on the Input System devices, one line a frame (so a click goes through the EventSystem as
// a real one would). Lines:
//   ui                    print the texts shown now (active Text components), marking the buttons and input fields they
//                         label with their centre on the screen (for a click at x y where two share a label), and the
//                         playing cards the 3D card view picks under the mouse ([card x y] 7♥: a point of the card in view)
//   click <label>         move the mouse to the middle of the button (or input field) labelled <label>, or to a playing
//                         card by its label (7♥, 10♦), and click it
//   type <text>           type text on the keyboard, into the input field that has the focus ('\b' deletes a character)
//   click <x> <y>         click at a screen point (pixels, origin bottom left)
//   move <x> <y>          move the mouse to a screen point without a click (e.g. to aim a piece of furniture)
//   key <Key>             press and release a key (names of UnityEngine.InputSystem.Key, e.g. E, Escape, Digit1)
//   hold <Key>… <frames>  press keys together, keep them down for that many frames, then release them (walk: hold W 60;
//                         run: hold W LeftShift 60)
//   wait <frames>         let frames pass before the next line
//   quit                  Application.Quit
//   other <command> …     the other player (raltevio; OtherPlayer.cs); the next line waits until the command ends
//   drop                  the client's connection is lost (raltevio: ClientConnection.SimulateConnectionLoss)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using RalteVio.Client;
using RalteVio.Client.Cards;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace RalteVio.Player
{
    public static class ConsoleInput
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static Action release;
        static bool hooked;
        static int waitFrames;
        static string pending;                 // a click whose button is not shown yet: tried again for up to 2 s
        static int pendingFrames;

        /// <summary>Reads standard input on a background thread and applies its lines at the start of frames.</summary>
        public static void Attach()
        {
            Hook();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Enqueue(line);
            }) { IsBackground = true, Name = "Player input" };
            reader.Start();
        }

        /// <summary>A line as if typed on standard input (a test types through here).</summary>
        public static void Enqueue(string line)
        {
            Hook();
            lines.Enqueue(line.Trim());
        }

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Engine.EarlyUpdate += Frame;
            Engine.Resetting += () => { lines.Clear(); release = null; waitFrames = 0; pending = null; };
        }

        /// <summary>Every line is applied and its frames have passed.</summary>
        public static bool Idle => lines.IsEmpty && pending == null && release == null && waitFrames == 0 && !OtherPlayer.Busy;

        static void Frame()
        {
            // After a release the next line waits a few frames, so that what the input started (a scene load) is done.
            if (waitFrames > 0) { waitFrames--; return; }
            if (release != null) { release(); release = null; waitFrames = 3; return; }
            if (OtherPlayer.Busy) return;
            string line = pending;
            if (line == null && (!lines.TryDequeue(out line) || line.Length == 0)) return;
            try { Apply(line); pending = null; }
            catch (ArgumentException e) when (e.ParamName == "label" && ++pendingFrames < 120) { pending = line; }
            catch (Exception e) { Console.WriteLine("[Player] " + line + ": " + e.Message); pending = null; pendingFrames = 0; }
            if (pending == null) pendingFrames = 0;
        }

        static void Apply(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "ui": PrintUi(); break;
                case "quit": Application.Quit(); break;
                case "type": Keyboard.current.Type(rest.Replace("\\b", "\b")); waitFrames = 1; break;
                case "other": OtherPlayer.Run(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
                case "drop": UnityEngine.Object.FindAnyObjectByType<RalteVio.Client.ConnectScreen>().Connection.SimulateConnectionLoss(); break;
                case "wait": waitFrames = int.Parse(rest, CultureInfo.InvariantCulture); break;
                case "key":
                    var key = Enum.Parse<Key>(rest, true);
                    Keyboard.current.Press(key);
                    release = () => Keyboard.current.Release(key);
                    break;
                case "hold":
                    var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var held = Array.ConvertAll(words[..^1], w => Enum.Parse<Key>(w, true));
                    foreach (var k in held) Keyboard.current.Press(k);
                    waitFrames = int.Parse(words[^1], CultureInfo.InvariantCulture);
                    release = () => { foreach (var k in held) Keyboard.current.Release(k); };
                    break;
                case "click": Click(Point(rest) ?? CentreOf(rest)); break;
                case "move": Mouse.current.MoveTo(Point(rest) ?? throw new FormatException("move <x> <y>")); break;
                default: Console.WriteLine("[Player] unknown input line: " + line); break;
            }
        }

        static Vector2? Point(string xy)
        {
            var parts = xy.Split(' ');
            return parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? new Vector2(x, y) : null;
        }

        static void Click(Vector2 at)
        {
            Mouse.current.MoveTo(at);
            Mouse.current.leftButton.Queue(true);
            release = () => Mouse.current.leftButton.Queue(false);
        }

        static Vector2 CentreOf(string label)
        {
            foreach (var text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (!text.isActiveAndEnabled || text.text != label || !Canvas.Shows(text)) continue;
                var control = (Selectable)text.GetComponentInParent<Button>() ?? text.GetComponentInParent<InputField>();
                if (control == null || !control.isActiveAndEnabled) continue;
                return ScreenCentre(control.GetComponent<RectTransform>());
            }
            foreach (var (card, at) in Cards())
            {
                if (card != label) continue;
                if (at != null) return at.Value;
                // Under a raised neighbour: the mouse leaves the fan, the cards settle, and the click is tried again.
                Mouse.current.MoveTo(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            }
            throw new ArgumentException("no active button labelled '" + label + "'", nameof(label));
        }

        static Vector2 ScreenCentre(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var centre = (corners[0] + corners[2]) * 0.5f;
            var canvas = rt.GetComponentInParent<Canvas>();
            var root = canvas != null ? canvas.rootCanvas : null;
            if (root != null && root.renderMode != RenderMode.ScreenSpaceOverlay && root.worldCamera != null)
                centre = root.worldCamera.WorldToScreenPoint(centre);
            return new Vector2(centre.x, centre.y);
        }

        static void PrintUi()
        {
            var sb = new StringBuilder("[Player] ui:");
            foreach (var text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (!text.isActiveAndEnabled || string.IsNullOrEmpty(text.text) || !Canvas.Shows(text)) continue;
                if (Array.Exists(text.GetComponentsInParent<CanvasGroup>(), g => g.enabled && g.alpha <= 0f)) continue;
                var control = (Selectable)text.GetComponentInParent<Button>() ?? text.GetComponentInParent<InputField>();
                var at = control != null ? ScreenCentre(control.GetComponent<RectTransform>()) : default;
                sb.Append("\n  ").Append(control == null ? "" : (control is Button ? "[button " : "[field ") + (int)at.x + " " + (int)at.y + "] ")
                  .Append(text.text.Replace("\n", " / "));
            }
            foreach (var (card, at) in Cards()) if (at != null) sb.Append("\n  [card ").Append((int)at.Value.x).Append(' ').Append((int)at.Value.y).Append("] ").Append(card);
            Console.WriteLine(sb.ToString());
        }

        /// <summary>The known cards of the 3D card view by label, each at a point of its face on the screen where the
        /// view's own picking (own hand, attacks on the table), a ray from the main camera, finds it; null if none.</summary>
        static IEnumerable<(string label, Vector2? at)> Cards()
        {
            var camera = Camera.main;
            var view = DurakTablePanel.Instance != null ? DurakTablePanel.Instance.CurrentView : null;
            if (camera == null || view == null) yield break;
            foreach (var card in view.GetComponentsInChildren<CardView>())
            {
                if (!card.IsKnown) continue;
                Vector2? found = null;
                for (int i = 0; i < 110 && found == null; i++)
                {
                    var point = new Vector2((i % 11 - 5) * 0.09f * CardAtlas.Size.x, (0.45f - i / 11 * 0.1f) * CardAtlas.Size.y);
                    Vector3 screen = camera.WorldToScreenPoint(card.transform.TransformPoint(point));
                    Ray ray = camera.ScreenPointToRay(screen);
                    if (screen.z > 0f && screen.x >= 0f && screen.y >= 0f && screen.x < Screen.width && screen.y < Screen.height && (view.PickMyCard(ray) == card.Id || view.PickTableAttack(ray) == card.Id))
                        found = new Vector2(screen.x, screen.y);
                }
                yield return (DurakCardText.Label(card.Id), found);
            }
        }
    }
}
