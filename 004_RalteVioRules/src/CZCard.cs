/*
 * Represents one of the 36 Durak cards as a checked rank/suit pair. It gives each card a dense
 * 0-35 index, a text id such as "10H", parsing back from that id, and the rule for whether one
 * card beats another under a trump suit. CardIds holds the text mappings that Card.Id and
 * Card.TryParse use, and also lists or joins ids for a whole deck or hand.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RalteVio.Rules
{
    /// <summary>
    /// A Durak card: a (rank, suit) pair.
    /// Ranks: 6,7,8,9,10,J,Q,K,A. Suits: S,H,D,C. Text ids: 6S .. AC.
    /// </summary>
    public struct Card : IEquatable<Card>
    {
        public const int SuitCount = 4;
        public const int RankCount = 9;
        /// <summary>
        /// Rank values are the numeric ranks themselves, so the constructor accepts only 6 through
        /// 14, and Index and FromIndex subtract MinRankValue to get an offset from 0 to 8.
        /// </summary>
        public const int MinRankValue = 6;
        public const int MaxRankValue = 14;
        public const int DeckSize = SuitCount * RankCount; // 36

        private readonly Rank _rank;
        private readonly Suit _suit;

        public Card(Rank rank, Suit suit)
        {
            int r = (int)rank;
            int s = (int)suit;
            // Only the constructor checks ranges. default(Card) and the new Card() in TryParse
            // skip it and hold rank value 0, which IsValid reports as false.
            if (r < MinRankValue || r > MaxRankValue)
            {
                throw new ArgumentOutOfRangeException("rank");
            }
            if (s < 0 || s >= SuitCount)
            {
                throw new ArgumentOutOfRangeException("suit");
            }
            _rank = rank;
            _suit = suit;
        }

        public Rank Rank
        {
            get { return _rank; }
        }

        public Suit Suit
        {
            get { return _suit; }
        }

        /// <summary>
        /// Checking the rank alone is enough to catch default(Card), because its rank is 0 and no
        /// valid rank is 0.
        /// </summary>
        public bool IsValid
        {
            get
            {
                int r = (int)_rank;
                return r >= MinRankValue && r <= MaxRankValue;
            }
        }

        /// <summary>Canonical 0-35 index: suit * 9 + (rank - 6).</summary>
        public int Index
        {
            // Example: suit value 2 and rank value 10 give 2 * 9 + (10 - 6) = 22, so each suit
            // owns a block of nine consecutive indices.
            get { return ((int)_suit) * RankCount + ((int)_rank - MinRankValue); }
        }

        public string Id
        {
            get { return CardIds.RankToString(_rank) + CardIds.SuitToString(_suit); }
        }

        /// <summary>
        /// True if this (attacking) card can beat defense card 'other' given trumpSuit.
        /// </summary>
        public bool Beats(Card other, Suit trumpSuit)
        {
            // A same-suit card wins only with a strictly higher rank, so a 9 beats a 7 of its suit
            // but an equal rank never wins. A card of a different suit wins only when it is itself
            // trump, whatever the ranks are.
            if (_suit == other._suit)
            {
                return (int)_rank > (int)other._rank;
            }
            return _suit == trumpSuit;
        }

        public static Card FromIndex(int index)
        {
            if (index < 0 || index >= DeckSize)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            // This is the inverse of Index. For example, 22 / 9 = 2 is the suit value and 22 % 9 =
            // 4 is the offset, so the rank is 4 + 6 = 10.
            int suitIndex = index / RankCount;
            int rankOffset = index % RankCount;
            return new Card((Rank)(rankOffset + MinRankValue), (Suit)suitIndex);
        }

        public static bool TryParse(string id, out Card card)
        {
            card = new Card();
            if (id == null)
            {
                return false;
            }
            // Only the rank "10" takes two characters, so a valid id is 2 or 3 long. The suit is
            // always the last character and the rank is everything before it, so "10H" splits into
            // "10" and 'H'.
            int len = id.Length;
            if (len < 2 || len > 3)
            {
                return false;
            }
            Suit suit;
            if (!CardIds.TryParseSuit(id[len - 1], out suit))
            {
                return false;
            }
            Rank rank;
            // Matching is case-sensitive: "10h" or "a" fails and leaves card at its invalid
            // default.
            if (!CardIds.TryParseRank(id.Substring(0, len - 1), out rank))
            {
                return false;
            }
            card = new Card(rank, suit);
            return true;
        }

        public static Card Parse(string id)
        {
            Card c;
            if (!TryParse(id, out c))
            {
                throw new FormatException("Invalid CardId: " + (id == null ? "null" : id));
            }
            return c;
        }

        public static int CompareByIndex(Card a, Card b)
        {
            return a.Index.CompareTo(b.Index);
        }

        public bool Equals(Card other)
        {
            return _rank == other._rank && _suit == other._suit;
        }

        public override bool Equals(object obj)
        {
            return obj is Card && Equals((Card)obj);
        }

        public override int GetHashCode()
        {
            // Valid ranks are at most 14, below 16, so each valid card gets a distinct hash. For
            // example, suit 2 with rank 10 gives 42.
            return ((int)_suit * 16) + (int)_rank;
        }

        public static bool operator ==(Card a, Card b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Card a, Card b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // The "??" result keeps ToString from printing "??" pairs for a default card through
            // Id.
            return IsValid ? Id : "??";
        }
    }

    public static class CardIds
    {
        public static string RankToString(Rank rank)
        {
            switch (rank)
            {
                case Rank.Six: return "6";
                case Rank.Seven: return "7";
                case Rank.Eight: return "8";
                case Rank.Nine: return "9";
                case Rank.Ten: return "10";
                case Rank.Jack: return "J";
                case Rank.Queen: return "Q";
                case Rank.King: return "K";
                case Rank.Ace: return "A";
                // An out-of-range Rank prints "?" instead of throwing, which is why Id on a
                // default card yields "??".
                default: return "?";
            }
        }

        public static string SuitToString(Suit suit)
        {
            switch (suit)
            {
                case Suit.Spades: return "S";
                case Suit.Hearts: return "H";
                case Suit.Diamonds: return "D";
                case Suit.Clubs: return "C";
                default: return "?";
            }
        }

        public static bool TryParseSuit(char c, out Suit suit)
        {
            switch (c)
            {
                case 'S': suit = Suit.Spades; return true;
                case 'H': suit = Suit.Hearts; return true;
                case 'D': suit = Suit.Diamonds; return true;
                case 'C': suit = Suit.Clubs; return true;
                // On failure the out value is set to Spades only to satisfy the compiler, so
                // callers must go by the return value.
                default: suit = Suit.Spades; return false;
            }
        }

        public static bool TryParseSuit(string s, out Suit suit)
        {
            if (s == null || s.Length != 1)
            {
                suit = Suit.Spades;
                return false;
            }
            return TryParseSuit(s[0], out suit);
        }

        public static bool TryParseRank(string s, out Rank rank)
        {
            switch (s)
            {
                case "6": rank = Rank.Six; return true;
                case "7": rank = Rank.Seven; return true;
                case "8": rank = Rank.Eight; return true;
                case "9": rank = Rank.Nine; return true;
                case "10": rank = Rank.Ten; return true;
                case "J": rank = Rank.Jack; return true;
                case "Q": rank = Rank.Queen; return true;
                case "K": rank = Rank.King; return true;
                case "A": rank = Rank.Ace; return true;
                // On failure the out value is set to Six only to satisfy the compiler, so callers
                // must go by the return value.
                default: rank = Rank.Six; return false;
            }
        }

        /// <summary>All 36 ids in deck-index order.</summary>
        public static List<string> AllIds()
        {
            List<string> list = new List<string>(Card.DeckSize);
            for (int i = 0; i < Card.DeckSize; i++)
            {
                // The list follows FromIndex order: all nine ranks of suit value 0 from 6 up, then
                // suit value 1, and so on.
                list.Add(Card.FromIndex(i).Id);
            }
            return list;
        }

        /// <summary>Card ids joined with the given separator.</summary>
        public static string Join(IList<Card> cards, string separator)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < cards.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(separator);
                }
                sb.Append(cards[i].Id);
            }
            return sb.ToString();
        }
    }
}
