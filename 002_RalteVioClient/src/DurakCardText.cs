using RalteVio.Client.Cards;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>Card ids and suit strings shared by the Durak UI.</summary>
    public static class DurakCardText
    {
        /// <summary>Red/black for face colors in text.</summary>
        public static readonly Color Red = new Color(0.78f, 0.12f, 0.12f, 1f);
        public static readonly Color Black = new Color(0.12f, 0.1f, 0.1f, 1f);

        /// <summary>Suit symbol for a suit letter (e.g. "H" → ♥); unknown input is returned as is.</summary>
        public static string SuitSymbol(string suit)
        {
            // Unknown letters pass through so unexpected ids still show something.
            switch (suit)
            {
                case "S": return "♠";
                case "H": return "♥";
                case "D": return "♦";
                case "C": return "♣";
                default: return suit ?? string.Empty;
            }
        }

        /// <summary>Suit name for a suit letter; unknown input is returned as is.</summary>
        public static string SuitName(string suit)
        {
            switch (suit)
            {
                case "S": return "пики";
                case "H": return "червы";
                case "D": return "бубны";
                case "C": return "трефы";
                default: return suit ?? string.Empty;
            }
        }

        /// <summary>Readable card label, e.g. "6H" → "6♥".</summary>
        public static string Label(string cardId)
        {
            // Ids under two characters have no rank and suit to split and are returned as they
            // are.
            if (string.IsNullOrEmpty(cardId) || cardId.Length < 2)
            {
                return cardId ?? string.Empty;
            }

            // The suit is always the last character, so multi-character ranks such as "10" stay
            // whole.
            string rank = cardId.Substring(0, cardId.Length - 1);
            string suit = cardId.Substring(cardId.Length - 1);
            return rank + SuitSymbol(suit);
        }

        /// <summary>True if the suit should read in red.</summary>
        public static bool IsRed(string cardId)
        {
            if (string.IsNullOrEmpty(cardId))
            {
                return false;
            }

            // Only the last character is read, so unknown suits show black.
            char suit = cardId[cardId.Length - 1];
            return suit == 'H' || suit == 'D';
        }

        public static Color ColorOf(string cardId)
        {
            return IsRed(cardId) ? Red : Black;
        }
    }
}
