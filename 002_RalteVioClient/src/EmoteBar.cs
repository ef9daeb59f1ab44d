/*
 * Shows a one-line hint of the quick emote slots and sends the emote bound to a pressed number
 * key. Build must run first to create the label. Update then sets its visibility each frame and
 * turns key presses into emote requests on the local avatar, at most one every quarter second.
 */
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RalteVio.Client
{
    /// <summary>
    /// Hint bar at the bottom of the screen listing the quick emote slots; the number keys send the
    /// emote of their slot.
    /// </summary>
    public sealed class EmoteBar : MonoBehaviour
    {
        private UnityEngine.UI.Text label;
        private float lastSent;

        /// <summary>
        /// The text lists slots 1 to QuickSlotCount, each as its number and menu label, three
        /// spaces apart, then a fixed suffix naming the T and Space keys. It starts hidden until
        /// Update finds a spawned avatar.
        /// </summary>
        public void Build(Transform canvas)
        {
            var names = string.Empty;
            for (var s = 1; s <= EmoteCatalog.QuickSlotCount; s++)
            {
                if (s > 1) names += "   ";
                names += s + " " + EmoteCatalog.MenuLabel(EmoteCatalog.QuickSlot(s));
            }

            names += "   ·   T — все эмоции   ·   Пробел — прыжок";
            label = UiFactory.CreateText("EmoteBar", canvas, names,
                24, new Color(1f, 0.95f, 0.85f, 0.90f), TextAnchor.MiddleCenter);
            UiFactory.Place(label.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 24f),
                new Vector2(1300f, 40f));
            label.gameObject.SetActive(false);
        }

        // Visibility needs no event bus: one comparison a frame, and every close path is covered.
        private void Update()
        {
            var me = PlayerAvatar.Local;
            var ready = me != null && me.IsSpawned;
            var show = ready && !UiFactory.ModalOpen && !EmoteWheel.IsOpen;
            if (label != null && label.gameObject.activeSelf != show)
                label.gameObject.SetActive(show);
            // Visibility is settled before this return, so the bar still hides while no avatar is
            // spawned.
            if (!ready) return;
            var k = Keyboard.current;
            if (k == null || UiFactory.IsTyping() || PairActionUi.BlocksHotkeys) return;
            var slot = 0;
            if (k.digit1Key.wasPressedThisFrame) slot = 1;
            else if (k.digit2Key.wasPressedThisFrame) slot = 2;
            else if (k.digit3Key.wasPressedThisFrame) slot = 3;
            else if (k.digit4Key.wasPressedThisFrame) slot = 4;
            var emote = EmoteCatalog.QuickSlot(slot);
            // With no digit pressed, slot stays 0. A zero emote, or a press under 0.25 s after the
            // last send, is dropped. Unscaled time keeps the throttle working when the time scale
            // is 0.
            if (emote == 0 || Time.unscaledTime - lastSent < 0.25f) return;

            lastSent = Time.unscaledTime;
            me.RequestEmoteRpc(emote);
        }
    }
}
