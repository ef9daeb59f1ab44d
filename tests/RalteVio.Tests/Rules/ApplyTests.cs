/*
 * Runs DurakEngine.Apply on two-seat positions written in RulesKit's text form and checks the
 * events of each command and, through Canon, the whole state after it. Pos parses a position. Play
 * applies one or more "seat command" steps joined by "|" and replaces the state through ref. After
 * builds a position and replays moves on it. A refused command must hand back the same state
 * object, a reason and no events.
 */
using RalteVio.Rules;
using Xunit;
using static RalteVio.Tests.Rules.RulesKit;

namespace RalteVio.Tests.Rules
{
    public class ApplyTests
    {
        [Fact]
        public void Apply_EveryCommandKind_WithItsEvents()
        {
            DurakState s = Pos("h0=7S,7H,9C,KC,6H,AS;h1=9S,8H,10C,QD,6C,JH;stock=8C,JC,QC,6D");
            string[] steps =
            {
                "0 attack 7S", "Attacked seat=0 card=7S",
                "1 defend 9S 7S", "Defended seat=1 card=9S target=7S",
                "0 throw_in 9C", "ThrownIn seat=0 card=9C",          // rank of a defense card
                "1 take", "TakeDeclared seat=1",
                "0 throw_in 7H", "ThrownIn seat=0 card=7H",          // still allowed after take
                "0 done", "BoutTaken seat=1 count=4|CardsDrawn seat=0 count=3",
            };
            // Steps alternate between a command and its expected events, so the loop advances two
            // at a time and compares the joined event text of each command.
            for (int i = 0; i < steps.Length; i += 2)
            {
                // Over the loop seat 0 plays three cards and draws three of the four stock cards,
                // ending with 6 again with only 6D left in stock. Seat 1 defends with one card and
                // then takes the four table cards: 6 − 1 + 4 = 9.
                Assert.Equal(steps[i + 1], Events(Play(ref s, steps[i])));
            }
            // The taker keeps defending: roles stay, only the attacker drew (the taker holds 9).
            Assert.Equal("rev=6;phase=Playing;result=None;reason=None;trump=6D;att=0;taking=0;limit=0;"
                + "h0=AS,6H,8C,JC,QC,KC;h1=7S,9S,7H,8H,JH,QD,6C,9C,10C;stock=6D;table=", Canon(s));

            // Leaving ends the match at once in the opponent's favour, with FinishReason Leave.
            Assert.Equal("PlayerLeft seat=1|MatchFinished seat=0", Events(Play(ref s, "1 leave")));
            Assert.Equal(DurakResult.Seat0Won, s.Result);
            Assert.Equal(DurakFinishReason.Leave, s.FinishReason);
            Assert.Equal(DurakPhase.Finished, s.Phase);
        }

        /// <summary>
        /// Each seat holds three cards and one card is left in stock; most refusal rows start from
        /// here.
        /// </summary>
        private const string B = "h0=7S,9H,KH;h1=8S,9S,AD;stock=10C";

        /// <summary>
        /// Each row gives a position, the moves before the command ("" for none), the seat and
        /// command, and the expected reason. The LimitReached rows follow the defender's hand at
        /// the attack: an empty h1 allows no attack card, and a one-card h1 allows no throw-in
        /// after the first card is beaten.
        /// </summary>
        [Theory]
        [InlineData(B, "", -1, "leave", DurakReasons.InvalidCommand)]
        [InlineData(B, "1 leave", 0, "leave", DurakReasons.GameOver)]
        [InlineData(B, "", 1, "attack 8S", DurakReasons.NotYourTurn)]
        [InlineData(B, "0 attack 7S", 0, "attack 9H", DurakReasons.InvalidCommand)]
        [InlineData(B, "", 0, "attack 1H", DurakReasons.IllegalCard)]
        [InlineData(B, "", 0, "attack 8S", DurakReasons.CardNotInHand)]
        [InlineData("h0=7S;stock=10C", "", 0, "attack 7S", DurakReasons.LimitReached)]
        [InlineData(B, "0 attack 7S", 1, "throw_in 8S", DurakReasons.NotYourTurn)]
        [InlineData(B, "", 0, "throw_in 7S", DurakReasons.InvalidCommand)]
        [InlineData("h0=7S,7H;h1=9S;stock=10C", "0 attack 7S|1 defend 9S 7S", 0, "throw_in 7H", DurakReasons.LimitReached)]
        [InlineData(B, "0 attack 7S|1 defend 9S 7S", 0, "throw_in KH", DurakReasons.RankNotOnTable)]
        [InlineData(B, "0 attack 7S", 0, "defend 9H 7S", DurakReasons.NotYourTurn)]
        [InlineData(B, "0 attack 7S|1 take", 1, "defend 9S 7S", DurakReasons.AlreadyTaking)]
        [InlineData(B, "0 attack 7S|1 defend 9S 7S", 1, "defend AD 7S", DurakReasons.NoUnbeatenCards)]
        [InlineData(B, "0 attack 7S", 1, "defend 9S X", DurakReasons.InvalidCommand)]
        [InlineData(B, "0 attack 7S|1 defend 9S 7S|0 throw_in 9H", 1, "defend AD 9S", DurakReasons.InvalidCommand)]
        [InlineData(B, "0 attack 7S|1 defend 9S 7S|0 throw_in 9H", 1, "defend AD 7S", DurakReasons.TargetAlreadyBeaten)]
        [InlineData(B, "0 attack 9H", 1, "defend 8S 9H", DurakReasons.CannotBeat)]
        [InlineData(B, "0 attack 7S", 0, "take", DurakReasons.NotYourTurn)]
        [InlineData(B, "0 attack 7S|1 take", 1, "take", DurakReasons.AlreadyTaking)]
        [InlineData(B, "0 attack 7S|1 defend 9S 7S", 1, "take", DurakReasons.NoUnbeatenCards)]
        [InlineData(B, "0 attack 7S", 1, "done", DurakReasons.NotYourTurn)]
        [InlineData(B, "", 0, "done", DurakReasons.InvalidCommand)]
        [InlineData(B, "0 attack 7S", 0, "done", DurakReasons.NotAllBeaten)]
        public void Apply_RefusesWithReason_AndKeepsTheSameState(string pos, string moves, int seat, string cmd, string reason)
        {
            DurakState s = After(pos, moves);
            // Cmd parses the command text; Apply returns the result without changing s, which the
            // next lines check.
            ApplyResult r = DurakEngine.Apply(s, seat, Cmd(cmd));
            Assert.False(r.Ok);
            Assert.Equal(reason, r.Reason);
            // Same checks reference identity: a refusal returns the very object it was given, not
            // a copy.
            Assert.Same(s, r.NewState);
            Assert.Empty(r.Events);
        }

        [Fact]
        public void Apply_NullCommandIsInvalid()
        {
            // A null command is refused as InvalidCommand rather than throwing.
            Assert.Equal(DurakReasons.InvalidCommand, DurakEngine.Apply(Pos(B), 0, null).Reason);
        }

        [Fact]
        public void BoutLimit_IsFrozenAtTheAttackAndCappedAtSix()
        {
            DurakState s = Pos("h0=7S,7H,KS;h1=9S,10S;stock=6C,8C");
            // Seat 1 holds two cards at the attack, so the bout limit becomes 2. After it defends
            // with 9S it holds one card, but the limit does not drop.
            Play(ref s, "0 attack 7S|1 defend 9S 7S");
            // The defender now holds one card, but the limit set by the attack stays 2.
            Assert.Equal(2, DurakEngine.EffectiveBoutLimit(s));
            // The throw-in of 7H is the second attack card, still inside the limit of 2.
            Play(ref s, "0 throw_in 7H");

            DurakState big = Pos("h0=7S;h1=6H,7H,8H,9H,10H,JH,QH,KH,AH;stock=6C");
            // Nine cards in the defender's hand still give a limit of 6, and the attack stores
            // that 6 in BoutLimit.
            Assert.Equal(6, DurakEngine.EffectiveBoutLimit(big));
            Play(ref big, "0 attack 7S");
            Assert.Equal(6, big.BoutLimit);
        }

        // Bout endings: auto-close (empty stock, attacker out of cards), game end and draw order.
        [Theory]
        [InlineData("h0=7S;h1=9S", "0 attack 7S|1 defend 9S 7S",
            "Defended seat=1 card=9S target=7S|BoutDiscarded seat=0 count=2|MatchFinished seat=-1",
            "rev=2;phase=Finished;result=Draw;reason=OutOfCards;trump=6D;att=0;taking=0;limit=0;h0=;h1=;stock=;table=")]
        [InlineData("h0=7S,7H;h1=9S,8C", "0 attack 7S|1 take|0 throw_in 7H",
            "ThrownIn seat=0 card=7H|BoutTaken seat=1 count=2|MatchFinished seat=0",
            "rev=3;phase=Finished;result=Seat0Won;reason=OutOfCards;trump=6D;att=0;taking=0;limit=0;h0=;h1=7S,9S,7H,8C;stock=;table=")]
        [InlineData("h0=7S;h1=9S", "0 attack 7S",
            "Attacked seat=0 card=7S",
            "rev=1;phase=Playing;result=None;reason=None;trump=6D;att=0;taking=0;limit=1;h0=;h1=9S;stock=;table=7S")]
        [InlineData("h0=7S,KS;h1=9S", "0 attack 7S|1 defend 9S 7S|0 done",
            "BoutDiscarded seat=0 count=2|MatchFinished seat=1",
            "rev=3;phase=Finished;result=Seat1Won;reason=OutOfCards;trump=6D;att=0;taking=0;limit=0;h0=KS;h1=;stock=;table=")]
        [InlineData("h0=7S,8S,10S,JS,QS;h1=9S;stock=6C,8C,9C", "0 attack 7S|1 defend 9S 7S|0 done",
            "BoutDiscarded seat=0 count=2|CardsDrawn seat=0 count=2|CardsDrawn seat=1 count=1|RolesChanged seat=1",
            "rev=3;phase=Playing;result=None;reason=None;trump=6D;att=1;taking=0;limit=0;h0=8S,10S,JS,QS,6C,8C;h1=9C;stock=;table=")]
        public void BoutEnd_DiscardOrTakeDrawAndGameEnd(string pos, string moves, string events, string canon)
        {
            DurakState s = Pos(pos);
            // Play returns only the last command's result, so each expected event string begins
            // with the final move. For example, in the last row seat 0 is down to four cards after
            // the bout, draws 6C and 8C back to six, seat 1 draws 9C and the roles swap (att=1).
            Assert.Equal(events, Events(Play(ref s, moves)));
            // In the third row the attacker is out of cards while 7S is still unbeaten, so the
            // game goes on with limit 1. In the first row both hands and the stock are empty after
            // the discard, which gives a draw.
            Assert.Equal(canon, Canon(s));
        }
    }
}
