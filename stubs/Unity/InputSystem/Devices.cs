// Stand-in for Unity's Input System: Keyboard.current and Mouse.current are devices a driver (a test, a bot) presses
// and releases. State changes are applied at the start of the next frame: a key pressed now is wasPressedThisFrame
// in that frame and isPressed until released; mouse delta and scroll are what was moved since the last frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keyboard and mouse whose presses, releases and moves a driver queues, taking effect as each
    /// frame starts; a reset replaces both devices and drops their controls, and Key holds only
    /// part of Unity's key list.
    /// </summary>
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter,
    }

    public abstract partial class InputControl
    {
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public partial class InputDevice
    {
        internal static readonly List<ButtonControl> buttons = new List<ButtonControl>();
        internal static readonly List<Vector2Control> deltas = new List<Vector2Control>();

        static InputDevice()
        {
            Engine.EarlyUpdate += () =>
            {
                foreach (var b in buttons) b.Apply();
                foreach (var d in deltas) d.Apply();
            };
            Engine.Resetting += () =>
            {
                buttons.Clear(); deltas.Clear();
                Keyboard.current = new Keyboard();
                Mouse.current = new Mouse();
            };
        }

        internal static ButtonControl Button() { var b = new ButtonControl(); buttons.Add(b); return b; }
    }

    public partial class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here, since a reset makes a new one; in Unity it is null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) { k = new KeyControl(); buttons.Add(k); keys[key] = k; }
                return k;
            }
        }

        /// <summary>Driver: the key goes down (seen from the next frame on).</summary>
        public void Press(Key key) => this[key].Queue(true);
        /// <summary>Driver: the key goes up at the next frame.</summary>
        public void Release(Key key) => this[key].Queue(false);

        /// <summary>
        /// Named key properties cover only some keys, unlike Unity's Keyboard, which has one for
        /// every key.
        /// </summary>
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
    }

    public partial class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control { accumulates = true };

        public Pointer() { deltas.Add(delta); }
    }

    public partial class Mouse : Pointer
    {
        /// <summary>
        /// Likewise never null, unlike Unity when no mouse is attached.
        /// </summary>
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; } = Button();
        public ButtonControl rightButton { get; } = Button();
        public Vector2Control scroll { get; } = new Vector2Control { accumulates = true };

        public Mouse() { deltas.Add(scroll); }

        /// <summary>Driver: moves the pointer to a screen position (pixels, origin bottom-left); delta follows.</summary>
        public void MoveTo(Vector2 screenPosition)
        {
            delta.Add(screenPosition - position.ReadValue());
            position.Set(screenPosition);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl<float>
    {
        readonly List<bool> queued = new List<bool>();
        bool down;
        int pressedFrame = -1, releasedFrame = -1;

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame == Engine.Frame;
        public bool wasReleasedThisFrame => releasedFrame == Engine.Frame;
        public override float ReadValue() => down ? 1f : 0f;

        /// <summary>Driver: press (true) or release (false), applied at the start of the next frame.</summary>
        public void Queue(bool pressed) { lock (queued) queued.Add(pressed); }

        internal void Apply()
        {
            lock (queued)
            {
                foreach (var q in queued)
                {
                    if (q && !down) pressedFrame = Engine.Frame;
                    if (!q && down) releasedFrame = Engine.Frame;
                    down = q;
                }
                queued.Clear();
            }
        }
    }

    public partial class KeyControl : ButtonControl
    {
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
        internal bool accumulates;
        Vector2 value, pending;

        public override Vector2 ReadValue() => value;
        internal void Set(Vector2 v) => value = v;
        internal void Add(Vector2 v) => pending += v;
        internal void Apply() { if (accumulates) { value = pending; pending = Vector2.zero; } }
    }
}
