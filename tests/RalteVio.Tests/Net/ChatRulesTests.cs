/*
 * Checks the chat helpers: ChatRules cleans and length-checks raw text, shortens and escapes it
 * for speech bubbles, picks name colours and builds join and leave lines, while ChatRateLimiter
 * and ChatFilter decide whether a message may be sent and which words are masked. The validators
 * return null when they accept and a reason code string when they refuse, with the cleaned text in
 * an out parameter. ChatLine then chooses between raw and filtered text and formats its timestamp.
 */
using RalteVio.Net;
using Xunit;

namespace RalteVio.Tests.Net
{
    public class ChatRulesTests
    {
        /// <summary>
        /// In the first row, runs of spaces, tabs and newlines collapse to one space and both ends
        /// are trimmed: "  привет\t\n  мир  " becomes "привет мир".
        /// </summary>
        [Theory]
        [InlineData("  привет\t\n  мир  ", null, "привет мир")]
        [InlineData("   \u3164 \u2800 ", "chat_empty", "")]            // invisible letters count as whitespace
        [InlineData("a\u200Bb\uE000c\u0007", null, "abc")]              // format, private use and control dropped
        [InlineData("\U0001F600 ok", null, "\U0001F600 ok")]             // a real pair stays
        [InlineData("\U000E0041hi", null, "hi")]                         // supplementary format (tag) dropped
        [InlineData("e\u0301\u0301\u0301\u0301 \u0301x", null, "e\u0301\u0301 x")] // marks capped at 2, none after a space
        public void Validate_SanitizesOrDenies(string raw, string reason, string clean)
        {
            // A refused row also expects body to be "" rather than null.
            Assert.Equal(reason, ChatRules.Validate(raw, out string body));
            Assert.Equal(clean, body);
        }

        [Fact]
        public void Validate_LengthCaps()
        {
            // The raw cap comes before sanitising: 1001 spaces are too long, not empty.
            Assert.Equal("chat_too_long", ChatRules.Validate(new string(' ', 1001), out _));
            // 1000 raw characters are still within the raw cap, so sanitising runs, leaves
            // nothing, and the refusal is chat_empty.
            Assert.Equal("chat_empty", ChatRules.Validate(new string(' ', 1000), out _));
            Assert.Equal("chat_empty", ChatRules.Validate(null, out _));
            // The cleaned text may hold up to 200 characters: 200 pass and 201 are too long.
            Assert.Null(ChatRules.Validate(new string('a', 200), out _));
            Assert.Equal("chat_too_long", ChatRules.Validate(new string('a', 201), out _));
            // 1000 raw chars that clean down to 200 pass.
            Assert.Null(ChatRules.Validate(new string('a', 200) + new string(' ', 800), out string body));
            // The 800 trailing spaces are trimmed away, leaving exactly the 200 letters.
            Assert.Equal(200, body.Length);
            // Lone surrogates are dropped (attribute strings cannot carry them, hence here).
            Assert.Equal("xyz", ChatRules.Sanitize("x\uD800y\uDC00z"));
        }

        [Fact]
        public void BubbleText_EscapeAndColors()
        {
            // Thirty five-letter words joined by single spaces make 179 characters, well over the
            // bubble limit.
            string words = string.Join(" ", System.Linq.Enumerable.Repeat("слово", 30));
            string bubble = ChatRules.BubbleText(words);
            Assert.EndsWith("слово…", bubble);                           // cut at the last space in reach
            // The cut text plus its ellipsis stays within 100 characters.
            Assert.True(bubble.Length <= 100);
            string longWord = new string('x', 98) + "\U0001F600" + "yyy";
            // With no space to break at, the cut falls by length; 98 x's plus the two-char pair
            // plus "…" would be 101 characters, so the whole pair is dropped and the result is 99
            // characters.
            Assert.Equal(new string('x', 98) + "…", ChatRules.BubbleText(longWord)); // the pair is not split
            Assert.Equal("short", ChatRules.BubbleText("short"));

            // A zero-width space goes in after '<' only where a tag follows, so "<3" stays as
            // typed while "<b>", "</b>" and "<Color>" are broken up regardless of case.
            Assert.Equal("<\u200Bb>x<\u200B/b> <3 <\u200BColor>", ChatRules.EscapeRichText("<b>x</b> <3 <Color>"));
            Assert.Equal("<\u200Bu>x<\u200B/u> <\u200Blink=a>", ChatRules.EscapeRichText("<u>x</u> <link=a>"));
            // NameColor ignores letter case, so "Аня" and "АНЯ" get one colour, and any name maps
            // into NamePalette.
            Assert.Equal(ChatRules.NameColor("Аня"), ChatRules.NameColor("АНЯ"));
            // ColorHex reads a packed RGBA value and drops the last byte: 0xFFB38AFF gives
            // "#FFB38A".
            Assert.Equal("#FFB38A", ChatRules.ColorHex(0xFFB38AFFu));
            Assert.Contains(ChatRules.NameColor("кто-то"), ChatRules.NamePalette);
        }

        [Fact]
        public void SystemLines_FollowBodyAndRole()
        {
            // The "_02" body and the "_M"-ending id count as male regardless of case;
            // "body_base_01" does not.
            Assert.True(ChatRules.IsMaleBody("body_base_02"));
            Assert.True(ChatRules.IsMaleBody("Body_Tall_M"));
            Assert.False(ChatRules.IsMaleBody("body_base_01"));
            // The second argument picks the masculine or feminine verb; the last two flags choose
            // among the returning, at-home and visiting phrasings.
            Assert.Equal("Оля вернулась", ChatRules.JoinText("Оля", false, true, true));
            Assert.Equal("Оля дома", ChatRules.JoinText("Оля", false, true, false));
            Assert.Equal("Петя пришёл в гости", ChatRules.JoinText("Петя", true, false, false));
            // With both flags set, LeaveText gives the host line that says the game waits for
            // their return.
            Assert.Equal("Хозяин Петя отключился — ждём возвращения…", ChatRules.LeaveText("Петя", true, true));
            Assert.Equal("Оля ушла", ChatRules.LeaveText("Оля", false, false));
        }

        [Fact]
        public void RateLimiter_GapAndBurst()
        {
            var limiter = new ChatRateLimiter();
            // Times are in seconds; the first message always finds an empty history.
            Assert.Null(limiter.TryAcquire(0));
            Assert.Equal("chat_too_fast", limiter.TryAcquire(0.5));
            // The minimum gap is 0.8 s: 0.5 s after the first message is refused, 0.8 s passes.
            Assert.Null(limiter.TryAcquire(0.8));                         // exactly the gap passes
            // Together with t=0 and t=0.8, this makes eight accepted messages.
            for (int i = 2; i < 8; i++) Assert.Null(limiter.TryAcquire(i));
            // At t=9 the 10-second window still holds all eight, which is the burst limit.
            Assert.Equal("chat_flood", limiter.TryAcquire(9));            // 8 in the last 10 s
            Assert.Equal("chat_flood", limiter.TryAcquire(9.9));          // refusals are not recorded...
            Assert.Null(limiter.TryAcquire(10));                          // ...and the entry from t=0 expires at 10 s
            // 10.79 is 0.79 s after the message accepted at 10, just under the gap.
            Assert.Equal("chat_too_fast", limiter.TryAcquire(10.79));
        }

        /// <summary>
        /// Each matched word is replaced by one asterisk per character, while spaces, digits and
        /// unmatched words keep their places.
        /// </summary>
        [Theory]
        [InlineData("ну ты сука", "ну ты ****")]
        [InlineData("сукно и бляшка", "сукно и бляшка")]                 // exact forms only; бляш* exempt
        [InlineData("Ёбаный заебал", "****** ******")]                    // ё→е, prefix + root
        [InlineData("распиздяй", "*********")]                            // anywhere root
        [InlineData("хуйня123сучка", "*****123*****")]                   // split at non-letters
        [InlineData("hello fuckers", "hello *******")]
        public void Filter_MasksWholeWords(string text, string expected)
        {
            Assert.Equal(expected, ChatFilter.Apply(text));
        }

        [Fact]
        public void Filter_CleanTextIsUntouched()
        {
            const string clean = "добрый вечер";
            // Assert.Same shows that text with nothing to mask comes back as the same string
            // instance, with no copy made.
            Assert.Same(clean, ChatFilter.Apply(clean));
            // FilteredOrEmpty returns "" when nothing was masked and the masked text otherwise.
            Assert.Equal(string.Empty, ChatFilter.FilteredOrEmpty(clean));
            Assert.Equal("**** ты", ChatFilter.FilteredOrEmpty("сука ты"));
            Assert.Equal(string.Empty, ChatFilter.Apply(null));
        }

        [Fact]
        public void ChatLine_DisplayAndTime()
        {
            var line = new ChatLine { Text = "сука", Filtered = "****" };
            // DisplayText(true) shows Filtered when it is set; a line without Filtered falls back
            // to Text.
            Assert.Equal("****", line.DisplayText(true));
            Assert.Equal("сука", line.DisplayText(false));
            Assert.Equal("ok", new ChatLine { Text = "ok" }.DisplayText(true));
            // A zero or out-of-range timestamp gives no time text instead of a date far in the
            // past or a failure.
            Assert.Equal(string.Empty, new ChatLine { UnixMs = 0 }.LocalTimeText());
            Assert.Equal(string.Empty, new ChatLine { UnixMs = long.MaxValue }.LocalTimeText());
            Assert.Matches("^\\d\\d:\\d\\d$", new ChatLine { UnixMs = ChatLine.NowUnixMs() }.LocalTimeText());
        }
    }
}
