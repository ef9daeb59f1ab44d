using System;

namespace RalteVio.Shared
{
    /// <summary>
    /// Invite join codes: uppercase, six characters from a limited alphabet,
    /// grouped three-three for reading.
    /// </summary>
    public static class InviteCode
    {
        /// <summary>The characters an invite code may contain.</summary>
        public const string Alphabet = "ACDEFHJKMNPRTUVWXY3479";

        /// <summary>Canonical code length, characters (grouped as three-three).</summary>
        public const int Length = 6;

        /// <summary>An example code for hints: an alphabet member, 6 long.</summary>
        public const string Example = "K7MX4R";

        /// <summary>
        /// Uppercase form of what was typed or pasted, with surrounding whitespace,
        /// spaces and dashes removed.
        /// </summary>
        public static string Normalize(string code)
        {
            if (code == null)
            {
                return string.Empty;
            }

            // Unlike FriendCode.Normalize, '#' and '_' are kept, so a friend code never validates
            // as an invite code.
            return code.Trim().Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
        }

        /// <summary>True when what was typed starts with '#', the mark of a friend code.</summary>
        public static bool LooksLikeFriendCode(string code)
        {
            // Checked on the raw text because normalising keeps '#' but it would still fail
            // validation without explaining why.
            return code != null && code.Trim().StartsWith("#");
        }

        /// <summary>A code in the grouped style ("XXX-XXX") for display and for reading aloud;
        /// anything not 6 long comes back unchanged.</summary>
        public static string Format(string code)
        {
            string normalized = Normalize(code);
            if (normalized.Length != Length)
            {
                return code ?? string.Empty;
            }

            // "k7mx4r" becomes "K7M-X4R".
            return normalized.Substring(0, 3) + "-" + normalized.Substring(3);
        }

        /// <summary>
        /// Russian one-liners for invite errors; null when none fits.
        /// </summary>
        public static string ErrorRussian(long status, string errorCode)
        {
            // Rate limiting wins over any other status or code.
            if (errorCode == "rate_limited" || status == 429L)
            {
                return "Слишком много попыток. Подожди несколько минут.";
            }

            if (errorCode == "invite_full")
            {
                return "По этому коду уже вошло много гостей. Попроси новый код.";
            }

            // Both statuses get the same message; callers cannot tell the two apart from it.
            if (status == 404L || status == 410L)
            {
                return "Код неверный или устарел.";
            }

            // Null lets the caller show its own generic message.
            return null;
        }

        /// <summary>
        /// True for a normalised code of 6 alphabet members.
        /// </summary>
        public static bool IsValid(string code)
        {
            string normalized = Normalize(code);
            if (normalized.Length != Length)
            {
                return false;
            }

            for (int i = 0; i < normalized.Length; i++)
            {
                if (Alphabet.IndexOf(normalized[i]) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Russian hint for an invalid code; a friend code is pointed to the friends panel.</summary>
        public static string InvalidHint(string raw)
        {
            if (LooksLikeFriendCode(raw))
            {
                // Length and Example come from the constants, so the hint follows any change to
                // them.
                return "Это ID друга — добавь его в «Друзьях» (O). Код приглашения — " + Length + " символов, например " + Example + ".";
            }

            return "Код — " + Length + " символов, например " + Example + ".";
        }
    }
}
