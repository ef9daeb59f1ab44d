/*
 * Builds and runs the chat window on a runtime canvas. Build creates the window, log text, scroll
 * hint and input field, and subscribes to ChatLog and GameSettings events; OnDestroy removes those
 * subscriptions. Each frame, Update asks the server for history once per spawned local avatar,
 * handles Enter and Esc to open, send or close the chat, and reads the mouse wheel while the chat
 * is open. It then calls Rebuild and UpdateAlpha. Rebuild renders a slice of ChatLog.Lines into
 * one rich-text string, cached by log revision, scroll offset, open state, font size and filter.
 * The scroll field counts how many lines are hidden below the visible slice.
 */
using System.Text;
using RalteVio.Net;
using RalteVio.Shared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RalteVio.Client
{
    // Чат. Закрыт — показывает последние строки у нижнего края и со временем гаснет.
    // Фон окна — спокойный, не чернее панелей.
    public sealed class ChatUi : MonoBehaviour
    {
        /// <summary>
        /// Count of newest lines shown while the chat is closed. OpenLines is the page size while
        /// it is open. Rebuild uses one or the other to decide how far back the visible slice
        /// reaches.
        /// </summary>
        public const int ClosedLines = 8;
        public const int OpenLines = 24;

        // Закрытый чат гаснет только в игре; контекстные подсказки над ним остаются читаемыми.
        public const float IdleFadeSeconds = 10f;
        /// <summary>
        /// Length of the linear fade that begins after IdleFadeSeconds without activity. Example:
        /// with 10 and 1.2, alpha is 1 up to 10 s idle, 0.5 at 10.6 s, and 0 from 11.2 s.
        /// </summary>
        public const float FadeSeconds = 1.2f;

        /// <summary>
        /// Window size passed to UiFactory.Place in Build.
        /// </summary>
        public const float Width = 640f;
        public const float Height = 340f;
        /// <summary>
        /// Height of the input field. While the chat is open, LayoutViewport lifts the log above
        /// the field using this value plus 18.
        /// </summary>
        private const float InputHeight = 54f;

        // Приглушенные тона: метка, системная строка, своя реплика.
        private const string TimeColor = "#B9A799";
        private const string SystemColor = "#EBD7B4";
        private const string LocalColor = "#FF9E8A";

        /// <summary>
        /// Both backgrounds use the same tint and differ only in alpha. UpdateAlpha picks one every
        /// frame based on the open state.
        /// </summary>
        private static readonly Color BackClosed = new Color(0.10f, 0.075f, 0.070f, 0.40f);
        private static readonly Color BackOpen = new Color(0.10f, 0.075f, 0.070f, 0.66f);

        private RectTransform window;
        private CanvasGroup group;
        private Image background;
        private RectTransform viewport;
        private Text logText;
        private Text scrollHint;
        private InputField input;
        private bool open;
        /// <summary>
        /// Number of lines hidden below the visible slice while the chat is open; 0 puts the newest
        /// line at the bottom. Open, Close and a log clear all reset it to 0.
        /// </summary>
        private int scroll;
        /// <summary>
        /// IsTyping as it was on the previous frame. This stops an Enter that has just left another
        /// input field from also opening the chat.
        /// </summary>
        private bool typingLastFrame;
        /// <summary>
        /// Frame on which Close ran. Update refuses to reopen the chat on that same frame, so the
        /// Enter that submitted a message cannot open it again.
        /// </summary>
        private int closedFrame = -1;
        /// <summary>
        /// Unscaled time of the last line, scroll, open or close. It starts far in the past so an
        /// untouched chat counts as long idle.
        /// </summary>
        private float lastActivity = -999f;

        /// <summary>
        /// Inputs from the last Rebuild. The initial -1 values force the first build, and setting
        /// builtRevision to -1 forces a rebuild even when no line was added.
        /// </summary>
        private int builtRevision = -1;
        private int builtScroll = -1;
        private int builtFont = -1;
        private bool builtOpen;
        private bool builtFilter;
        private readonly StringBuilder sb = new StringBuilder(4096);
        /// <summary>
        /// Avatar for which history was last requested. It is reset to null on disconnect, so a
        /// reconnect requests history again.
        /// </summary>
        private PlayerAvatar historyFor;

        public static ChatUi Instance { get; private set; }
        public bool IsOpen => open;
        public float Alpha => group != null ? group.alpha : 0f;

        public void Build(Transform canvas, Toast toast)
        {
            // Event hooks are registered before the UI exists. The handlers only change fields or
            // null-check components, and the text is first built by Rebuild in Update.
            Instance = this;
            ChatLog.Hook();
            ChatLog.Added += OnLineAdded;
            ChatLog.Cleared += OnCleared;
            GameSettings.Changed += OnSettingsChanged;

            window = UiFactory.CreateRect("Chat", canvas);
            UiFactory.Place(window, new Vector2(0f, 0f), new Vector2(16f, 140f), new Vector2(Width, Height));
            group = window.gameObject.AddComponent<CanvasGroup>();
            // The window starts invisible and ignores clicks. Open enables raycasts and
            // interaction, and UpdateAlpha sets the visible alpha.
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;

            background = UiKit.Panel("Back", window, BackClosed);
            UiFactory.Stretch(background.rectTransform);
            background.raycastTarget = false; // клики кликабельного текста доходят до текста

            viewport = UiFactory.CreateRect("Viewport", window);
            UiFactory.Stretch(viewport);
            // Clips the log text to the viewport rectangle.
            viewport.gameObject.AddComponent<RectMask2D>();

            logText = UiKit.Text("Log", viewport, string.Empty, ChatSettings.FontSize, UiKit.Cream, TextAnchor.LowerLeft);
            var lt = logText.rectTransform;
            // The log is anchored to the bottom edge of the viewport with a bottom pivot and
            // lower-left alignment, so text is laid out from the lower edge upward.
            lt.anchorMin = new Vector2(0f, 0f);
            lt.anchorMax = new Vector2(1f, 0f);
            lt.pivot = new Vector2(0.5f, 0f);
            lt.offsetMin = Vector2.zero;
            lt.offsetMax = new Vector2(0f, 40f);
            logText.supportRichText = true;
            logText.horizontalOverflow = HorizontalWrapMode.Wrap;
            logText.verticalOverflow = VerticalWrapMode.Truncate;
            logText.lineSpacing = 1.05f;
            var shadow = logText.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);

            scrollHint = UiKit.Text("ScrollHint", window, string.Empty, 18, UiKit.Muted, TextAnchor.UpperRight);
            UiFactory.Place(scrollHint.rectTransform, new Vector2(1f, 1f), new Vector2(-14f, -6f), new Vector2(420f, 24f));

            input = UiKit.Input("Input", window, "Сообщение… Enter — отправить, Esc — отмена", string.Empty);
            // Limits typing to ChatRules.MaxChars. Send still sanitises whatever text is
            // submitted.
            input.characterLimit = ChatRules.MaxChars;
            input.lineType = InputField.LineType.SingleLine;
            var it = (RectTransform)input.transform;
            it.anchorMin = new Vector2(0f, 0f);
            it.anchorMax = new Vector2(1f, 0f);
            it.pivot = new Vector2(0.5f, 0f);
            it.offsetMin = new Vector2(10f, 10f);
            it.offsetMax = new Vector2(-10f, InputHeight + 10f);
            // Called after the input exists so its child texts get the font size too. The field
            // stays hidden until Open.
            ApplyFont();
            input.gameObject.SetActive(false);

            // Applies the closed-state margins.
            LayoutViewport();
        }

        private void OnDestroy()
        {
            // Instance is cleared only if it still points to this component, so a newer ChatUi
            // stays registered. The modal and cursor flags are released in case the chat is
            // destroyed while open.
            if (Instance == this) Instance = null;
            ChatLog.Added -= OnLineAdded;
            ChatLog.Cleared -= OnCleared;
            GameSettings.Changed -= OnSettingsChanged;
            UiFactory.SetModal(this, false);
            ThirdPersonCamera.SetCursorFree(this, false);
        }

        private void OnSettingsChanged()
        {
            // Settings changes can alter the font size outside the normal Rebuild check.
            ApplyFont();
            // Фильтр мата меняется без новых строк — перестраиваем буфер сами.
            builtRevision = -1;
        }

        private void ApplyFont()
        {
            // Input texts get at least 20 even when the chat font is smaller. For example, font 16
            // gives 20 in the input, and font 24 gives 24.
            int size = ChatSettings.FontSize;
            if (logText != null) logText.fontSize = size;
            if (input != null)
                foreach (var text in input.GetComponentsInChildren<Text>(true))
                    text.fontSize = Mathf.Max(20, size);
        }

        private void OnLineAdded(ChatLine line)
        {
            // Any added line, history included, resets the idle timer so a closed chat brightens
            // again. With scroll 3 and a live line arriving, scroll becomes 4 and the visible
            // lines stay put. The cap of Count-1 keeps at least one line in view.
            lastActivity = Time.unscaledTime;
            // Пока листают историю, новое сообщение не сдвигает видимые строки (но не дальше самой старой).
            if (open && scroll > 0 && !line.FromHistory)
                scroll = Mathf.Min(scroll + 1, ChatLog.Lines.Count - 1);
            // Свои строки и локальные подсказки звука не дают.
            if (line.FromHistory || line.Kind == ChatLineKind.Local) return;
            // Own messages are recognised by the sender client id matching the local avatar's
            // owner id.
            var local = PlayerAvatar.Local;
            if (local != null && line.SenderClientId == local.OwnerClientId) return;
            CozySound.PlayUi("chat_message", 1f);
        }

        private void OnCleared()
        {
            // Without this reset, an old scroll offset would point past the emptied log. Setting
            // builtRevision to -1 forces the next Rebuild.
            scroll = 0;
            builtRevision = -1;
        }

        public void Open()
        {
            // Does nothing if the chat is already open or Build has not run. Selecting and
            // activating the field gives it keyboard focus at once. The modal and cursor requests
            // are keyed by this component and undone in Close and OnDestroy.
            if (open || input == null) return;
            open = true;
            scroll = 0;
            input.gameObject.SetActive(true);
            input.text = string.Empty;
            var current = EventSystem.current;
            if (current != null) current.SetSelectedGameObject(input.gameObject);
            input.ActivateInputField();
            UiFactory.SetModal(this, true);
            ThirdPersonCamera.SetCursorFree(this, true);
            lastActivity = Time.unscaledTime;
            group.blocksRaycasts = true;
            group.interactable = true;
            LayoutViewport();
        }

        public void Close()
        {
            if (!open) return;
            open = false;
            scroll = 0;
            // Records the closing frame so Update cannot reopen the chat with the same Enter
            // press.
            closedFrame = Time.frameCount;
            if (input != null)
            {
                input.DeactivateInputField();
                var current = EventSystem.current;
                // The selection is cleared only if the field still holds it, so a selection owned
                // by other UI is left alone.
                if (current != null && current.currentSelectedGameObject == input.gameObject)
                    current.SetSelectedGameObject(null);
                input.gameObject.SetActive(false);
            }
            UiFactory.SetModal(this, false);
            ThirdPersonCamera.SetCursorFree(this, false);
            lastActivity = Time.unscaledTime;
            group.blocksRaycasts = false;
            group.interactable = false;
            LayoutViewport();
        }

        public void SubmitAndClose()
        {
            // The text is read before Close hides the field, and it is sent after the chat has
            // closed. Text that Sanitize reduces to nothing is dropped by Send.
            string text = input != null ? input.text : string.Empty;
            Close();
            Send(text);
        }

        // Тот же путь, что SubmitAndClose, без поля ввода.
        public static bool Send(string text)
        {
            // Returns false without sending if there is no spawned local avatar, or if the
            // sanitised text is empty. Otherwise it passes the cleaned text to the avatar's chat
            // RPC and returns true. It uses no UI, so it works while the chat is closed.
            var local = PlayerAvatar.Local;
            if (local == null || !local.IsSpawned) return false;
            string clean = ChatRules.Sanitize(text);
            if (clean.Length == 0) return false;
            local.SendChatRpc(clean);
            return true;
        }

        // Для автотестов: открыть, вписать текст и отправить обычным путём.
        public void TypeAndSubmitForTest(string text)
        {
            Open();
            if (input != null) input.text = text;
            SubmitAndClose();
        }

        private void Update()
        {
            // Does nothing until Build has created the window.
            if (window == null) return;
            var local = PlayerAvatar.Local;
            bool connected = local != null && local.IsSpawned;

            // История запрашивается один раз на каждый новый аватар.
            if (connected && local != historyFor)
            {
                // Comparing against the stored avatar means a different or respawned local avatar
                // gets exactly one new history request.
                historyFor = local;
                local.RequestChatHistoryRpc();
            }

            if (!connected)
            {
                // While disconnected, this closes an open chat, forgets the history target and
                // hides the chat. It skips input handling, Rebuild and fading for the rest of the
                // frame, but leaves the log itself untouched.
                if (open) Close();
                historyFor = null;
                group.alpha = 0f;
                return;
            }

            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Both the main Enter key and the numpad Enter count.
                bool enter = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;
                if (open)
                {
                    // While the chat is open, Esc takes priority over Enter pressed in the same
                    // frame. The mouse wheel is read only when neither key was pressed.
                    if (keyboard.escapeKey.wasPressedThisFrame)
                    {
                        UiFactory.ConsumeEscape();
                        Close();
                    }
                    else if (enter)
                    {
                        SubmitAndClose();
                    }
                    else
                    {
                        Scroll();
                    }
                }
                else
                {
                    // Runs every closed frame, before the Enter check. This means a focused HUD
                    // button cannot also receive the Enter press.
                    DeselectHudButton();
                    // Пока печатают в другом поле или горячие клавиши заняты, чат не открывается.
                    if (enter && closedFrame != Time.frameCount && !UiFactory.IsTyping() && !typingLastFrame
                        && !PairActionUi.BlocksHotkeys)
                        Open();
                }
            }
            // Stored after key handling, so the next frame's open check knows whether another
            // field was focused during this frame.
            typingLastFrame = UiFactory.IsTyping();

            // Runs on every connected frame, whether the chat is open or closed.
            Rebuild();
            UpdateAlpha();
        }

        // Enter/Space по фокусному элементу EventSystem = второй клик по кнопке;
        // поэтому вне модальных окон фокус с кнопок и переключателей HUD снимается.
        private static void DeselectHudButton()
        {
            // Skipped while a modal is open, so dialogs keep keyboard focus on their own buttons.
            if (UiFactory.ModalOpen) return;
            var current = EventSystem.current;
            if (current == null || current.currentSelectedGameObject == null) return;
            var go = current.currentSelectedGameObject;
            if (go.GetComponent<Button>() != null || go.GetComponent<Toggle>() != null)
                current.SetSelectedGameObject(null);
        }

        private void Scroll()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            float wheel = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(wheel) < 0.01f) return;
            int maxScroll = Mathf.Max(0, ChatLog.Lines.Count - 1);
            scroll = Mathf.Clamp(scroll + (wheel > 0f ? 1 : -1), 0, maxScroll);
            lastActivity = Time.unscaledTime;
        }

        private void UpdateAlpha()
        {
            // The target is 1 while open and 0 for an empty log. Otherwise it stays at 1 until the
            // idle time passes IdleFadeSeconds, then falls linearly over FadeSeconds.
            float target;
            if (open)
            {
                target = 1f;
            }
            else if (ChatLog.Lines.Count == 0)
            {
                target = 0f;
            }
            else
            {
                float idle = Time.unscaledTime - lastActivity;
                target = idle <= IdleFadeSeconds ? 1f : Mathf.Clamp01(1f - (idle - IdleFadeSeconds) / FadeSeconds);
            }
            // Свежая строка поднимает до полной без рывка; гаснет мягко.
            group.alpha = target > group.alpha
                ? Mathf.MoveTowards(group.alpha, target, Time.unscaledDeltaTime * 6f)
                : target;

            background.color = open ? BackOpen : BackClosed;
        }

        private void LayoutViewport()
        {
            if (viewport == null) return;
            // While open, the bottom margin clears the input field (54 + 18 = 72) and the top
            // margin leaves 30 for the scroll hint. When closed, the margins are 12 at the bottom
            // and 10 at the top.
            viewport.offsetMin = new Vector2(16f, open ? InputHeight + 18f : 12f);
            viewport.offsetMax = new Vector2(-16f, open ? -30f : -10f);
        }

        private void Rebuild()
        {
            // Returns early unless the log revision, scroll, open state, font size or filter has
            // changed since the last build. This avoids rebuilding the string on every frame.
            bool filter = ChatSettings.Filter;
            int font = ChatSettings.FontSize;
            if (builtRevision == ChatLog.Revision && builtScroll == scroll
                && builtOpen == open && builtFont == font && builtFilter == filter) return;
            builtRevision = ChatLog.Revision;
            builtScroll = scroll;
            builtOpen = open;
            builtFont = font;
            builtFilter = filter;
            if (logText.fontSize != font) logText.fontSize = font;

            var lines = ChatLog.Lines;
            int end = lines.Count - (open ? scroll : 0);
            int count = open ? OpenLines : ClosedLines;
            int start = Mathf.Max(0, end - count);

            // One builder is reused across builds. Lines are joined with newlines, with no
            // trailing newline.
            sb.Length = 0;
            for (int i = start; i < end; i++)
            {
                if (sb.Length > 0) sb.Append('\n');
                AppendLine(sb, lines[i], filter);
            }
            logText.text = sb.ToString();

            // While scrolled, the hint shows how many lines are below. At the bottom, it shows a
            // history hint only when the log has more lines than the closed view.
            if (!open)
            {
                scrollHint.text = string.Empty;
            }
            else if (scroll > 0)
            {
                scrollHint.text = "↓ ещё " + scroll + " · колесо мыши";
            }
            else
            {
                scrollHint.text = lines.Count > ClosedLines ? "↑ история — колесо мыши" : string.Empty;
            }
        }

        public static void AppendLine(StringBuilder sb, ChatLine line, bool filter)
        {
            // Player lines get the optional time, the name in bold in the player's colour, then
            // the text, filtered according to the flag. System lines are italic in one colour,
            // with the time inside the tag. Any other kind is plain text in the local colour with
            // no time. Names and texts pass through EscapeRichText before being placed between
            // tags.
            string time = line.LocalTimeText();
            switch (line.Kind)
            {
                case ChatLineKind.Player:
                    if (time.Length > 0) sb.Append("<color=").Append(TimeColor).Append('>').Append(time).Append("</color> ");
                    sb.Append("<color=").Append(ChatRules.ColorHex(line.Color)).Append("><b>")
                      .Append(ChatRules.EscapeRichText(line.Name)).Append("</b></color>: ");
                    sb.Append(ChatRules.EscapeRichText(line.DisplayText(filter)));
                    break;
                case ChatLineKind.System:
                    sb.Append("<color=").Append(SystemColor).Append("><i>");
                    if (time.Length > 0) sb.Append(time).Append(' ');
                    sb.Append(ChatRules.EscapeRichText(line.Text)).Append("</i></color>");
                    break;
                default:
                    sb.Append("<color=").Append(LocalColor).Append('>')
                      .Append(ChatRules.EscapeRichText(line.Text)).Append("</color>");
                    break;
            }
        }
    }
}
