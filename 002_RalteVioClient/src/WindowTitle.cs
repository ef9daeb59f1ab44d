/*
 * Sets the text of the game's Windows title bar through user32. It uses the active window, or else
 * the process's main window handle, and reports failure as false rather than throwing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Заголовок окна Windows. API меняет только текст заголовка.
    /// </summary>
    public static class WindowTitle
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetWindowTextW(IntPtr hWnd, string text);

        /// <summary>Пробует сменить заголовок окна; если окно не найдено или вызов не удался — false.</summary>
        public static bool TrySet(string title)
        {
            try
            {
                // GetActiveWindow returns zero when this thread's window is not active, which is
                // why the process main window is tried next.
                var hWnd = GetActiveWindow();
                if (hWnd == IntPtr.Zero)
                {
                    hWnd = Process.GetCurrentProcess().MainWindowHandle;
                }

                if (hWnd == IntPtr.Zero)
                {
                    return false;
                }

                return SetWindowTextW(hWnd, title);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning($"[Cozy] Заголовок окна не изменён: {error.Message}");
                return false;
            }
        }
    }
}
