/*
 * Checks the helpers the engine offers beside Apply. TimeoutCommand picks a default move for the
 * DecisionSeat, PlayerView.Create renders what one seat may see, and AllowedActions lists the
 * moves a seat may make. Each is cross-checked against what Apply accepts.
 */
using System.Collections.Generic;
using System.Linq;
using RalteVio.Rules;
using Xunit;
using static RalteVio.Tests.Rules.RulesKit;

namespace RalteVio.Tests.Rules
{
    public class TimeoutViewTests
    {
        [Fact]
        public void Timeouts_AloneFinishADealtMatch()
        {
            DurakState s = DurakEngine.NewMatch(5);
            // Only timeout commands are applied, each from the seat whose decision it is. The
            // invariant is checked after every move, and the match must end by running out of
            // cards within 500 moves.
            for (int i = 0; i < 500 && s.Phase == DurakPhase.Playing; i++)
            {
                ApplyResult r = DurakEngine.Apply(s, DurakEngine.DecisionSeat(s), DurakEngine.TimeoutCommand(s));
                Assert.True(r.Ok, r.Reason);
                Assert.True(r.NewState.CheckInvariant(out string error), error);
                s = r.NewState;
            }
            Assert.Equal(DurakPhase.Finished, s.Phase);
            Assert.Equal(DurakFinishReason.OutOfCards, s.FinishReason);
            // Once the match is finished, there is neither a default move nor a decision seat.
            Assert.Null(DurakEngine.TimeoutCommand(s));
            Assert.Equal(-1, DurakEngine.DecisionSeat(s));
        }

        [Theory]
        [InlineData("h0=7S;h1=9S;stock=6C", "0 attack 7S", "take")]                 // defender to answer
        [InlineData("h0=7S,7H;h1=9S;stock=6C", "0 attack 7S|1 take", "done")]       // after a take
        [InlineData("h0=7S,KS;h1=9S;stock=6C", "0 attack 7S|1 defend 9S 7S", "done")] // all beaten
        [InlineData("h0=9S,7H,6D,7C;h1=9C;stock=6C", "", "attack 7H")]  // lowest non-trump, tie by index
        [InlineData("h0=8D,6D,AD;h1=9C;stock=6C", "", "attack 6D")]     // only trumps: lowest trump
        [InlineData("h0=;h1=9C;stock=6C", "", "leave")]                 // nothing to attack with
        public void TimeoutCommand_IsTheDecisionSeatsAcceptedDefault(string pos, string moves, string expected)
        {
            // In the lead rows 6D is trump, so 7H (index 10) wins the tie with 7C (index 28), and
            // 9S loses on rank.
            DurakState s = After(pos, moves);
            DurakCommand cmd = DurakEngine.TimeoutCommand(s);
            Assert.Equal(expected, cmd.ToString());
            // Each default must also be accepted when sent from the decision seat.
            Assert.True(DurakEngine.Apply(s, DurakEngine.DecisionSeat(s), cmd).Ok);
        }

        [Fact]
        public void PlayerView_ShowsOwnHandOnlyAndHidesTheDrawnTrump()
        {
            DurakState s = Pos("h0=7S,KH;h1=9S,AD;stock=6C,6D");
            // Four cards in hands and two in the stock leave 30 in the discard. The limit of 2
            // matches the defender's two cards.
            Assert.Equal("seat=0;rev=0;phase=playing;result=none;hand=7S,KH;opp=2;table=;trumpsuit=D;trumpcard=6D;"
                + "stock=2;discard=30;att=0;def=1;taking=0;limit=2;allowed=attack[7S,KH][] leave[][]",
                PlayerView.Create(s, 0).ToCanonicalString());
            Play(ref s, "0 attack 7S");
            Assert.Equal("seat=1;rev=1;phase=playing;result=none;hand=9S,AD;opp=1;table=7S;trumpsuit=D;trumpcard=6D;"
                + "stock=2;discard=30;att=0;def=1;taking=0;limit=2;allowed=defend[9S,AD][7S] take[][] leave[][]",
                PlayerView.Create(s, 1).ToCanonicalString());
            // Seat 0 draws 6C and the trump 6D; the trump card is then a private hand card.
            Play(ref s, "1 defend 9S 7S|0 done");
            // The beaten 7S and 9S raise the discard to 32, the successful defender becomes the
            // attacker, and seat 0 now holds three cards.
            Assert.Equal("seat=1;rev=3;phase=playing;result=none;hand=AD;opp=3;table=;trumpsuit=D;trumpcard=-;"
                + "stock=0;discard=32;att=1;def=0;taking=0;limit=3;allowed=attack[AD][] leave[][]",
                PlayerView.Create(s, 1).ToCanonicalString());
        }

        // Every listed card/target is accepted by Apply and every unlisted one is refused.
        [Theory]
        [InlineData("h0=7S,9H,KH;h1=9S,AD,6C,8H;stock=10C", "")]
        [InlineData("h0=7S,9H,KH;h1=9S,AD,6C,8H;stock=10C", "0 attack 7S")]
        [InlineData("h0=7S,9H,KH;h1=9S,AD,6C,8H;stock=10C", "0 attack 7S|1 defend 9S 7S")]
        [InlineData("h0=7S,9H,KH;h1=9S,AD,6C,8H;stock=10C", "0 attack 7S|1 take")]
        [InlineData("h0=7S,7H;h1=9S;stock=10C", "0 attack 7S|1 defend 9S 7S")]
        [InlineData("h0=KH;h1=9S,10S;table=7S,8S;stock=10C", "")]
        [InlineData("h0=AS;h1=6H,7C;stock=10C", "0 attack AS")]  // nothing beats: Take alone
        [InlineData("h0=7S;h1=9S", "0 leave")]
        public void AllowedActions_MatchWhatApplyAccepts(string pos, string moves)
        {
            // The target list and the card list each end with null, so the sweep also tries
            // commands with no target or no card.
            DurakState s = After(pos, moves);
            var tableIds = s.Table.Select(p => p.Attack.Id).Append(null).ToList();
            for (int seat = 0; seat < 2; seat++)
            {
                List<AllowedAction> allowed = DurakEngine.AllowedActions(s, seat);
                // Leave is offered to both seats exactly while the match is being played.
                Assert.Equal(s.Phase == DurakPhase.Playing, allowed.Any(a => a.Type == DurakCommandType.Leave));
                var cards = s.GetHand(seat).Select(c => c.Id).Append(null).ToList();
                for (var type = DurakCommandType.Attack; type <= DurakCommandType.Leave; type++)
                {
                    foreach (string card in cards)
                    {
                        foreach (string target in tableIds)
                        {
                            // An action with an empty Cards or Targets list matches any value in
                            // that field, null included.
                            bool listed = allowed.Any(a => a.Type == type
                                && (a.Cards.Count == 0 || a.Cards.Contains(card))
                                && (a.Targets.Count == 0 || a.Targets.Contains(target)));
                            bool ok = DurakEngine.Apply(s, seat, new DurakCommand(type, card, target)).Ok;
                            // The assertion message names the seat, type, card and target of any
                            // mismatch.
                            Assert.True(listed == ok, seat + " " + type + " " + card + " " + target + " listed=" + listed);
                        }
                    }
                }
            }
        }
    }
}
