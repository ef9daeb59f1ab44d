using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RalteVio.Net
{
    // Chat limits, deny codes, text sanitizing and the system-line texts.
    // No Unity/TMP dependency.
    public static class ChatRules
    {
        public const int MaxChars = 200;
        // Raw input accepted before sanitizing, so a huge paste is rejected
        // before a buffer of its full length is allocated.
        public const int MaxRawChars = 1_000;
        public const int HistorySize = 50;
        // One line per 0.8 s, burst of 8 per 10 s.
        public const double MinIntervalSeconds = 0.8;
        public const double BurstWindowSeconds = 10.0;
        public const int BurstMax = 8;
        public const float BubbleSeconds = 5f;
        public const int BubbleMaxChars = 100;
        public const int MaxCombiningMarks = 2;

        // Deny codes returned to the sending client; DenyText gives the
        // user-facing Russian text for each.
        public const string DenyEmpty = "chat_empty";
        public const string DenyTooLong = "chat_too_long";
        public const string DenyTooFast = "chat_too_fast";
        public const string DenyFlood = "chat_flood";

        public static string DenyText(string code)
        {
            switch (code)
            {
                case DenyEmpty: return "Пустое сообщение не отправлено.";
                case DenyTooLong: return "Слишком длинное сообщение — не больше "
                                         + MaxChars + " символов.";
                case DenyTooFast: return "Не так быстро — подожди секунду.";
                case DenyFlood: return "Слишком много сообщений подряд — подожди немного.";
                default: return "Сообщение не отправлено.";
            }
        }

        // -------------------------------------------------- sanitizer/filter

        // Normalize then keep only visible characters. Rules:
        //  - newlines/tabs/runs of whitespace → single spaces, no leading/trailing whitespace;
        //  - invisible letters (Hangul fillers U+115F/U+1160/U+3164/U+FFA0,
        //    braille blank U+2800) are treated like whitespace;
        //  - control, format, private-use and unassigned characters and lone
        //    surrogates are removed; surrogate pairs in the format or
        //    private-use categories are removed too, other pairs are kept;
        //  - NonSpacingMark/EnclosingMark are kept only directly after a kept
        //    character (never at the start or after whitespace), and runs of
        //    them are capped at MaxCombiningMarks. SpacingCombiningMark (Mc)
        //    is kept like a normal character.
        public static string Sanitize(string raw)
        {
            // Null and empty both yield an empty string.
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // The output never exceeds the input length, so the raw length is a safe capacity.
            var sb = new StringBuilder(raw.Length);
            bool pendingSpace = false;
            int combiningRun = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // A surrogate pair is classified as one code point; halves seen alone are dropped.
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
                    {
                        // Supplementary-plane format characters (emoji tags) and
                        // private-use code points are dropped; everything else
                        // passes through as a pair.
                        var category = CharUnicodeInfo.GetUnicodeCategory(raw, i);
                        if (category == UnicodeCategory.PrivateUse
                            || category == UnicodeCategory.Format) { i++; continue; }
                        if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                        sb.Append(c).Append(raw[i + 1]);
                        combiningRun = 0;   // real letter: combining runs reset
                        i++;
                    }
                    continue;               // unpaired high surrogate: dropped
                }
                if (char.IsLowSurrogate(c)) continue;   // unpaired low surrogate: dropped
                if (char.IsWhiteSpace(c) || IsInvisibleLetter(c))
                {
                    // Leading whitespace is never recorded. Trailing whitespace is never emitted,
                    // because the pending space is only written before a kept character.
                    if (sb.Length > 0) pendingSpace = true;
                    combiningRun = 0;
                    continue;
                }
                if (char.IsControl(c)) continue;        // NUL/bell/DEL and friends
                var charCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                switch (charCategory)
                {
                    case UnicodeCategory.Format:            // ZWSP/ZWNJ/ZWJ/LRM/RLM/BOM...
                    case UnicodeCategory.PrivateUse:
                    case UnicodeCategory.OtherNotAssigned:
                        continue;
                }
                if (charCategory == UnicodeCategory.NonSpacingMark
                    || charCategory == UnicodeCategory.EnclosingMark)
                {
                    // A mark needs a kept character right before it; whitespace
                    // in between severs the link. Dropping keeps
                    // ``pendingSpace``, so "one ^" still yields "one" with
                    // no trailing whitespace.
                    if (sb.Length == 0 || pendingSpace) continue;
                    // For example, a letter followed by four combining marks keeps the letter and
                    // two marks.
                    if (combiningRun < MaxCombiningMarks) { combiningRun++; sb.Append(c); }
                    continue;
                }
                combiningRun = 0;                       // everything else resets combining runs
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);                           // SpacingCombiningMark (Mc) included
            }
            return sb.ToString();
        }

        private static bool IsInvisibleLetter(char c) =>
            c == '\u115F' || c == '\u1160' || c == '\u3164' || c == '\uFFA0' || c == '\u2800';

        /// <summary>
        /// Returns null on success or a deny code. A null raw sanitizes to empty and gets
        /// DenyEmpty. The 1000-character raw cap is checked before the 200-character clean cap.
        /// </summary>
        public static string Validate(string raw, out string clean)
        {
            clean = string.Empty;
            // Reject an absurdly long raw submission before sanitizing
            // allocates a StringBuilder of its full length.
            if (raw != null && raw.Length > MaxRawChars) return DenyTooLong;
            clean = Sanitize(raw);
            if (clean.Length == 0) return DenyEmpty;
            if (clean.Length > MaxChars) return DenyTooLong;
            return null;
        }

        // The bubble above a head shows a short view; the log line keeps the
        // whole message. Cut on a codepoint boundary (preferring a nearby
        // space), leaving room for the ellipsis.
        public static string BubbleText(string text, int maxChars = BubbleMaxChars)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars) return text ?? string.Empty;
            // With maxChars 100, at most 99 characters are kept plus "…", so the result stays
            // within 100. The cut steps back so it never splits a surrogate pair.
            int cut = maxChars - 1;
            if (cut > 0 && char.IsLowSurrogate(text[cut]) && char.IsHighSurrogate(text[cut - 1])) cut--;
            // This searches backward at most 24 characters for a space. The space is used only if
            // it falls past half of maxChars, so a long word is cut mid-word rather than losing
            // over half.
            int space = text.LastIndexOf(' ', cut, Math.Min(cut + 1, 24));
            if (space > maxChars / 2) cut = space;
            return text.Substring(0, cut).TrimEnd() + "…";
        }

        // TMP rich-text escape: a zero-width space after every '<' (or "</")
        // followed by a letter that can start a TMP tag, so the chat panel
        // renders the message text verbatim instead of applying typed markup.
        public static string EscapeRichText(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? string.Empty;
            var sb = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                sb.Append(ch);
                if (ch != '<' || i + 1 >= text.Length) continue;
                // Both "<x" and "</x" are checked: the letter after an optional slash decides.
                int tag = text[i + 1] == '/' ? i + 2 : i + 1;
                if (tag < text.Length && char.IsLetter(text[tag])) sb.Append('\u200B');
            }
            return sb.ToString();
        }

        // Name color is a pure function of the name, case-insensitive, so every
        // client picks the same color for the same sender.
        public static uint NameColor(string name)
        {
            uint hash = 2166136261u; // FNV-1a over case-folded UTF-16 units
            string key = (name ?? string.Empty).ToLowerInvariant();
            for (int i = 0; i < key.Length; i++)
            {
                // The hash runs over UTF-16 units of the lowercased name, so "Ann" and "ANN" map
                // to the same colour.
                hash ^= key[i];
                hash *= 16777619u;
            }
            // The modulo keeps the index within the palette; changing the palette size or order
            // recolours every name.
            return NamePalette[(int)(hash % (uint)NamePalette.Length)];
        }

        // Packed RGBA → "#RRGGBB" for <color=...> (alpha dropped).
        public static string ColorHex(uint rgba) => "#" + ((rgba >> 8) & 0xFFFFFF).ToString("X6");

        public static readonly uint[] NamePalette =
        {
            0xFFB38AFFu, 0x8FD3FFFFu, 0xB8E986FFu, 0xF7A8D8FFu,
            0xFFD86BFFu, 0xC3A6FFFFu, 0x7FE0C8FFu, 0xFF9E9EFFu
        };

        // -------------------------------------------------- system lines

        public static bool IsMaleBody(string bodyId)
        {
            if (string.IsNullOrEmpty(bodyId)) return false;
            var id = bodyId.ToLowerInvariant();
            // Any of the three rules marks the body as male; everything else, including empty, is
            // treated as female.
            return id == "body_base_02" || id.Contains("_male") || id.EndsWith("_m");
        }

        public static string JoinText(string name, bool male, bool owner, bool returned)
        {
            if (returned) return name + (male ? " вернулся" : " вернулась");
            if (owner) return name + " дома";
            return name + (male ? " пришёл в гости" : " пришла в гости");
        }

        public static string LeaveText(string name, bool male, bool owner)
        {
            if (owner) return (male ? "Хозяин " : "Хозяйка ") + name
                              + (male ? " отключился" : " отключилась") + " — ждём возвращения…";
            return name + (male ? " ушёл" : " ушла");
        }
    }

    // Sliding-window limiter: at most BurstMax lines per BurstWindowSeconds,
    // with a MinIntervalSeconds floor between lines. ``now`` is a monotonic
    // clock in seconds.
    public sealed class ChatRateLimiter
    {
        private readonly Queue<double> recent = new Queue<double>();
        /// <summary>
        /// NegativeInfinity lets the very first call pass the interval check.
        /// </summary>
        private double last = double.NegativeInfinity;

        public string TryAcquire(double now)
        {
            // A call denied here is not recorded, so spamming does not extend the wait.
            if (now - last < ChatRules.MinIntervalSeconds) return ChatRules.DenyTooFast;
            // Entries exactly 10 s old expire. The queue holds at most BurstMax times.
            while (recent.Count > 0 && now - recent.Peek() >= ChatRules.BurstWindowSeconds)
                recent.Dequeue();
            // A denied call neither enqueues nor moves last.
            if (recent.Count >= ChatRules.BurstMax) return ChatRules.DenyFlood;
            recent.Enqueue(now);
            last = now;
            return null;
        }
    }
}
