/*
 * Covers three text-facing parts of the rules. DurakState.FromSetup builds a position from named
 * cards, and DurakCommand parses and prints commands and their wire names. MatchLog records
 * seat-and-command lines under a seed header and replays them from a fresh match. Positions come
 * from RulesKit.Pos, so unnamed cards fill the discard unless fill=0.
 */
using System;
using System.Linq;
using System.Text;
using RalteVio.Rules;
using Xunit;
using static RalteVio.Tests.Rules.RulesKit;

namespace RalteVio.Tests.Rules
{
    public class SetupCommandLogTests
    {
        [Fact]
        public void FromSetup_SortsFillsTheDiscardAndDerivesTheLimit()
        {
            DurakState s = Pos("h0=KH;h1=QS,10S,JS;table=7S/9S,8S");
            // Limit = min(6, defender hand 3 + 1 beaten); the unnamed trump 6D lands in the discard.
            Assert.Equal("rev=0;phase=Playing;result=None;reason=None;trump=6D;att=0;taking=0;limit=4;"
                + "h0=KH;h1=10S,JS,QS;stock=;table=7S/9S,8S", Canon(s));
            // One card in h0, three in h1 and three on the table leave 36 − 7 = 29 for the
            // discard.
            Assert.Equal(29, s.DiscardCount);
            Assert.Contains(Card.Parse("6D"), s.Discard);
            Assert.False(s.TrumpInStock);
            // A passing check also leaves the error text null.
            Assert.True(s.CheckInvariant(out string error));
            Assert.Null(error);
        }

        [Theory]
        [InlineData("h0=7S;h1=7S", "Duplicate CardId: 7S")]
        [InlineData("h0=7X", "Invalid CardId: 7X")]
        [InlineData("h0=7S;trump=1H", "Invalid trump CardId: 1H")]
        [InlineData("h0=7S;att=2", "Attacker must be 0 or 1")]
        [InlineData("h0=7S;h1=9S;fill=0", "card_count=2")]
        public void FromSetup_RejectsBadPositions(string spec, string message)
        {
            // Each message is matched as a substring of the ArgumentException text. With fill=0
            // the two named cards fall short of a deck, and the message carries their count.
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => Pos(spec)).Message);
        }

        [Theory]
        [InlineData("defend 9H 7H", "defend 9H 7H", "9H", "7H")]
        [InlineData("take", "take", null, null)]
        [InlineData("defend - 9H", "defend - 9H", null, "9H")]
        [InlineData("throw_in  7S", "throw_in 7S", "7S", null)]
        [InlineData("take - -", "take", null, null)]
        public void CommandText_RoundTrips(string text, string printed, string card, string target)
        {
            // Runs of spaces split the fields and a dash stands for no value. Trailing empty
            // fields are not printed, but a missing card before a target prints as a dash.
            DurakCommand cmd = Cmd(text);
            Assert.Equal(card, cmd.Card);
            Assert.Equal(target, cmd.Target);
            Assert.Equal(printed, cmd.ToString());
        }

        [Theory]
        [InlineData("attack 7S 8S 9S")]
        [InlineData("hit 7S")]
        [InlineData("Attack 7S")]
        [InlineData("")]
        [InlineData(null)]
        public void CommandText_RejectsUnknownVerbsAndExtraFields(string text)
        {
            // Verbs are case-sensitive, at most a card and a target may follow, and a failed parse
            // hands back null.
            Assert.False(DurakCommand.TryParse(text, out DurakCommand cmd));
            Assert.Null(cmd);
        }

        [Fact]
        public void CommandText_EmptyFieldsPrintAsDashesAndWireNamesRoundTrip()
        {
            // 003 sends "" for a missing card or target.
            Assert.Equal("take - -", new DurakCommand(DurakCommandType.Take, "", "").ToString());
            // Every command type from Attack through Leave must map to a wire name and back to the
            // same type.
            for (var type = DurakCommandType.Attack; type <= DurakCommandType.Leave; type++)
            {
                Assert.True(DurakCommand.TryParseWireName(DurakCommand.ToWireName(type), out DurakCommandType back));
                Assert.Equal(type, back);
            }
            Assert.Equal("throw_in", DurakCommand.ToWireName(DurakCommandType.ThrowIn));
        }

        [Fact]
        public void MatchLog_TextAndAppendReplayToTheLiveState_SkippingRefusedEntries()
        {
            DurakState live = DurakEngine.NewMatch(77, 1);
            // The log keeps the seed and first attacker, so Replay can rebuild the same start as
            // NewMatch(77, 1).
            var log = new MatchLog(77, 1);
            var text = new StringBuilder("seed=77 first=1\n");
            // Refused (nothing on the table to close): replay must skip it and go on.
            log.Append(1, DurakCommand.Done());
            text.Append("1 done\n");
            // Each seat plays the first allowed action that is not Leave, with its first card/target.
            for (int i = 0; i < 1000 && live.Phase == DurakPhase.Playing; i++)
            {
                // DecisionSeat names whose move it is. The cap of 1000 moves only bounds the loop,
                // and the match must finish before reaching it.
                int seat = DurakEngine.DecisionSeat(live);
                AllowedAction a = DurakEngine.AllowedActions(live, seat).First();
                var cmd = new DurakCommand(a.Type, a.Cards.FirstOrDefault(), a.Targets.FirstOrDefault());
                ApplyResult r = DurakEngine.Apply(live, seat, cmd);
                Assert.True(r.Ok, r.Reason);
                live = r.NewState;
                log.Append(seat, cmd);
                text.Append(seat).Append(' ').Append(cmd).Append('\n');
            }
            Assert.Equal(DurakPhase.Finished, live.Phase);
            Assert.True(MatchLog.TryParse(text.ToString(), out MatchLog parsed));
            // The count includes the refused entry, so both logs hold every appended line, not
            // only the accepted ones.
            Assert.Equal(log.Count, parsed.Count);
            Assert.Equal(live.ToCanonicalString(), parsed.Replay().ToCanonicalString());
            Assert.Equal(live.ToCanonicalString(), log.Replay().ToCanonicalString());
        }

        [Theory]
        [InlineData("seed=5", true, 5, -1, 0)]
        [InlineData("seed=-5 first=1\r\n\r\n0 take\r\n", true, -5, 1, 1)]
        [InlineData("seed=5 first=2", false, 0, 0, 0)]
        [InlineData("seed=5 foo=1", false, 0, 0, 0)]
        [InlineData("seed=x", false, 0, 0, 0)]
        [InlineData("first=1\n0 take", false, 0, 0, 0)]
        [InlineData("seed=5\ntake", false, 0, 0, 0)]
        [InlineData("seed=5\nx take", false, 0, 0, 0)]
        [InlineData("seed=5\n0 jump", false, 0, 0, 0)]
        public void MatchLog_HeaderAndLineRules(string text, bool ok, long seed, int first, int count)
        {
            // The header needs seed and allows only first=0 or 1; without first, the log reports
            // −1. Blank lines and CRLF endings are skipped, and each move line must start with a
            // numeric seat and a known verb.
            Assert.Equal(ok, MatchLog.TryParse(text, out MatchLog log));
            if (!ok) return;
            Assert.Equal(seed, log.Seed);
            Assert.Equal(first, log.FirstAttacker);
            Assert.Equal(count, log.Count);
        }
    }
}
