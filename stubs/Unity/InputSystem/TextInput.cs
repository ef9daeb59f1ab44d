// Stand-in for Unity's Input System: text typed on the keyboard. A driver's Type(text) raises onTextInput once per
// character at the start of the next frame ('\b' is Backspace), as a focused InputField receives it.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public partial class Keyboard
    {
        static readonly bool textHooked = HookText();
        readonly List<char> typed = new List<char>();

        public event Action<char> onTextInput;

        /// <summary>Driver: the characters arrive as text input at the start of the next frame.</summary>
        public void Type(string text) { lock (typed) typed.AddRange(text ?? ""); }

        static bool HookText()
        {
            Engine.EarlyUpdate += () =>
            {
                var kb = current;
                if (kb == null) return;
                char[] chars;
                lock (kb.typed) { chars = kb.typed.ToArray(); kb.typed.Clear(); }
                foreach (var c in chars) kb.onTextInput?.Invoke(c);
            };
            return true;
        }
    }
}
