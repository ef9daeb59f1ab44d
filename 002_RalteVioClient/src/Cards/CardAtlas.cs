using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Client.Cards
{
    /// <summary>
    /// Standard 36-card deck (6..A) laid out on one texture sheet, one cell per card plus a back cell.
    /// </summary>
    public static class CardAtlas
    {
        public const string TextureResource = "RalteVio/Cards/T_Cards6388_Albedo";

        /// <summary>Material used by every card face and back.</summary>
        public const string MaterialResource = "RalteVio/Cards/M_Cards6388";

        /// <summary>Material for the card glow.</summary>
        public const string GlowMaterialResource = "RalteVio/Cards/M_CardGlow";

        /// <summary>Id of the back of a hidden card.</summary>
        public const string BackId = "BACK";

        /// <summary>World size of one card (metres).</summary>
        public static readonly Vector2 Size = new Vector2(0.063f, 0.088f);

        /// <summary>Card thickness (metres).</summary>
        public const float Thickness = 0.0007f;

        /// <summary>
        /// Five cells per row: cell 36, the back, is at column 1 of row 7.
        /// </summary>
        private const int Columns = 5;
        private const int CellBack = 36;

        /// <summary>
        /// Step sizes are slightly larger than cell sizes, leaving a gutter between cells so
        /// neighbouring cards do not bleed into the sampled rect.
        /// </summary>
        private const float U0 = 0.0549121f;
        private const float VTop = 0.8739087f;
        private const float StepU = 0.17822266f;
        private const float StepV = 0.12451171f;
        private const float CellW = 0.1767969f;
        private const float CellH = 0.1237646f;

        private static readonly string[] ranks = { "6", "7", "8", "9", "10", "J", "Q", "K", "A" };
        private static readonly string[] suits = { "S", "H", "D", "C" };

        private static Dictionary<string, int> index;

        public static IEnumerable<string> AllIds()
        {
            for (int s = 0; s < suits.Length; s++)
                for (int r = 0; r < ranks.Length; r++)
                    yield return ranks[r] + suits[s];
        }

        /// <summary>Grid position in reading order (36 = back). -1 for anything that is not a card.</summary>
        public static int CellOf(string cardId)
        {
            // Null, empty and BACK all map to the back cell, never to -1.
            if (string.IsNullOrEmpty(cardId) || cardId == BackId) return CellBack;
            // Built lazily on first call without locking; meant for main-thread use.
            if (index == null)
            {
                index = new Dictionary<string, int>();
                int next = 0;
                // Cells run suit by suit in S, H, D, C order, nine ranks each: "6S" is 0, "AC" is
                // 35.
                foreach (string id in AllIds()) index[id] = next++;
            }
            return index.TryGetValue(cardId, out int cell) ? cell : -1;
        }

        public static bool IsValid(string cardId) =>
            !string.IsNullOrEmpty(cardId) && cardId != BackId && CellOf(cardId) >= 0;

        /// <summary>UV rect of a card face; unknown ids get the back.</summary>
        public static Rect UvRect(string cardId)
        {
            int cell = CellOf(cardId);
            if (cell < 0) cell = CellBack;
            int column = cell % Columns;
            int row = cell / Columns;
            // Rows go downward from VTop; for example "8H" is cell 11, so column 1, row 2: u =
            // 0.0549 + 0.1782, v = 0.8739 - 0.2490.
            return new Rect(U0 + column * StepU, VTop - row * StepV, CellW, CellH);
        }

        public static Rect BackRect => UvRect(BackId);

        /// <summary>6..A = 6..14, 0 if not a valid rank (back and garbage).</summary>
        public static int RankValue(string cardId)
        {
            if (string.IsNullOrEmpty(cardId) || cardId.Length < 2) return 0;
            // Everything but the last character is the rank, so "10H" checks a two-character rank.
            int rankLength = cardId.Length - 1;

            for (int r = 0; r < ranks.Length; r++)
            {
                if (ranks[r].Length != rankLength) continue;
                if (string.CompareOrdinal(cardId, 0, ranks[r], 0, rankLength) == 0) return 6 + r;
            }
            return 0;
        }

        /// <summary>Last char of an id is its suit: "10H" → "H".</summary>
        public static string SuitOf(string cardId) =>
            string.IsNullOrEmpty(cardId) ? string.Empty : cardId.Substring(cardId.Length - 1);

        /// <summary>
        /// Sort key for a hand: suits in display order with the trump suit after them, then by rank.
        /// </summary>
        public static int SortKey(string cardId, string trumpSuit)
        {
            char suit = string.IsNullOrEmpty(cardId) ? '\0' : cardId[cardId.Length - 1];
            // The trump suit gets 10, after the regular suits 0..3 and before unknown suits at 13;
            // rank adds at most 14, so keys never overlap.
            int suitOrder = !string.IsNullOrEmpty(trumpSuit) && trumpSuit.Length == 1 && suit == trumpSuit[0]
                ? 10
                : DisplaySuitOrder(suit);
            return suitOrder * 100 + RankValue(cardId);
        }

        /// <summary>Display order of the suits: spades, hearts, clubs, diamonds; anything else last.</summary>
        private static int DisplaySuitOrder(char suit)
        {
            switch (suit)
            {
                case 'S': return 0;
                case 'H': return 1;
                case 'C': return 2;
                case 'D': return 3;
                default: return 13;
            }
        }
    }
}
