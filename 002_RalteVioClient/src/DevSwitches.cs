using UnityEngine;

namespace RalteVio.Client
{
    // Dev-переключатели только для сред без осознанных игровых настроек.
    public static class DevSwitches
    {
        private static System.Collections.Generic.HashSet<string> off;

        public static bool Off(string name)
        {
            // Always returns false; the set is not read.
            return false;
        }
    }
}
