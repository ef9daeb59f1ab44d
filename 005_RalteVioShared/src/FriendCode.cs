using System;
using System.Text;

namespace RalteVio.Shared
{
    /// <summary>
    /// The friend code: a public handle for a user, six characters from the same
    /// alphabet as an invite code, displayed as "#XXX-XXX".
    /// </summary>
    public static class FriendCode
    {
        /// <summary>Characters per code, WITHOUT the leading '#' and the dash.</summary>
        public const int Length = 6;

        /// <summary>
        /// Uppercase form: surrounding whitespace trimmed, and '#', '-', '_' and spaces dropped.
        /// </summary>
        public static string Normalize(string code)
        {
            // Null yields an empty string, which then fails the length checks.
            if (code == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder(code.Length);
            string trimmed = code.Trim().ToUpperInvariant();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Only these separators are dropped; any other stray character stays and makes the
                // code invalid.
                if (c == '#' || c == '-' || c == ' ' || c == '_')
                {
                    continue;
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// True for a 6-character code from the code alphabet.
        /// </summary>
        public static bool IsValid(string code)
        {
            string normalized = Normalize(code);
            if (normalized.Length != Length)
            {
                return false;
            }

            // Must stay identical to InviteCode.Alphabet, since both kinds of code are described
            // as sharing it.
            const string Alphabet = "ACDEFHJKMNPRTUVWXY3479";
            for (int i = 0; i < normalized.Length; i++)
            {
                if (Alphabet.IndexOf(normalized[i]) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>"#XXX-XXX" — the display form; anything not 6 long comes back unchanged.</summary>
        public static string Format(string code)
        {
            string normalized = Normalize(code);
            if (normalized.Length != Length)
            {
                // Bad input is returned as given, not normalised; null gives an empty string.
                return code ?? string.Empty;
            }

            // "k7m-x4r" becomes "#K7M-X4R".
            return "#" + normalized.Substring(0, 3) + "-" + normalized.Substring(3);
        }
    }
}
