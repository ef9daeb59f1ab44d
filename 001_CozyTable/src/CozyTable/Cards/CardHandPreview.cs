/*
 * Builds a fanned row of mock playing cards as clickable UI, eight per page at most. Show stores
 * the count and orientation, resets to the first page and calls Draw. Draw destroys every child
 * and rebuilds the page's cards and, past eight cards, the page arrows and a range label. All
 * widgets come from the PrototypeScreen in screen, which must be set before Show. A click lifts
 * the card and passes its rank and suit name to onSelection.
 */
using System;
using CozyTable.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CozyTable.Cards
{
    public sealed class CardHandPreview : MonoBehaviour
    {
        public PrototypeScreen screen;
        public Action<string> onSelection;
        int page, count;
        bool portrait;

        public void Show(int cards, bool isPortrait) { count = cards; portrait = isPortrait; page = 0; Draw(); }

        void Draw()
        {
            foreach (Transform child in transform) Destroy(child.gameObject);
            // visible is what is left for this page, capped at eight: with 20 cards, page 2 gives
            // start 16 and visible 4.
            int start = page * 8, visible = Mathf.Min(8, count - start);
            float width = portrait ? 142 : 108, height = portrait ? 205 : 148;
            // Spacing shrinks so the fan spans at most 760 units. In landscape with 8 cards,
            // min(92, 760/7 ≈ 108.6) gives 92. Max(1, …) avoids dividing by zero when only one
            // card is visible.
            float step = Mathf.Min(portrait ? 108 : 92, 760f / Mathf.Max(1, visible - 1));
            var suits = new[] { screen.spade, screen.heart, screen.club, screen.diamond };
            var suitNames = new[] { "пики", "черви", "трефы", "бубны" };
            var ranks = new[] { "6", "7", "8", "9", "10", "J", "Q", "K", "A" };
            for (int i = 0; i < visible; i++)
            {
                int index = start + i;
                // p is the offset from the middle card, for example −2.5 to 2.5 for six cards. It
                // sets the x position, how far outer cards dip and their tilt.
                float p = i - (visible - 1) / 2f;
                var card = screen.Box(transform, "Card " + index, new Color(.97f,.92f,.82f), screen.cardPanel);
                PrototypeScreen.Place(card, new Vector2(.5f,.5f), new Vector2(p * step, -Mathf.Abs(p) * 8), new Vector2(width,height));
                card.localEulerAngles = new Vector3(0,0,-p * 4);
                // Positions 1 and 3 of suits, heart and diamond, are drawn red and the rest in
                // ink.
                var suitColor = index % 4 == 1 || index % 4 == 3 ? new Color(.65f,.15f,.17f) : screen.ink;
                // Rank cycles by index % 9 and suit by index % 4. Since 9 and 4 share no factor,
                // indices 0 to 35 give 36 distinct cards.
                var rank = ranks[index % ranks.Length];
                PrototypeScreen.Place(screen.Label(card, "Rank", rank, 33, TextAnchor.UpperLeft, suitColor).rectTransform, new Vector2(0,1), new Vector2(30,-30), new Vector2(45,45));
                var suit = screen.Box(card, "Suit", suitColor, suits[index % suits.Length]);
                PrototypeScreen.Place(suit, new Vector2(.5f,.5f), new Vector2(0,-10), new Vector2(55,65));
                suit.GetComponent<Image>().type = Image.Type.Simple;
                var button = card.gameObject.AddComponent<Button>();
                button.targetGraphic = card.GetComponent<Image>();
                // The rest position is captured per card, so each click sets the same raised spot
                // rather than moving the card further.
                var original = card.anchoredPosition;
                button.onClick.AddListener(() => { card.anchoredPosition = original + Vector2.up * 22; onSelection?.Invoke(rank + " " + suitNames[index % suitNames.Length]); });
            }
            if (count > 8)
            {
                // Going back adds pages−1 modulo the page count: with 24 cards (3 pages), page 0
                // becomes page 2.
                screen.Button(transform, "‹", new Vector2(0,.5f), new Vector2(0,0), new Vector2(60,65), () => { page = (page + (count - 1)/8) % ((count + 7)/8); Draw(); });
                screen.Button(transform, "›", new Vector2(1,.5f), new Vector2(0,0), new Vector2(60,65), () => { page = (page + 1) % ((count + 7)/8); Draw(); });
                PrototypeScreen.Place(screen.Label(transform, "Page", string.Format("{0}–{1} / {2}", start + 1, start + visible, count), 20, TextAnchor.MiddleCenter, Color.white).rectTransform, new Vector2(.5f,0), new Vector2(0,-10), new Vector2(180,32));
            }
        }
    }
}
