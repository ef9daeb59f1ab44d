using System;

namespace RalteVio.Net
{
    // One message in a player's local chat window. ``Filtered`` is what the
    // client displays while the profanity filter is ON (empty string = show
    // the original text).
    public sealed class ChatLine
    {
        public ChatLineKind Kind;
        public string Name = string.Empty;   // sender display name
        public string Text = string.Empty;   // the sanitized original
        public string Filtered = string.Empty;
        public ulong SenderClientId;
        public uint Color;                   // name color (packed RGBA); 0 = none
        public long UnixMs;                  // write time; 0 = unknown
        public bool FromHistory;             // recent-history replay

        /// <summary>
        /// With the filter on but Filtered empty, the original text is shown.
        /// </summary>
        public string DisplayText(bool filter) =>
            filter && !string.IsNullOrEmpty(Filtered) ? Filtered : (Text ?? string.Empty);

        // The local HH:mm the line was written; empty when the time is unknown.
        public string LocalTimeText()
        {
            // Zero or negative values are treated as unknown.
            if (UnixMs <= 0) return string.Empty;
            try
            {
                // The time is shown in the device's local zone. Values outside DateTimeOffset's
                // range throw and are caught below.
                return DateTimeOffset.FromUnixTimeMilliseconds(UnixMs).ToLocalTime().ToString("HH:mm");
            }
            catch (ArgumentOutOfRangeException)
            {
                return string.Empty; // garbage timestamp off the wire: no time shown
            }
        }

        public static long NowUnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
