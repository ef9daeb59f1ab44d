/*
 * Checks the networked durak card game pieces: DurakCommandGate screens each seat's commands in a
 * fixed order (seat, input, duplicate id, revision, rate), DurakWire writes and parses the text
 * form of allowed moves, hands and table pairs, DurakPublicState answers seat and turn-clock
 * queries, and DurakTable decides whether a seat anchor sits at a table. Gate checks return null
 * to accept and a reason code to refuse. Remember and WasSeen keep a bounded per-seat history of
 * command ids apart from the rate window.
 */
using System.Text;
using RalteVio.Net;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Net
{
    public class DurakNetTests
    {
        [Fact]
        public void CommandGate_OrderOfRefusals()
        {
            var gate = new DurakCommandGate();
            // Seat 2 is refused before its id is even looked at, so only seats 0 and 1 belong to
            // the table here.
            Assert.Equal("not_at_table", gate.Check(2, "c", 0, 0, 0));
            Assert.Equal("bad_input", gate.Check(0, "", 0, 0, 0));
            // Command ids may be 1 to 64 characters: "" and 65 characters are bad_input, 64 pass.
            Assert.Equal("bad_input", gate.Check(0, new string('x', 65), 0, 0, 0));
            Assert.Null(gate.Check(0, new string('x', 64), 0, 0, 0));
            gate.Remember(0, "a");
            // Duplicate wins over a stale revision; a fresh id is stale.
            Assert.Equal("duplicate", gate.Check(0, "a", 5, 7, 0.1));
            Assert.Equal("stale_revision", gate.Check(0, "b", 5, 7, 0.1));
            Assert.False(gate.WasSeen(1, "a"));                            // seats keep their own ids
        }

        [Fact]
        public void CommandGate_WindowCountsEveryCommand()
        {
            var gate = new DurakCommandGate();
            // Malformed commands use up the allowance too: the 11th in the window is refused.
            for (int i = 0; i < 10; i++) Assert.Equal("bad_input", gate.Check(0, "", 0, 0, 0.0));
            Assert.Equal("cooldown", gate.Check(0, "ok", 0, 0, 0.99));
            Assert.Null(gate.Check(1, "ok", 0, 0, 0.99));                  // the other seat has its own window
            // The window opened at t=0, so at t=1.0 a new one starts and the count begins again.
            Assert.Null(gate.Check(0, "ok", 0, 0, 1.0));                   // a new window one second after its start
            for (int i = 0; i < 9; i++) gate.Check(0, "x", 0, 0, 1.5);
            // One command at 1.0 plus nine at 1.5 use the new window up, so the eleventh at 1.6 is
            // refused.
            Assert.Equal("cooldown", gate.Check(0, "ok", 0, 0, 1.6));
            gate.Remember(0, "kept");
            gate.ResetSeat(0);
            Assert.Null(gate.Check(0, "ok", 0, 0, 1.6));                   // reset clears the window...
            Assert.Equal("duplicate", gate.Check(0, "kept", 0, 0, 1.6));   // ...but not the remembered ids
        }

        [Fact]
        public void CommandGate_RemembersThe256Newest()
        {
            var gate = new DurakCommandGate();
            gate.Remember(0, "first");
            // "first" plus 255 more ids fill the 256-entry history exactly.
            for (int i = 0; i < 255; i++) gate.Remember(0, "id" + i);
            gate.Remember(0, "first");                                     // a repeat does not renew its place
            Assert.True(gate.WasSeen(0, "first"));
            gate.Remember(0, "one more");
            // The next id pushes out the oldest entry, "first", while "id0", now the oldest,
            // stays.
            Assert.False(gate.WasSeen(0, "first"));
            Assert.True(gate.WasSeen(0, "id0"));
        }

        [Fact]
        public void Wire_AllowedAndPairsRoundTrip()
        {
            var sb = new StringBuilder();
            // Each entry is written as action=cards, with ">target" after a target, and entries
            // are joined by ';'.
            DurakWire.AppendAllowed(sb, DurakWire.Attack, new[] { "6H", "6S" }, null);
            DurakWire.AppendAllowed(sb, DurakWire.Defend, new[] { "7H" }, "6H");
            DurakWire.AppendAllowed(sb, DurakWire.Take, null, "6H");       // a target without cards is dropped
            Assert.Equal("attack=6H,6S;defend=7H>6H;take", sb.ToString());

            // The card list is trimmed and blank pieces are skipped, giving three cards.
            DurakPrivateHand hand = DurakWire.ParseHand(3, 9, 1, " 6H, ,6S,7H ", sb.ToString());
            Assert.Equal(new[] { "6H", "6S", "7H" }, hand.Cards);
            Assert.Equal(3, hand.Allowed.Count);
            Assert.Equal("6H", hand.Allowed[1].Target);
            Assert.Equal(new[] { "7H" }, hand.Allowed[1].Cards);
            // An entry without a target parses to an empty string, not null.
            Assert.Equal(string.Empty, hand.Allowed[2].Target);
            // CardPlayable is true when any allowed entry lists the card.
            Assert.True(hand.Has(DurakWire.Take) && hand.CardPlayable("6S") && !hand.CardPlayable("9C") && hand.HasMove);
            // An allowed list holding only "leave" does not count as a move.
            Assert.False(DurakWire.ParseHand(1, 1, 0, null, "leave").HasMove);
            Assert.Empty(DurakWire.ParseHand(1, 1, 0, "", null).Allowed);

            // Each pair is "attack/beating card", with blank pieces skipped; a pair with a second
            // card counts as beaten.
            var pairs = DurakWire.ParsePairs(" 6H/7H, ,8S ");
            Assert.Equal(2, pairs.Count);
            Assert.True(pairs[0].IsBeaten);
            Assert.False(pairs[1].IsBeaten);
            // FormatPairs writes the pairs back without the spaces and blanks of the input.
            Assert.Equal("6H/7H,8S", DurakWire.FormatPairs(pairs));
            Assert.Equal(string.Empty, DurakWire.JoinCards(null));
        }

        [Fact]
        public void PublicState_SeatsAndClock()
        {
            DurakPublicState s = DurakPublicState.Empty();
            Assert.Equal(-1, s.SeatOf(0));                                 // an empty seat's id 0 is not client 0
            // With no attacker set there is no defender either.
            Assert.Equal(-1, s.Defender);
            Assert.Equal(-1f, s.TurnRemaining(5));
            s.Seat1Taken = true; s.Seat1Client = 7; s.Attacker = 1; s.TurnSeat = 1; s.TurnEndsAt = 100;
            Assert.Equal(1, s.SeatOf(7));
            // The defender is the other seat: attacker 1 makes seat 0 defend.
            Assert.Equal(0, s.Defender);
            // Remaining time is TurnEndsAt minus now, 100 - 90 = 10, floored at 0 once past and -1
            // when no turn runs.
            Assert.Equal(10f, s.TurnRemaining(90), 3);
            Assert.Equal(0f, s.TurnRemaining(120));
            Assert.False(s.SeatTaken(2));
            Assert.Equal(0, s.HandCount(5));
            DurakPublicState t = s;
            t.TurnEndsAt = 101;                                            // the last field still counts
            // Changing only the copy's TurnEndsAt makes the two states unequal, so equality
            // compares that field too.
            Assert.NotEqual(s, t);
        }

        /// <summary>
        /// The table root is at the origin; a seat counts when it is not a lie anchor, lies within
        /// 1.6 m, and is either right next to the root or faces it closely enough, the dot of its
        /// facing with the seat-to-root direction being at least -0.25.
        /// </summary>
        [Theory]
        [InlineData(0f, 1f, 0f, -1f, true, false)]                       // lie anchors never count
        [InlineData(0f, 1.7f, 0f, -1f, false, false)]                    // beyond the 1.6 m radius
        [InlineData(0f, 0.3f, 0f, 1f, false, true)]                      // next to the root: facing ignored
        [InlineData(0f, 1f, 0f, 1f, false, false)]                       // facing straight away
        [InlineData(0f, 1f, 0.97f, 0.2425f, false, true)]               // dot -0.2425 >= -0.25
        [InlineData(0f, 1f, 0.96f, 0.28f, false, false)]                 // dot -0.28
        public void TableSeatGeometry(float seatX, float seatZ, float fx, float fz, bool lie, bool expected)
        {
            Assert.Equal(expected, DurakTable.IsTableSeatGeometry(Vector3.zero, new Vector3(seatX, 0.4f, seatZ), new Vector3(fx, 0f, fz), lie));
        }
    }
}
