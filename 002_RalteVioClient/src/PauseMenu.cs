/*
 * Pause overlay opened and closed with Esc during play. Build creates a dimmed full-screen panel
 * with a card of four buttons (continue, settings, exit to menu, quit) plus the photo-mode button,
 * and leaves it hidden. Each LateUpdate first closes the overlay once the player is no longer in
 * game. Esc is then resolved by priority: focused text input, other dialogs, emote wheel and pair
 * menu, the settings window, the pause overlay itself, the furniture editor, the appearance panel,
 * and finally opening the pause; outside the game it is forwarded to the connect screen. Opening
 * and closing toggle the UiFactory modal flag and free the cursor.
 */
using System.Collections;
using RalteVio.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace RalteVio.Client
{
    /// <summary>Пауза: <b>Esc</b> по ходу игры (без режима стройки).
    /// Демо-сервер без пауз — меню пишет это прямо.</summary>
    public sealed class PauseMenu : MonoBehaviour
    {
        ConnectScreen screen;
        SettingsWindow settings;
        AppearancePanel appearance;
        ClientConnection connection;
        GameObject root;
        /// <summary>
        /// These hold the previous frame's editing and input-focus state, so an Esc that ended
        /// editing or unfocused a field earlier in the same frame is not treated as a new pause
        /// request.
        /// </summary>
        bool editingLastFrame;
        bool focusedLastFrame;

        public bool IsOpen => root != null && root.activeSelf;

        /// <summary>
        /// Must run before Open, because root stays null and Open returns early until it does.
        /// </summary>
        public void Build(Transform overlay, ConnectScreen connectScreen, SettingsWindow settingsWindow,
            AppearancePanel appearancePanel, ClientConnection clientConnection)
        {
            screen = connectScreen;
            settings = settingsWindow;
            appearance = appearancePanel;
            connection = clientConnection;
            var rootImage = UiFactory.CreatePanel("PauseMenu", overlay, new Color(0.06f, 0.04f, 0.04f, 0.5f));
            UiFactory.Stretch(rootImage.rectTransform);
            root = rootImage.gameObject;

            var card = UiKit.Panel("Card", rootImage.transform, UiKit.Card);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 620f));
            UiKit.Appear(card.gameObject, 0f, new Vector2(0f, -30f), 0.94f, 0.4f).back = true;

            var title = UiKit.Text("Title", card.transform, "Пауза", 56, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -36f), new Vector2(540f, 72f));
            UiKit.Shadow(title, 2f, 0.4f);

            var hint = UiKit.Text("Hint", card.transform, "Мир не останавливается — друзья тебя ждут",
                22, UiKit.Muted, TextAnchor.MiddleCenter);
            UiFactory.Place(hint.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -110f), new Vector2(540f, 32f));

            string[] labels = { "Продолжить", "Настройки", "Выйти в меню", "Выйти из игры" };
            UnityEngine.Events.UnityAction[] actions =
            {
                Close, OpenSettings, ExitToMenu, QuitGame
            };
            for (int i = 0; i < labels.Length; i++)
            {
                var b = UiKit.Button("Pause_" + i, card.transform, labels[i], i == 0, actions[i]);
                var wrap = UiFactory.CreateRect(b.name + "Wrap", card.transform);
                // Buttons are stacked 98 units apart from y = -176; for example, the third button
                // sits at -372.
                UiFactory.Place(wrap, new Vector2(0.5f, 1f), new Vector2(0f, -176f - i * 98f), new Vector2(460f, 80f));
                // The button is reparented into its wrapper, so the staggered Appear animation
                // moves the wrapper rather than the button.
                b.transform.SetParent(wrap, false);
                UiFactory.Stretch((RectTransform)b.transform);
                UiKit.Appear(wrap.gameObject, 0.06f + i * 0.05f, new Vector2(0f, -18f), 1f, 0.45f);
            }
            PhotoMode.AddPauseButton(card.rectTransform, Close);
            // The overlay starts hidden.
            rootImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Releases the modal flag even if the menu is destroyed while open.
        /// </summary>
        void OnDestroy() => UiFactory.SetModal(this, false);

        public void Open()
        {
            if (root == null || IsOpen) return;
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            UiFactory.SetModal(this, true);
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Clears any selected UI object when the menu opens.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            Debug.Log("[Cozy] pause open");
        }

        public void Close()
        {
            if (!IsOpen) return;
            // Closing the pause also closes a settings window opened from it.
            if (settings != null && settings.IsOpen) settings.Close();
            root.SetActive(false);
            UiFactory.SetModal(this, false);
            Debug.Log("[Cozy] pause closed");
        }

        /// <summary>
        /// The pause panel is hidden but the modal flag stays set while settings are shown;
        /// ReopenAfterSettings is passed to settings.Open to run afterwards.
        /// </summary>
        void OpenSettings()
        {
            if (settings == null) return;
            root.SetActive(false);
            settings.Open(ReopenAfterSettings);
        }

        void ReopenAfterSettings()
        {
            // If the connection dropped while settings were open, the pause stays hidden and only
            // the modal flag is released.
            if (connection.State != ClientConnectionState.Connected) { UiFactory.SetModal(this, false); return; }
            root.SetActive(true);
            root.transform.SetAsLastSibling();
        }

        public void ExitToMenu()
        {
            Close();
            Debug.Log("[Cozy] pause: exit to menu");
            if (connection != null && connection.State != ClientConnectionState.Disconnected) connection.Leave();
        }

        void QuitGame()
        {
            Close();
            Debug.Log("[Cozy] pause: quit game");
            if (connection != null && connection.State != ClientConnectionState.Disconnected) connection.Leave();
            // Quitting waits 0.3 seconds of real time after Leave, and that wait also runs while
            // the time scale is zero.
            StartCoroutine(QuitSoon());
        }

        IEnumerator QuitSoon()
        {
            yield return new WaitForSecondsRealtime(0.3f);
            Application.Quit();
        }

        static bool InputFocused()
        {
            var e = EventSystem.current;
            var go = e != null ? e.currentSelectedGameObject : null;
            var input = go != null ? go.GetComponent<InputField>() : null;
            return input != null && input.isFocused;
        }

        /// <summary>
        /// In game means connected, with a local avatar, and with the connect screen's menu not
        /// showing.
        /// </summary>
        bool InGame => connection != null && connection.State == ClientConnectionState.Connected
                       && PlayerAvatar.Local != null && (screen == null || !screen.MenuVisible);

        void LateUpdate()
        {
            // Esc is handled before this frame's state is stored, so the checks above see the
            // previous frame.
            HandleEscape();
            editingLastFrame = FurnitureEditor.IsEditing;
            focusedLastFrame = InputFocused();
        }

        void HandleEscape()
        {
            // Closes the pause automatically once the game ends, unless the settings window is
            // open.
            if (IsOpen && !InGame && (settings == null || !settings.IsOpen)) Close();

            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame) return;
            if (InputFocused() || focusedLastFrame) return;             // ввод текста первым
            if (UiFactory.EscapeConsumed) return;                       // уже закрыт другим диалогом
            if (EmoteWheel.IsOpen || PairActionUi.MenuOpen) return;     // у них свой Esc

            // An open settings window takes Esc before the pause overlay does.
            if (settings != null && settings.IsOpen) { settings.Close(); return; }
            if (IsOpen) { Close(); return; }
            if (InGame)
            {
                if (FurnitureEditor.IsEditing || editingLastFrame) return;  // Esc стройки отдаёт FurnitureEditor
                if (appearance != null && appearance.Visible) { appearance.Hide(); return; }
                Open();
                return;
            }
            // Outside the game, Esc goes to the connect screen.
            if (screen != null) screen.OnMenuEscape();
        }
    }
}
