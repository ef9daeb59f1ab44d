/*
 * Checks how DurakEngine turns a deck into a starting DurakState. The seeded shuffle is dealt
 * alternately, six cards per seat; the thirteenth card becomes the trump and stays in the stock,
 * and hands are stored sorted by index. The first attacker is the holder of the lowest trump. When
 * no hand has a trump, the seat comes from the seed's RNG, and a caller can also name it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RalteVio.Rules;
using Xunit;

namespace RalteVio.Tests.Rules
{
    public class DealTests
    {
        [Fact]
        public void NewMatch_DealsTheSeededDeckSixEachWithTheTrumpLast()
        {
            const long seed = 2024;
            DurakState s = DurakEngine.NewMatch(seed);
            Assert.Equal(s.ToCanonicalString(), DurakEngine.NewMatch(seed).ToCanonicalString());

            List<Card> deck = Deck.CreateShuffled(seed);
            for (int seat = 0; seat < 2; seat++)
            {
                // Seat s receives deck positions s, s+2, …, s+10, so seat 0 gets 0, 2, …, 10 and
                // seat 1 gets 1, 3, …, 11; sorting by index matches how hands are kept.
                var dealt = Enumerable.Range(0, 6).Select(i => deck[2 * i + seat])
                    .OrderBy(c => c.Index).ToList();
                Assert.Equal(CardIds.Join(dealt, ","), CardIds.Join(s.GetHand(seat).ToList(), ","));
            }
            Assert.Equal(deck[12], s.TrumpCard);
            // Thirty-six cards minus twelve dealt leaves 24, and that count includes the trump
            // card.
            Assert.Equal(24, s.StockCount);
            Assert.Equal(deck[13], s.Stock[0]);
            Assert.True(s.TrumpInStock);
            Assert.True(s.CheckInvariant(out _));
            Assert.Equal(DurakPhase.Playing, s.Phase);
            Assert.Equal(0, DurakEngine.FindLowestTrumpHolder(s));   // seat 0 holds the lowest trump here
            Assert.Equal(0, s.Attacker);
        }

        [Fact]
        public void FromDeck_SortsHandsAndTheLowestTrumpAttacks()
        {
            // Reversed order: seat 0 holds KD, seat 1 holds QD and AD (trump JD), so seat 1 leads.
            List<Card> deck = Enumerable.Range(0, 36).Select(i => Card.FromIndex(35 - i)).ToList();
            DurakState s = DurakEngine.NewMatchFromDeck(deck, 0);
            // In the printed stock, the trump JD sits last, after the rest of the deck in its
            // dealt order, from 10D down to 6S.
            Assert.Equal("rev=0;phase=Playing;result=None;reason=None;trump=JD;att=1;taking=0;limit=0;"
                + "h0=KD,6C,8C,10C,QC,AC;h1=QD,AD,7C,9C,JC,KC;stock=10D,9D,8D,7D,6D,AH,KH,QH,JH,10H,"
                + "9H,8H,7H,6H,AS,KS,QS,JS,10S,9S,8S,7S,6S,JD;table=;discard=", s.ToCanonicalString());

            // A 35-card deck is refused with ArgumentException rather than dealt.
            Assert.Throws<ArgumentException>(() => DurakEngine.NewMatchFromDeck(deck.Take(35).ToList(), 0));
        }

        [Fact]
        public void NoTrumpInHands_TheSeededRngPicksTheSeat()
        {
            // Hands get spades and 6C..8C, the trump is 6H: nobody holds a trump.
            var order = Enumerable.Range(0, 9).Concat(new[] { 27, 28, 29, 9 })
                .Concat(Enumerable.Range(10, 17)).Concat(Enumerable.Range(30, 6));
            // Deck positions 0–11 hold the nine spades and 6C, 7C, 8C, so position 12, the trump,
            // is 6H (index 9) and no hand has a heart.
            List<Card> deck = order.Select(Card.FromIndex).ToList();
            var seats = new HashSet<int>();
            for (long seed = 0; seed < 10; seed++)
            {
                DurakState s = DurakEngine.NewMatchFromDeck(deck, seed);
                Assert.Equal(-1, DurakEngine.FindLowestTrumpHolder(s));
                // The attacker equals the first NextInt(2) of a fresh generator with the same
                // seed, and the ten seeds must reach both seats.
                Assert.Equal(new DeterministicRng(seed).NextInt(2), s.Attacker);
                seats.Add(s.Attacker);
            }
            Assert.Equal(2, seats.Count);
        }

        [Fact]
        public void FirstAttacker_OverridesTheSeatButNotTheDeal()
        {
            // The regex drops the single-digit att field, so only the deal itself is compared.
            string dealt = Regex.Replace(DurakEngine.NewMatch(9).ToCanonicalString(), ";att=\\d", "");
            for (int first = 0; first < 2; first++)
            {
                DurakState s = DurakEngine.NewMatch(9, first);
                Assert.Equal(first, s.Attacker);
                Assert.Equal(dealt, Regex.Replace(s.ToCanonicalString(), ";att=\\d", ""));
            }
        }
    }
}
