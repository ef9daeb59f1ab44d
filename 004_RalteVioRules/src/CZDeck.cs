using System;
using System.Collections.Generic;

namespace RalteVio.Rules
{
    /// <summary>
    /// Deterministic RNG: SplitMix64 over an unsigned 64-bit state seeded from a signed 64-bit seed.
    /// All operations use unchecked uint64 semantics.
    /// </summary>
    public sealed class DeterministicRng
    {
        private ulong _state;

        public DeterministicRng(long seed)
        {
            // Negative seeds are reinterpreted bit for bit, so every long seed gives a distinct
            // starting state.
            _state = unchecked((ulong)seed);
        }

        /// <summary>SplitMix64 next 64-bit value.</summary>
        public ulong NextUInt64()
        {
            unchecked
            {
                // The state advances by a fixed odd constant on every call; the result is then
                // mixed, so the same seed always replays the same sequence.
                _state += 0x9E3779B97F4A7C15UL;
                ulong z = _state;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        /// <summary>
        /// Uniform integer in [0, maxExclusive) using rejection to avoid modulo bias.
        /// </summary>
        public int NextInt(int maxExclusive)
        {
            if (maxExclusive <= 0)
            {
                throw new ArgumentOutOfRangeException("maxExclusive");
            }
            ulong bound = unchecked((ulong)maxExclusive);
            // (2^64 - bound) % bound counts the low values that would make some residues more
            // likely; rejecting x below it leaves a whole number of full cycles of bound.
            ulong threshold = unchecked((0UL - bound) % bound);
            ulong x;
            do
            {
                x = NextUInt64();
            }
            while (x < threshold);
            // The cast cannot overflow because x % bound is below maxExclusive, which is an int.
            return unchecked((int)(x % bound));
        }
    }

    public static class Deck
    {
        public const int Size = Card.DeckSize;

        /// <summary>Canonical ordered deck: index = suit * 9 + (rank - 6).</summary>
        public static List<Card> CreateOrdered()
        {
            List<Card> list = new List<Card>(Size);
            for (int i = 0; i < Size; i++)
            {
                list.Add(Card.FromIndex(i));
            }
            return list;
        }

        /// <summary>
        /// Deterministic shuffle: Fisher-Yates from index count-1 down to 1, with
        /// j = rng.NextInt(i + 1), swapping [i] and [j].
        /// </summary>
        public static List<Card> CreateShuffled(long seed)
        {
            return CreateShuffled(new DeterministicRng(seed));
        }

        public static List<Card> CreateShuffled(DeterministicRng rng)
        {
            if (rng == null)
            {
                throw new ArgumentNullException("rng");
            }
            List<Card> deck = CreateOrdered();
            // Calls consume the RNG in a fixed order (bound 36, then 35, down to 2), so any change
            // here changes every seeded deal and the no-trump tiebreak that follows.
            for (int i = deck.Count - 1; i > 0; i--)
            {
                int j = rng.NextInt(i + 1);
                Card tmp = deck[i];
                deck[i] = deck[j];
                deck[j] = tmp;
            }
            return deck;
        }

        /// <summary>True if list has 36 unique valid cards covering the whole deck.</summary>
        public static bool IsFullDeck(IList<Card> cards)
        {
            if (cards == null || cards.Count != Size)
            {
                return false;
            }
            // Indexed by Card.Index, so a duplicate card is detected on its second appearance.
            bool[] seen = new bool[Size];
            for (int i = 0; i < cards.Count; i++)
            {
                Card c = cards[i];
                // Checked before Index is used, since an invalid card could produce an index
                // outside the seen array.
                if (!c.IsValid)
                {
                    return false;
                }
                int idx = c.Index;
                if (seen[idx])
                {
                    return false;
                }
                seen[idx] = true;
            }
            return true;
        }
    }
}
