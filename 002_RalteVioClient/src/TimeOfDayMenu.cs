/*
 * Adds a time-of-day row to the pause menu's card once both the pause menu and a spawned
 * HomeTimeOfDay exist. Update looks for the PauseMenu once a second and does nothing while it is
 * closed. It builds the row on the first open pass with a ready source, then redraws only when the
 * mode, the home-owner status or the button's visibility changes. Owners see a button that asks
 * HomeTimeOfDay for the next mode; guests see a read-only label.
 */
using RalteVio.Net;
using RalteVio.Net.Lighting;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace RalteVio.Client {
    /// <summary>Adds one time row to PauseMenu without rewriting its canvas layout.</summary>
    public sealed class TimeOfDayMenu : MonoBehaviour {
        /// <summary>
        /// Height added to the card for the row; Inject grows the card only on the pass that finds
        /// it.
        /// </summary>
        private const float ExtraHeight = 96f;
        private PauseMenu pause;
        private RectTransform card;
        private Button button;
        private Text buttonText;
        private Text guestText;
        /// <summary>
        /// The last mode and owner status drawn; a mode of -1 stands for no ready source.
        /// </summary>
        private int shownMode = -1;
        private bool shownOwner;
        private float nextFind;

        void Update() {
            if (pause == null) {
                // FindAnyObjectByType runs at most once per second until the pause menu exists.
                if (Time.unscaledTime < nextFind) return;
                nextFind = Time.unscaledTime + 1f;
                pause = FindAnyObjectByType<PauseMenu>();
                if (pause == null) return;
            }
            if (!pause.IsOpen) return; // Escape/invite visibility remains PauseMenu's transaction.
            HomeTimeOfDay source = HomeTimeOfDay.Instance;
            bool ready = source != null && source.IsSpawned;
            if (card == null && ready) Inject();
            if (card == null) return;
            PlayerAvatar local = PlayerAvatar.Local;
            // A local avatar that isn't spawned counts as a guest.
            bool owner = local != null && local.IsSpawned && local.IsHomeOwner.Value;
            int mode = ready ? source.Mode.Value : -1;
            // Visibility is compared too, so if something else toggles the button, the row is
            // redrawn.
            if (mode == shownMode && owner == shownOwner && button.gameObject.activeSelf == (ready && owner)) return;
            shownMode = mode;
            shownOwner = owner;
            button.gameObject.SetActive(ready && owner);
            guestText.gameObject.SetActive(ready && !owner);
            string label = TimeOfDayMath.ModeLabel(mode);
            buttonText.text = "Время: " + label;
            // Guests get the same mode label, with a note that the host chooses it.
            guestText.text = "Время суток: " + label + " (выбирает хозяин)";
        }

        /// <summary>
        /// Looks up Card under a scene object named PauseMenu; if it is missing, card stays null
        /// and Update tries again on a later open pass.
        /// </summary>
        private void Inject() {
            GameObject pauseRoot = GameObject.Find("PauseMenu"); // existing UI object; no new scene reference
            RectTransform menuCard = pauseRoot != null ? pauseRoot.transform.Find("Card") as RectTransform : null;
            if (menuCard == null) return;
            card = menuCard;
            card.sizeDelta = new Vector2(card.sizeDelta.x, card.sizeDelta.y + ExtraHeight);
            float height = card.sizeDelta.y;
            RectTransform wrap = UiFactory.CreateRect("TimeOfDayWrap", card);
            // The row hangs from the top anchor at the grown height minus 144: a card of 600 gives
            // an offset of -456. Because the offset follows the height, the row keeps a fixed
            // distance from the card's bottom.
            UiFactory.Place(wrap, new Vector2(0.5f, 1f), new Vector2(0f, -(height - 72f - 72f)), new Vector2(460f, 72f));
            button = UiKit.Button("Pause_TimeOfDay", wrap, "Время: авто", false, OnClick);
            button.transform.SetParent(wrap, false);
            UiFactory.Stretch((RectTransform)button.transform);
            buttonText = button.GetComponentInChildren<Text>();
            buttonText.fontSize = 28;
            guestText = UiKit.Text("TimeOfDayGuest", wrap, "", 22, UiKit.Muted, TextAnchor.MiddleCenter);
            UiFactory.Stretch(guestText.rectTransform);
            // -2 differs from the -1 recorded when no source is ready, so the newly built row goes
            // through a redraw.
            shownMode = -2;
            Debug.Log("[Cozy] daynight: pause menu time row added");
        }

        /// <summary>
        /// Only sends the request; the label changes when a later Update sees Mode.Value change.
        /// </summary>
        private void OnClick() {
            HomeTimeOfDay source = HomeTimeOfDay.Instance;
            if (source == null || !source.IsSpawned) return;
            int next = TimeOfDayMath.NextMode(source.Mode.Value);
            source.RequestMode(next);
            Debug.Log("[Cozy] daynight: request time mode " + TimeOfDayMath.ModeLabel(next));
        }
    }
}
