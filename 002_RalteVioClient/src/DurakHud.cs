/*
 * Draws the card table's screen overlay from a plain snapshot. DurakHudModel carries flags and
 * texts. DurakHud builds every panel once in Build, hides them all, and then, each time Refresh
 * gets a model, shows, hides and fills them to match it. Player input flows the other way, through
 * the public Action fields, each fired with a click sound by Fire. Build must run before Refresh
 * or Toast, which do nothing until its panels exist. Refresh also handles timing: the turn-timer
 * bar, the urgent tick sound, toast expiry, and the modal flag of the leave confirmation.
 */
using System;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>Снимок того, что HUD должен показать. Стол собирает его из своего состояния.</summary>
    public sealed class DurakHudModel
    {
        public bool Join;          // можно сесть
        public bool Lobby;         // пока идёт набор
        public bool LobbyReady;    // я уже нажал «готов»
        public string LobbyTitle = string.Empty;
        public string LobbyStatus = string.Empty;
        public bool Playing;
        public bool MyTurn;
        public string TurnText = string.Empty;
        public float TurnRemaining = -1f; // секунд осталось; <0 — убывания нет
        public string TrumpText = string.Empty;
        public string InfoText = string.Empty;
        public string Hint = string.Empty;
        public bool Take;
        public bool Bito;
        public bool Enough;
        public bool Stand;
        /// <summary>
        /// Besides showing the result card, this hides the bottom-left stand button, since the card
        /// has its own.
        /// </summary>
        public bool Result;
        public string ResultTitle = string.Empty;
        public string ResultText = string.Empty;
        public Color ResultColor = Color.white;
        public bool RematchEnabled;
        /// <summary>
        /// Changes the rematch button wording instead of disabling the button.
        /// </summary>
        public bool RematchWaiting;
        /// <summary>
        /// The confirmation panel follows this flag in Refresh. Its buttons only fire callbacks and
        /// do not close it themselves.
        /// </summary>
        public bool ConfirmLeave;
    }

    /// <summary>
    /// Стол «Дурак» — собственный HUD: набор панелей в CozyStyle.
    /// </summary>
    public sealed class DurakHud : MonoBehaviour
    {
        /// <summary>
        /// Set by the owner. A handler left null still gets the click sound through Fire.
        /// </summary>
        public Action OnJoin;
        public Action OnReady;
        public Action OnTake;
        public Action OnBito;
        public Action OnEnough;
        public Action OnStand;
        public Action OnRematch;
        public Action OnConfirmStay;
        public Action OnConfirmLeave;

        /// <summary>
        /// The timer bar and digits switch to the urgent red at 10 seconds or less.
        /// </summary>
        static readonly Color TimerNormal = new Color(0.93f, 0.60f, 0.43f, 1f);
        static readonly Color TimerUrgent = new Color(0.90f, 0.28f, 0.22f, 1f);
        /// <summary>
        /// The banner background changes to BannerMine during the local player's turn.
        /// </summary>
        static readonly Color Banner = new Color(0.17f, 0.13f, 0.12f, 0.84f);
        static readonly Color BannerMine = new Color(0.33f, 0.20f, 0.14f, 0.90f);

        RectTransform root;
        Button joinButton;
        GameObject lobby;
        Text lobbyTitle, lobbyStatus, readyLabel;
        GameObject banner;
        Image bannerImage;
        Text turnText, timerText;
        Image timerFill;
        RectTransform timerFillRect;
        GameObject info;
        Text trumpText, infoText;
        RectTransform actionsRow;
        Button takeButton, bitoButton, enoughButton;
        Text hintText;
        Button standButton;
        GameObject result;
        Text resultTitle, resultText, rematchLabel;
        Button rematchButton;
        GameObject confirm;
        /// <summary>
        /// The last whole second that played the tick sound, so each second ticks once even though
        /// Refresh runs every frame.
        /// </summary>
        int lastTick = -1;
        /// <summary>
        /// int.MinValue differs from any rounded second, so the first timed Refresh always writes
        /// the seconds text.
        /// </summary>
        int shownSeconds = int.MinValue;
        Text toastText;
        Image toastBack;
        /// <summary>
        /// Unscaled time after which Refresh hides the toast.
        /// </summary>
        float toastUntil;

        /// <summary>Открыто окно подтверждения ухода.</summary>
        public bool ConfirmOpen { get { return confirm != null && confirm.activeSelf; } }

        /// <summary>Раскладка строится под конкретный <paramref name="canvas"/>.</summary>
        public void Build(Transform canvas)
        {
            // All panels hang under this one stretched root, and Refresh checks it exists before
            // touching anything.
            root = UiFactory.CreateRect("DurakHud", canvas);
            UiFactory.Stretch(root);

            // Приглашение сесть — как у скамейки «Встать»: снизу, в CozyStyle.
            joinButton = UiKit.Button("DurakJoin", root, "Сесть за стол — дурак", true,
                () => Fire(OnJoin));
            UiFactory.Place(joinButton.transform as RectTransform,
                new Vector2(0.5f, 0f), new Vector2(0f, 330f), new Vector2(440f, 66f));

            // «Зал» — пока набор: готовность и возможность встать.
            var lobbyImage = UiKit.Panel("DurakLobby", root, UiKit.Card);
            UiFactory.Place(lobbyImage.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(720f, 230f));
            lobby = lobbyImage.gameObject;
            lobbyTitle = UiKit.Text("Title", lobbyImage.transform, "Подкидной дурак", 38, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Place(lobbyTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -18f), new Vector2(680f, 52f));
            UiKit.Shadow(lobbyTitle, 2f, 0.5f);
            lobbyStatus = UiKit.Text("Status", lobbyImage.transform, string.Empty, 26, UiKit.Muted, TextAnchor.MiddleCenter);
            UiFactory.Place(lobbyStatus.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -72f), new Vector2(680f, 40f));

            var ready = UiKit.Button("Ready", lobbyImage.transform, "Готов", true, () => Fire(OnReady));
            UiFactory.Place(ready.transform as RectTransform,
                new Vector2(0.5f, 0f), new Vector2(-150f, 24f), new Vector2(270f, 66f));
            // The label is kept so Refresh can switch its wording by readiness.
            readyLabel = ready.GetComponentInChildren<Text>();
            var stand = UiKit.Button("Stand", lobbyImage.transform, "Встать из-за стола", false, () => Fire(OnStand));
            UiFactory.Place(stand.transform as RectTransform,
                new Vector2(0.5f, 0f), new Vector2(150f, 24f), new Vector2(290f, 66f));

            UiKit.Appear(lobby, 0f, new Vector2(0f, -30f), 1f, 0.45f);

            // Плашка очереди — сверху по центру, кремовый текст.
            bannerImage = UiKit.Panel("DurakTurn", root, Banner);
            UiFactory.Place(bannerImage.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(820f, 96f));
            banner = bannerImage.gameObject;
            turnText = UiKit.Text("Turn", bannerImage.transform, string.Empty, 32, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(turnText.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -8f), new Vector2(640f, 62f));

            // Часы хода — число рядом, полоска снизу.
            timerText = UiKit.Text("Seconds", bannerImage.transform, string.Empty, 36, UiKit.Cream, TextAnchor.MiddleRight);
            UiFactory.Place(timerText.rectTransform, new Vector2(1f, 1f), new Vector2(-26f, -8f), new Vector2(130f, 62f));
            // The fill is a child of this track, so Refresh hides the whole bar by hiding the
            // fill's parent.
            var track = UiKit.Panel("TimerTrack", bannerImage.transform, new Color(1f, 1f, 1f, 0.12f));
            track.sprite = UiKit.RoundedSmall;
            UiFactory.Place(track.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 12f), new Vector2(770f, 12f));
            timerFill = UiKit.Panel("TimerFill", track.transform, TimerNormal);
            timerFill.sprite = UiKit.RoundedSmall;
            timerFillRect = timerFill.rectTransform;
            // Full-span anchors, zero offsets and a left pivot let Refresh shorten the bar from
            // the right just by moving anchorMax.x.
            timerFillRect.anchorMin = new Vector2(0f, 0f);
            timerFillRect.anchorMax = new Vector2(1f, 1f);
            timerFillRect.pivot = new Vector2(0f, 0.5f);
            timerFillRect.offsetMin = Vector2.zero;
            timerFillRect.offsetMax = Vector2.zero;

            UiKit.Appear(banner, 0f, new Vector2(0f, 30f), 1f, 0.45f);

            // Козырь / колода и подсказка — карточка справа сверху.
            var infoImage = UiKit.Panel("DurakInfo", root, UiKit.Card);
            UiFactory.Place(infoImage.rectTransform, new Vector2(1f, 1f), new Vector2(-22f, -22f), new Vector2(360f, 236f));
            info = infoImage.gameObject;
            trumpText = UiKit.Text("Trump", infoImage.transform, string.Empty, 34, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(trumpText.rectTransform, new Vector2(0f, 1f), new Vector2(24f, -14f), new Vector2(320f, 48f));
            infoText = UiKit.Text("Info", infoImage.transform, string.Empty, 25, UiKit.Muted, TextAnchor.UpperLeft);
            UiFactory.Place(infoText.rectTransform, new Vector2(0f, 1f), new Vector2(24f, -66f), new Vector2(320f, 160f));

            UiKit.Appear(info, 0.05f, new Vector2(30f, 0f), 1f, 0.45f);

            // Only the row's rectangle is placed here. Refresh positions the buttons inside it by
            // how many are visible.
            actionsRow = UiFactory.CreateRect("DurakActions", root);
            UiFactory.Place(actionsRow, new Vector2(0.5f, 0f), new Vector2(0f, 388f), new Vector2(900f, 72f));
            takeButton = UiKit.Button("Take", actionsRow, "Беру", true, () => Fire(OnTake));
            bitoButton = UiKit.Button("Bito", actionsRow, "Бито", true, () => Fire(OnBito));
            enoughButton = UiKit.Button("Enough", actionsRow, "Хватит", true, () => Fire(OnEnough));

            hintText = UiKit.Text("Hint", root, string.Empty, 24, UiKit.Muted, TextAnchor.MiddleCenter);
            UiFactory.Place(hintText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 352f), new Vector2(1100f, 34f));
            UiKit.Shadow(hintText, 2f, 0.6f);

            standButton = UiKit.Button("Stand", root, "Встать из-за стола", false, () => Fire(OnStand));
            UiFactory.Place(standButton.transform as RectTransform,
                new Vector2(0f, 0f), new Vector2(26f, 26f), new Vector2(300f, 60f));
            standButton.GetComponentInChildren<Text>().fontSize = 26;

            var resultImage = UiKit.Panel("DurakResult", root, UiKit.Card);
            UiFactory.Place(resultImage.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), new Vector2(680f, 360f));
            result = resultImage.gameObject;
            resultTitle = UiKit.Text("Title", resultImage.transform, string.Empty, 64, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Place(resultTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(640f, 90f));
            UiKit.Shadow(resultTitle, 3f, 0.5f);
            resultText = UiKit.Text("Text", resultImage.transform, string.Empty, 26, UiKit.Muted, TextAnchor.UpperCenter);
            UiFactory.Place(resultText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -120f), new Vector2(620f, 120f));

            rematchButton = UiKit.Button("Rematch", resultImage.transform, "Ещё партию", true, () => Fire(OnRematch));
            UiFactory.Place(rematchButton.transform as RectTransform,
                new Vector2(0.5f, 0f), new Vector2(-160f, 28f), new Vector2(290f, 70f));
            rematchLabel = rematchButton.GetComponentInChildren<Text>();
            var resultStand = UiKit.Button("Stand", resultImage.transform, "Встать из-за стола", false, () => Fire(OnStand));
            UiFactory.Place(resultStand.transform as RectTransform,
                new Vector2(0.5f, 0f), new Vector2(160f, 28f), new Vector2(290f, 70f));
            UiKit.Appear(result, 0.6f, new Vector2(0f, -20f), 0.92f, 0.5f).back = true;

            // Подтверждение ухода посреди партии: уход — поражение.
            var confirmBack = UiFactory.CreatePanel("DurakConfirm", root, new Color(0.05f, 0.03f, 0.02f, 0.55f));
            UiFactory.Stretch(confirmBack.rectTransform);
            confirm = confirmBack.gameObject;
            var confirmImage = UiKit.Panel("Box", confirmBack.transform, UiKit.Card);
            UiFactory.Place(confirmImage.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(640f, 270f));
            UiFactory.Place(UiKit.Text("Question", confirmImage.transform, "Встать из-за стола?", 40, UiKit.Cream, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(600f, 56f));
            UiFactory.Place(UiKit.Text("Sub", confirmImage.transform, "Партия идёт — уход засчитается как поражение.", 26, UiKit.Muted, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, -86f), new Vector2(600f, 60f));
            UiFactory.Place(UiKit.Button("Stay", confirmImage.transform, "Остаться", true, () => Fire(OnConfirmStay)).transform as RectTransform,
                new Vector2(0.5f, 0f), new Vector2(-150f, 26f), new Vector2(260f, 66f));
            UiFactory.Place(UiKit.Button("Leave", confirmImage.transform, "Встать (поражение)", false, () => Fire(OnConfirmLeave)).transform as RectTransform,
                new Vector2(0.5f, 0f), new Vector2(150f, 26f), new Vector2(290f, 66f));
            UiKit.Appear(confirmImage.gameObject, 0f, Vector2.zero, 0.9f, 0.3f).back = true;

            toastBack = UiKit.Panel("DurakToast", root, new Color(0.10f, 0.07f, 0.06f, 0.88f));
            UiFactory.Place(toastBack.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -132f), new Vector2(820f, 58f));
            // The toast background takes no pointer hits.
            toastBack.raycastTarget = false;
            toastText = UiKit.Text("Text", toastBack.transform, string.Empty, 26, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Stretch(toastText.rectTransform);

            // Everything starts hidden, and the first Refresh shows what the model asks for.
            joinButton.gameObject.SetActive(false);
            lobby.SetActive(false);
            banner.SetActive(false);
            info.SetActive(false);
            actionsRow.gameObject.SetActive(false);
            hintText.gameObject.SetActive(false);
            standButton.gameObject.SetActive(false);
            result.SetActive(false);
            confirm.SetActive(false);
            toastBack.gameObject.SetActive(false);
        }

        static void Fire(Action action)
        {
            // The click sound plays even when no handler is attached.
            CozySound.PlayUi("ui_click", 1f);
            if (action != null) action();
        }

        /// <summary>
        /// Each call replaces the text and restarts the timer. An empty message is ignored and
        /// leaves any current toast as it is. Hiding happens in Refresh, so the toast stays up
        /// until a Refresh after its time runs out.
        /// </summary>
        public void Toast(string message, float seconds = 3f)
        {
            if (toastText == null || string.IsNullOrEmpty(message)) return;
            toastText.text = message;
            toastBack.gameObject.SetActive(true);
            toastUntil = Time.unscaledTime + seconds;
        }

        public void Refresh(DurakHudModel m)
        {
            // Before Build there is nothing to update.
            if (root == null) return;

            SetActive(joinButton.gameObject, m.Join);
            SetActive(lobby, m.Lobby);
            // Lobby texts are written only while the lobby is visible.
            if (m.Lobby)
            {
                lobbyTitle.text = m.LobbyTitle;
                lobbyStatus.text = m.LobbyStatus;
                // The label offers the opposite of the current state, so once ready the button
                // reads as cancelling readiness.
                readyLabel.text = m.LobbyReady ? "Не готов" : "Готов";
            }
            SetActive(banner, m.Playing);
            SetActive(info, m.Playing);
            if (m.Playing)
            {
                turnText.text = m.TurnText;
                bannerImage.color = m.MyTurn ? BannerMine : Banner;
                // Полоска обновляется каждый кадр, текст — только при смене целого.
                bool timed = m.TurnRemaining >= 0f;
                timerText.gameObject.SetActive(timed);
                timerFill.transform.parent.gameObject.SetActive(timed);
                if (timed)
                {
                    // Rounding up means 4.1 s shows 5, 0.2 s shows 1, and only 0 shows 0.
                    int sec = Mathf.CeilToInt(m.TurnRemaining);
                    if (sec != shownSeconds)
                    {
                        shownSeconds = sec;
                        timerText.text = sec + " с";
                    }
                    // The bar width is relative to 45 seconds and clamped: 22.5 s left fills half,
                    // and 60 s fills all of it.
                    float fraction = Mathf.Clamp01(m.TurnRemaining / 45f);
                    timerFillRect.anchorMax = new Vector2(fraction, 1f);
                    bool urgent = m.TurnRemaining <= 10f;
                    timerFill.color = urgent ? TimerUrgent : TimerNormal;
                    // Цифра краснеет в последние десять секунд; щелчок — только в мой ход
                    // и только при смене целого свыше нуля.
                    timerText.color = urgent ? new Color(1f, 0.62f, 0.55f, 1f) : UiKit.Cream;
                    // For example, 9.7 s left gives sec 10 and a tick. The next tick comes at 8.99
                    // s, when sec becomes 9. At 0 nothing plays.
                    if (urgent && m.MyTurn && sec != lastTick && sec > 0)
                    {
                        lastTick = sec;
                        CozySound.PlayUi("turn_tick", 1f);
                    }
                }
                trumpText.text = m.TrumpText;
                infoText.text = m.InfoText;
            }
            // The row shows only during play with at least one action allowed, so shown below is
            // at least 1.
            bool actions = m.Playing && (m.Take || m.Bito || m.Enough);
            SetActive(actionsRow.gameObject, actions);
            if (actions)
            {
                // Кнопки встают по центру строки — даже когда одна из трёх скрыта.
                int shown = 0;
                SetActive(takeButton.gameObject, m.Take);
                if (m.Take) shown++;
                SetActive(bitoButton.gameObject, m.Bito);
                if (m.Bito) shown++;
                SetActive(enoughButton.gameObject, m.Enough);
                if (m.Enough) shown++;
                const float width = 250f;
                const float gap = 24f;
                // Starts left of centre by half the spread, with width plus gap equal to 274. One
                // button sits at 0, two at -137 and 137, and three at -274, 0 and 274.
                float x = -(shown - 1) * (width + gap) * 0.5f;
                if (m.Take) { UiFactory.Place(takeButton.transform as RectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(width, 70f)); x += width + gap; }
                if (m.Bito) { UiFactory.Place(bitoButton.transform as RectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(width, 70f)); x += width + gap; }
                if (m.Enough) UiFactory.Place(enoughButton.transform as RectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(width, 70f));
            }
            SetActive(hintText.gameObject, m.Playing && !string.IsNullOrEmpty(m.Hint));
            // Written even when empty, since the line above hides an empty hint.
            if (m.Playing) hintText.text = m.Hint;
            // The bottom stand button gives way to the result and lobby cards, which carry their
            // own stand buttons.
            SetActive(standButton.gameObject, m.Stand && !m.Result && !m.Lobby);
            SetActive(result, m.Result);
            if (m.Result)
            {
                resultTitle.text = m.ResultTitle;
                resultTitle.color = m.ResultColor;
                resultText.text = m.ResultText;
                rematchButton.interactable = m.RematchEnabled;
                rematchLabel.text = m.RematchWaiting ? "Не ждать" : "Ещё партию";
            }
            // Only a change toggles the panel and the modal flag, so SetModal is not called every
            // frame.
            if (confirm.activeSelf != m.ConfirmLeave)
            {
                confirm.SetActive(m.ConfirmLeave);
                UiFactory.SetModal(this, m.ConfirmLeave);
            }
            // Toast expiry is checked here, so the toast hides on the first Refresh after its
            // time.
            if (toastBack.gameObject.activeSelf && Time.unscaledTime >= toastUntil)
                toastBack.gameObject.SetActive(false);
        }

        static void SetActive(GameObject go, bool on)
        {
            // Checking activeSelf first skips redundant SetActive calls on each Refresh.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        void OnDestroy()
        {
            // Clears this HUD's modal flag, which the confirmation may have set before
            // destruction.
            UiFactory.SetModal(this, false);
        }
    }
}
