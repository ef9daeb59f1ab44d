/*
 * Pins down how invite and friend codes are cleaned, checked and displayed, and how invite-code
 * failures map to Russian messages for the player. Normalize drops spaces and dashes and
 * uppercases, and friend codes also drop '#' and '_'. Format shows six characters as three, dash,
 * three, and friend codes gain a leading '#'.
 */
using RalteVio.Shared;
using Xunit;

namespace RalteVio.Tests.Shared
{
    public class CodeTests
    {
        [Fact]
        public void InviteAndFriendCodes_NormalizeValidateFormat()
        {
            Assert.Equal("K7MX4R", InviteCode.Normalize(" k7m-x4r "));
            Assert.True(InviteCode.IsValid(" k7m-x4r "));
            // Format normalizes first, so the space between the groups is removed before the dash
            // goes in.
            Assert.Equal("K7M-X4R", InviteCode.Format("k7m x4r"));

            Assert.Equal("K7MX4R", FriendCode.Normalize(" #k7m_x4r "));
            Assert.True(FriendCode.IsValid("#K7M-X4R"));
            Assert.Equal("#K7M-X4R", FriendCode.Format("k7m-x4r"));
        }

        /// <summary>
        /// A valid code is exactly six alphabet characters after normalizing, so five or seven
        /// characters fail and null is refused rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("#K7MX4R", false, true)]   // '#' and '_' are dropped only from friend codes
        [InlineData("K7M_X4R", false, true)]
        [InlineData("ACDEFH", true, true)]
        [InlineData("XY3479", true, true)]
        [InlineData("K7MX4B", false, false)]   // B, O, 0, 1, 2 ... are not in the alphabet
        [InlineData("OOOOOO", false, false)]
        [InlineData("K7M0X4", false, false)]
        [InlineData("K7MX4", false, false)]
        [InlineData("K7MX4RR", false, false)]
        [InlineData(null, false, false)]
        public void Codes_LengthAndAlphabet(string code, bool invite, bool friend)
        {
            Assert.Equal(invite, InviteCode.IsValid(code));
            Assert.Equal(friend, FriendCode.IsValid(code));
        }

        [Fact]
        public void Codes_BadInputFormatsUnchanged_AndFriendCodeHint()
        {
            // Text that does not normalize to a valid code comes back as given, and null becomes
            // the empty string rather than null.
            Assert.Equal("abc", InviteCode.Format("abc"));
            Assert.Equal("", InviteCode.Format(null));
            Assert.Equal("#ab", FriendCode.Format("#ab"));
            Assert.Equal("", FriendCode.Format(null));

            // The leading '#' after whitespace is what marks a friend code, so the same code
            // without it is not flagged.
            Assert.True(InviteCode.LooksLikeFriendCode("  #K7M-X4R"));
            Assert.False(InviteCode.LooksLikeFriendCode("K7M-X4R"));
            Assert.Contains("«Друзьях»", InviteCode.InvalidHint("#K7M"));
            Assert.Equal("Код — 6 символов, например K7MX4R.", InviteCode.InvalidHint("K7M"));
        }

        /// <summary>
        /// A 429 status or a rate_limited code gives the rate-limit text, and 429 wins even over
        /// invite_full. Otherwise invite_full gives its own text, and 404 or 410 fall back to the
        /// invalid-or-expired text. A 500, or status 0 with network_error, returns null.
        /// </summary>
        [Theory]
        [InlineData(429, null, "Слишком много попыток. Подожди несколько минут.")]
        [InlineData(404, "rate_limited", "Слишком много попыток. Подожди несколько минут.")]
        [InlineData(429, "invite_full", "Слишком много попыток. Подожди несколько минут.")]
        [InlineData(404, "invite_full", "По этому коду уже вошло много гостей. Попроси новый код.")]
        [InlineData(404, null, "Код неверный или устарел.")]
        [InlineData(410, "other", "Код неверный или устарел.")]
        [InlineData(500, null, null)]
        [InlineData(0, "network_error", null)]
        public void InviteCode_ErrorRussian_Precedence(long status, string code, string expected)
        {
            Assert.Equal(expected, InviteCode.ErrorRussian(status, code));
        }
    }
}
