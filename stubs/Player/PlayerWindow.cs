// Stand-in for the Unity player's window: its title, as the game sets it through user32 (native/user32.c keeps it),
// read back here; the Player prints it when it changes.
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.StandIn;

namespace RalteVio.Player
{
    public static class PlayerWindow
    {
        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowTextW(IntPtr hWnd, StringBuilder text, int max);

        static string shown = "";

        /// <summary>The window's title; null where the user32 stand-in is not built (not Linux).</summary>
        public static string Title
        {
            get
            {
                try
                {
                    var text = new StringBuilder(256);
                    GetWindowTextW(GetActiveWindow(), text, text.Capacity);
                    return text.ToString();
                }
                catch (DllNotFoundException) { return null; }
            }
        }

        public static void Attach() => Engine.EarlyUpdate += () =>
        {
            string title = Title;
            if (title == null || title == shown) return;
            shown = title;
            Console.WriteLine("[Player] window title: " + title);
        };
    }
}
