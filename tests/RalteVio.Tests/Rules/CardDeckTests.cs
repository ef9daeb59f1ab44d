/*
 * Pins down the card model the rules rest on. Ids parse strictly as rank then suit into an index
 * from 0 to 35, and index and id convert both ways through Card.FromIndex and CardIds.AllIds.
 * Beats compares a defense with an attack under a trump suit. DeterministicRng gives a repeatable
 * sequence per seed, and Deck builds ordered, seeded-shuffled and checked 36-card decks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalteVio.Rules;
using Xunit;

namespace RalteVio.Tests.Rules
{
    public class CardDeckTests
    {
        /// <summary>
        /// The indexes fit suit blocks of nine ranks, 6 to A, in the order S, H, D, C: 10H is 9 + 4
        /// = 13, 10D is 18 + 4 = 22 and AC is 27 + 8 = 35. Lower case, padding, extra characters,
        /// rank 1 or 100, a bare rank, empty and null all fail.
        /// </summary>
        [Theory]
        [InlineData("6S", 0)]
        [InlineData("10H", 13)]
        [InlineData("10D", 22)]
        [InlineData("AC", 35)]
        [InlineData("10", -1)]
        [InlineData("1H", -1)]
        [InlineData("6s", -1)]
        [InlineData(" 6S", -1)]
        [InlineData("6SS", -1)]
        [InlineData("100H", -1)]
        [InlineData("", -1)]
        [InlineData(null, -1)]
        public void CardId_ParsesOnlyRankThenSuit(string id, int index)
        {
            bool ok = Card.TryParse(id, out Card card);
            Assert.Equal(index >= 0, ok);
            if (ok)
            {
                Assert.Equal(index, card.Index);
                Assert.Equal(id, card.Id);
            }
            else
            {
                // A failed TryParse leaves the default card, which reports itself invalid, and
                // Parse throws instead of returning it.
                Assert.False(card.IsValid);
                Assert.Throws<FormatException>(() => Card.Parse(id));
            }
        }

        [Fact]
        public void AllIds_FollowTheIndexOrder()
        {
            List<string> ids = CardIds.AllIds();
            // Distinct catches a repeated id; the loop then ties position i of the list to index i
            // in both directions.
            Assert.Equal(36, ids.Distinct().Count());
            for (int i = 0; i < 36; i++)
            {
                Assert.Equal(ids[i], Card.FromIndex(i).Id);
                Assert.Equal(i, Card.Parse(ids[i]).Index);
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => Card.FromIndex(36));
        }

        // Called as defense.Beats(attack, trump), as the engine does.
        [Theory]
        [InlineData("9S", "7S", true)]   // same suit, higher
        [InlineData("7S", "9S", false)]  // same suit, lower
        [InlineData("6D", "AS", true)]   // trump over a plain suit
        [InlineData("AS", "6D", false)]  // plain suit never beats a trump
        [InlineData("8D", "7D", true)]   // higher trump over trump
        [InlineData("AH", "7S", false)]  // other plain suit
        public void Beats_SameSuitByRankOtherwiseOnlyTrump(string defense, string attack, bool beats)
        {
            // Diamonds are trump in every row, so the AS/6D pair checks trump against a plain suit
            // in both directions.
            Assert.Equal(beats, Card.Parse(defense).Beats(Card.Parse(attack), Suit.Diamonds));
        }

        [Fact]
        public void Rng_IsReproduciblePerSeedAndStaysInRange()
        {
            // The negative and extreme seeds must also be accepted and still repeat their
            // sequence.
            foreach (long seed in new long[] { 1, -1, long.MinValue })
            {
                var a = new DeterministicRng(seed);
                var b = new DeterministicRng(seed);
                for (int i = 0; i < 20; i++)
                {
                    Assert.Equal(a.NextUInt64(), b.NextUInt64());
                }
            }
            Assert.NotEqual(new DeterministicRng(1).NextUInt64(), new DeterministicRng(-1).NextUInt64());

            var rng = new DeterministicRng(7);
            var seen = new HashSet<int>();
            // All 300 draws from NextInt(3) must land in 0..2 and between them hit each of the
            // three values; a bound of 0 is refused.
            for (int i = 0; i < 300; i++)
            {
                int v = rng.NextInt(3);
                Assert.InRange(v, 0, 2);
                seen.Add(v);
            }
            Assert.Equal(3, seen.Count);
            Assert.Throws<ArgumentOutOfRangeException>(() => rng.NextInt(0));
        }

        [Fact]
        public void ShuffledDeck_IsStablePerSeedAndFull()
        {
            // Joining the ids with spaces turns each deck order into one comparable string.
            string a = CardIds.Join(Deck.CreateShuffled(42), " ");
            Assert.Equal(a, CardIds.Join(Deck.CreateShuffled(42), " "));
            Assert.NotEqual(a, CardIds.Join(Deck.CreateShuffled(43), " "));
            Assert.NotEqual(a, CardIds.Join(Deck.CreateOrdered(), " "));
            Assert.True(Deck.IsFullDeck(Deck.CreateShuffled(42)));
        }

        [Fact]
        public void IsFullDeck_RejectsShortDuplicateOrInvalidDecks()
        {
            // Each rejected deck differs from a full one in one way: null, short (35 cards), a
            // duplicate (deck[0] twice) or the invalid default card in the 36th place.
            List<Card> deck = Deck.CreateOrdered();
            Assert.False(Deck.IsFullDeck(null));
            Assert.False(Deck.IsFullDeck(deck.Take(35).ToList()));
            Assert.False(Deck.IsFullDeck(deck.Take(35).Append(deck[0]).ToList()));
            Assert.False(Deck.IsFullDeck(deck.Take(35).Append(default(Card)).ToList()));
        }
    }
}
