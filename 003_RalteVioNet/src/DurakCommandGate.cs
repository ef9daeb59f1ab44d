using System;
using System.Collections.Generic;

namespace RalteVio.Net
{
    // Pure per-seat admission for the commands a client may send during a
    // match: a fixed window of remembered command ids (replay answers
    // Duplicate), the table revision those commands target (a command built
    // against an older table is stale, not an attack), and a per-second
    // command ceiling. No UnityEngine: tests drive it with clock fixtures.
    public sealed class DurakCommandGate
    {
        public const int RememberPerSeat = 256;
        public const int MaxCommandsPerSecond = 10;
        public const int MaxCommandIdLength = 64;

        // null when the command may reach the state machine; otherwise the
        // serializable refusal reason. Counting admissions uses `now`.
        public string Check(int seat, string commandId, int expectedRevision,
                            int currentRevision, double now)
        {
            // Any seat other than 0 or 1 is refused before the rate window, so it never indexes
            // the per-seat arrays.
            if (seat != 0 && seat != 1) return "not_at_table";
            // The window is fixed, not sliding: it restarts one second after its first counted
            // command, so 10 commands at 0.95 and 10 more at 1.05 both pass.
            if (now - windowStart[seat] >= 1.0)
            {
                windowStart[seat] = now;
                windowCount[seat] = 0;
            }
            // The count rises before any other check, so malformed, duplicate and stale commands
            // still use up the per-second allowance.
            windowCount[seat]++;
            if (windowCount[seat] > MaxCommandsPerSecond) return "cooldown";
            if (string.IsNullOrEmpty(commandId)
                || commandId.Length > MaxCommandIdLength)
                return "bad_input";
            // Duplicate is checked before revision, so a replayed accepted command answers
            // duplicate even after the table has moved on.
            if (seen[seat].Contains(commandId)) return "duplicate";
            if (expectedRevision != currentRevision) return "stale_revision";
            return null;
        }

        // Records accepted commands only; rejections stay retryable.
        public void Remember(int seat, string commandId)
        {
            if ((seat != 0 && seat != 1) || string.IsNullOrEmpty(commandId)) return;
            // A repeated id changes nothing and does not renew its place in the eviction order.
            if (!seen[seat].Add(commandId)) return;
            order[seat].Enqueue(commandId);
            // Oldest ids fall out first; after 256 newer acceptances an old id is no longer
            // reported as duplicate.
            while (order[seat].Count > RememberPerSeat)
                seen[seat].Remove(order[seat].Dequeue());
        }

        public bool WasSeen(int seat, string commandId)
        {
            return (seat == 0 || seat == 1) && commandId != null && seen[seat].Contains(commandId);
        }

        public void ResetSeat(int seat)
        {
            if (seat != 0 && seat != 1) return;
            // Only the rate window is cleared; remembered ids survive, so replays across a reset
            // still answer duplicate.
            windowStart[seat] = -999;
            windowCount[seat] = 0;
        }

        readonly Queue<string>[] order = { new Queue<string>(), new Queue<string>() };
        readonly HashSet<string>[] seen = { new HashSet<string>(), new HashSet<string>() };
        /// <summary>
        /// -999 lies far enough in the past that the first Check at any clock value from -998 up
        /// opens a new window.
        /// </summary>
        readonly double[] windowStart = { -999, -999 };
        readonly int[] windowCount = { 0, 0 };
    }
}
