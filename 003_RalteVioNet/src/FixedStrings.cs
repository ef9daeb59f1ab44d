/*
 * Converts strings to Unity fixed-size strings. Each string is first trimmed one whole character
 * at a time until its UTF-8 form fits the byte limit given by Max64 or Max128. Null or empty
 * input, or input trimmed to nothing, yields the default empty fixed string.
 */
using System.Text;
using Unity.Collections;

namespace RalteVio.Net
{
    public static class FixedStrings
    {
        public const int Max64 = 61;
        public const int Max128 = 125;

        public static FixedString64Bytes To64(string value)
        {
            FixedString64Bytes result = default;
            string clean = Truncate(value, Max64);
            if (clean.Length > 0)
            {
                result = new FixedString64Bytes(clean);
            }
            return result;
        }

        public static FixedString128Bytes To128(string value)
        {
            FixedString128Bytes result = default;
            string clean = Truncate(value, Max128);
            if (clean.Length > 0)
            {
                result = new FixedString128Bytes(clean);
            }
            return result;
        }

        public static string Truncate(string value, int maxBytes)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string clean = value;
            // Each pass drops one character and recounts the bytes. For example, "añ" with a limit
            // of 2 is 3 bytes, so "ñ" goes and "a" remains.
            while (clean.Length > 0 && Encoding.UTF8.GetByteCount(clean) > maxBytes)
            {
                int removeFrom = clean.Length - 1;
                // A surrogate pair is removed together, so no lone high surrogate is left at the
                // end.
                if (removeFrom > 0 &&
                    char.IsLowSurrogate(clean[removeFrom]) &&
                    char.IsHighSurrogate(clean[removeFrom - 1]))
                {
                    removeFrom--;
                }
                clean = clean.Substring(0, removeFrom);
            }
            return clean;
        }
    }
}
