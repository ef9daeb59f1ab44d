using RalteVio.Net;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Шкаф в комнате: подсказка и открытие окна.
    /// Хозяин — переодевается в своей комнате; гость — видит только подсказку.
    /// </summary>
    public static class WardrobeInteraction
    {
        public const string PromptText = "E — Переодеться";
        public const string GuestText = "Шкаф хозяина — переодеться можно у себя дома";

        /// <summary>Есть ли свободное место для сидения не дальше шкафа (и не дальше 1,5 м по горизонтали).</summary>
        static bool FreeSeatCloser(Vector3 position, float distance)
        {
            System.Collections.Generic.IReadOnlyList<SeatAnchor> seats = SeatAnchor.All;
            for (int i = 0; i < seats.Count; i++)
            {
                if (seats[i] == null) continue;
                Vector3 p = seats[i].transform.position;
                if (seats[i].Occupied.Value) continue;
                // Only horizontal (XZ) distance is measured, against the smaller of the wardrobe
                // distance and 1.5.
                if (new Vector2(p.x - position.x, p.z - position.z).magnitude <= Mathf.Min(distance, 1.5f)) return true;
            }
            return false;
        }

        /// <returns>true — ввод занят шкафом: показана подсказка или открыто окно.</returns>
        public static bool Handle(PlayerAvatar avatar, Text label, bool ePressed)
        {
            if (avatar == null || label == null) return false;
            WardrobeWindow window = WardrobeWindow.Instance;
            // While the window is open the prompt is cleared but input is still claimed, so other
            // interactions stay blocked.
            if (window != null && window.Visible) { label.text = string.Empty; return true; }
            if (avatar.IsMovementLocked) return false;
            float distance;
            PlacedFurniture wardrobe = WardrobeRules.Nearest(avatar.transform.position, WardrobeRules.PromptDistance, out distance);
            if (wardrobe == null) return false;
            // A free seat at least as close as the wardrobe takes priority, and its own prompt is
            // handled elsewhere.
            if (FreeSeatCloser(avatar.transform.position, distance)) return false;
            if (LookTargeting.Active && LookTargeting.AngleTo(wardrobe.transform.position + Vector3.up * 0.8f) > 60f) return false; // за спиной — не подсказка
            // Guests only see the hint text; pressing E is ignored for them.
            if (!avatar.IsHomeOwner.Value) { label.text = GuestText; return true; }
            label.text = PromptText;
            // Opens only when the window instance exists; without it the prompt still shows.
            if (ePressed && window != null) window.TryOpen(wardrobe);
            return true;
        }
    }
}
