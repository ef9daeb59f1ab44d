using System.Diagnostics;
using System.Text;

namespace RalteVio.Shared
{
    /// <summary>
    /// Dev-only crumb trail for diagnostics: code marks its current action with
    /// <see cref="Set"/>, and <see cref="Recent"/> reports the last few marks.
    ///
    /// Fields are volatile so a reader on another thread does not see stale values.
    /// <see cref="Set"/> is compiled only where COZY_DEV or UNITY_EDITOR is defined.
    /// </summary>
    public static class DevBreadcrumb
    {
        /// <summary>
        /// Must stay a power of two: the index uses i &amp; (RingSize - 1) instead of a modulo.
        /// </summary>
        public const int RingSize = 16;

        private static volatile int count;
        private static volatile string current = string.Empty;
        private static readonly string[] ring = new string[RingSize];

        public static string Current
        {
            get { return current; }
        }

        public static int Count
        {
            get { return count; }
        }

        /// <summary>
        /// Calls are removed at compile time in builds without either symbol, including argument
        /// evaluation.
        /// </summary>
        [Conditional("COZY_DEV"), Conditional("UNITY_EDITOR")]
        public static void Set(string where)
        {
            current = where;
            // Not atomic; concurrent writers can overwrite each other's slot.
            int i = count;
            ring[i & (RingSize - 1)] = where;
            count = i + 1;
        }

        /// <summary>
        /// The last (up to 16) marks, oldest first, joined by " → ". Consecutive repeats
        /// collapse into one. A writer running at the same time may be read mid-write,
        /// so the result is best-effort.
        /// </summary>
        public static string Recent()
        {
            int latest = count;
            // With 20 marks, first is 4, so slots for marks 4..19 are read.
            int first = latest - RingSize > 0 ? latest - RingSize : 0;
            var sb = new StringBuilder();
            string lastAppended = null;
            for (int i = first; i < latest; i++)
            {
                string entry = ring[i & (RingSize - 1)];
                // Null slots are those never written; equal neighbours are collapsed.
                if (entry == null || entry == lastAppended)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(" → ");
                }

                sb.Append(entry);
                lastAppended = entry;
            }

            return sb.ToString();
        }
    }
}
