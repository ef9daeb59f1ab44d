/*
 * Drives one Unity UI overlay that either lets the player build an appearance on first entry or
 * shows the saved appearance read-only. OpenCreate and OpenView build the canvas, the 3D stage and
 * the options UI on first use, hide the connect menu, and share the draft AppearanceDto with the
 * stage and the options through a getter and a change callback. In Create mode, Done saves through
 * the backend: it logs in, then puts the appearance, and falls back to fetching the stored one
 * when the server reports it locked. Finish waits 1.2 real seconds before closing and calling the
 * completion callback. A Connected event from ClientConnection force-closes either mode and drops
 * both callbacks without calling them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Экран создания персонажа. Два режима на одном экране:
    ///   Create — первый вход: баннер «Создай своего персонажа», вкладки облика,
    ///            кнопка «Случайно» и «Готово». Закрыть его нельзя — только «Готово».
    ///   View   — кнопка «Я · …» в углу меню: только просмотр, закрывается «Назад» и Esc.
    /// </summary>
    public sealed class CharacterCreatorScreen : MonoBehaviour
    {
        /// <summary>
        /// Closed is the idle state; the Is* properties, the button handlers, Update and
        /// OnConnected all branch on this value.
        /// </summary>
        public enum Mode
        {
            Closed,
            Create,
            View,
        }

        /// <summary>
        /// Set by Ensure, and cleared in OnDestroy only when the destroyed component is the
        /// registered one.
        /// </summary>
        public static CharacterCreatorScreen Instance { get; private set; }
        public Mode CurrentMode => mode;
        public bool IsOpen => mode != Mode.Closed;
        public bool IsCreating => mode == Mode.Create;
        public bool IsViewing => mode == Mode.View;
        public bool Saving => saving;
        public string Status => statusText != null ? statusText.text : string.Empty;
        public AppearanceDto Draft => draft;
        public CreatorStage Stage => stage;
        public AppearanceOptionsUi Options => options;

        /// <summary>
        /// Returns the existing Instance even when a different host is passed, so at most one
        /// component is added through this path.
        /// </summary>
        public static CharacterCreatorScreen Ensure(GameObject host)
        {
            if (Instance != null)
            {
                return Instance;
            }

            Instance = host.AddComponent<CharacterCreatorScreen>();
            return Instance;
        }

        /// <summary>
        /// Unsubscribes from the connection so a later Connected event does not reach a destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            if (hookedConnection != null)
            {
                hookedConnection.Connected -= OnConnected;
            }
        }

        /// <summary>
        /// Calling this again while the screen is open re-initialises every piece of state, but
        /// BuildIfNeeded builds the UI only once. The draft must be assigned before ShowStage,
        /// because stage.Show reads it.
        /// </summary>
        public void OpenCreate(BackendClient backendClient, string displayName, AppearanceDto initial, Action<AppearanceDto> done)
        {
            BuildIfNeeded();
            backend = backendClient;
            playerName = displayName;
            createDone = done;
            viewClosed = null;

            // A null initial gets a random appearance; random.Next(max) yields 0..max-1, and
            // WithDefaults then fills any empty slots.
            draft = AppearanceCatalog.WithDefaults(initial ?? AppearanceCatalog.Random(max => random.Next(max)));
            saving = false;
            mode = Mode.Create;
            HideMenu();

            createRoot.SetActive(true);
            viewRoot.SetActive(false);
            nameText.text = string.IsNullOrEmpty(playerName) ? string.Empty : "Это ты, " + playerName + "!";
            statusText.text = string.Empty;
            // Re-enabled here because Done disables both buttons and FinishSoon never turns them
            // back on, so a second creation would otherwise start with them locked.
            doneButton.interactable = true;
            randomButton.interactable = true;

            // Replays entrance animations on every open, including those on inactive children (the
            // true argument).
            ReplayAppear(createRoot);
            ShowStage();
            // Each open starts on the first tab with option widgets refreshed from the new draft.
            options.Select(0);
            options.Refresh();
            stage.SetAppearance(draft);
            CozySound.PlayUi("ui_open");
            // Subscribes at most once per component; later opens return early inside
            // HookConnection.
            HookConnection();
            Debug.Log("[Cozy] character creator shown");
        }

        /// <summary>
        /// Does not touch backend or saving, so view mode cannot trigger a save; the closed
        /// callback runs only through Close.
        /// </summary>
        public void OpenView(string displayName, AppearanceDto current, Action closed)
        {
            BuildIfNeeded();
            playerName = displayName;
            viewClosed = closed;
            createDone = null;
            draft = AppearanceCatalog.WithDefaults(current);
            mode = Mode.View;
            HideMenu();

            createRoot.SetActive(false);
            viewRoot.SetActive(true);
            viewNameText.text = string.IsNullOrEmpty(playerName) ? "Мой персонаж" : playerName;
            viewSummary.text = Summary(draft);

            ReplayAppear(viewRoot);
            HookConnection();
            ShowStage();
            // View mode never focuses the face; in Create mode, focus follows the selected tab
            // through TabChanged.
            stage.Focus(false);
            stage.SetAppearance(draft);
            CozySound.PlayUi("ui_open");
            Debug.Log("[Cozy] character view shown");
        }

        /// <summary>
        /// Does nothing when already closed. Mode becomes Closed before the callback runs, so a
        /// callback that calls OpenView sees a closed screen and can reopen it. A Create session
        /// closed here does not call createDone.
        /// </summary>
        public void Close()
        {
            if (mode == Mode.Closed)
            {
                return;
            }

            var wasViewing = mode == Mode.View;
            mode = Mode.Closed;
            if (canvas != null)
            {
                canvas.gameObject.SetActive(false);
            }

            if (stage != null)
            {
                stage.Hide();
            }

            CozySound.PlayUi("ui_close");
            // The callback is captured and the field cleared before it is invoked, so a callback
            // that reopens the view installs its own callback without having it wiped afterwards.
            var onClosed = viewClosed;
            viewClosed = null;
            if (wasViewing && onClosed != null)
            {
                onClosed();
            }

            // RestoreMenu runs last and only restores when the mode is still Closed, so a callback
            // that reopens the screen keeps the menu hidden until that view closes.
            RestoreMenu();
        }

        /// <summary>
        /// Remembers the ConnectScreen only when HideMenuForOverlay returns true, so RestoreMenu
        /// gives back only a menu that this screen actually hid.
        /// </summary>
        private void HideMenu()
        {
            var menu = FindAnyObjectByType<ConnectScreen>();
            if (menu != null && menu.HideMenuForOverlay())
            {
                menuHiddenOn = menu;
            }
        }

        /// <summary>
        /// The field is cleared before the restore call, so each hidden menu is restored at most
        /// once.
        /// </summary>
        private void RestoreMenu()
        {
            var menu = menuHiddenOn;
            if (menu != null && mode == Mode.Closed)
            {
                menuHiddenOn = null;
                menu.RestoreMenuAfterOverlay();
            }
        }

        /// <summary>
        /// If no ClientConnection exists yet, the field stays null and the search is repeated on
        /// the next open.
        /// </summary>
        private void HookConnection()
        {
            if (hookedConnection != null)
            {
                return;
            }

            hookedConnection = FindAnyObjectByType<ClientConnection>();
            if (hookedConnection != null)
            {
                hookedConnection.Connected += OnConnected;
            }
        }

        /// <summary>
        /// Closes straight away without the close sound, discards both callbacks uncalled, and
        /// forgets menuHiddenOn so the menu is not restored. A pending FinishSoon still runs later,
        /// but it finds createDone null and menuHiddenOn null, so it only re-hides the already
        /// hidden canvas and stage.
        /// </summary>
        private void OnConnected()
        {
            if (mode == Mode.Closed)
            {
                return;
            }

            var creating = mode == Mode.Create;
            createDone = null;
            viewClosed = null;
            saving = false;
            mode = Mode.Closed;
            if (canvas != null)
            {
                canvas.gameObject.SetActive(false);
            }

            if (stage != null)
            {
                stage.Hide();
            }

            menuHiddenOn = null;
            // An interrupted Create session is reported to CharacterGate; an interrupted view
            // instead hands focus back to the connect screen backdrop.
            if (creating)
            {
                CharacterGate.CreatorInterrupted();
            }

            var screen = FindAnyObjectByType<ConnectScreen>();
            if (!creating && screen != null && screen.Backdrop != null)
            {
                screen.Backdrop.Focus(false);
            }

            Debug.Log("[Cozy] character creator closed: connected to home");
        }

        /// <summary>
        /// Hides the connect screen backdrop so only the creator stage is visible, then shows the
        /// stage with the current draft, which must already be set.
        /// </summary>
        private void ShowStage()
        {
            canvas.gameObject.SetActive(true);
            var screen = FindAnyObjectByType<ConnectScreen>();
            if (screen != null && screen.Backdrop != null)
            {
                screen.Backdrop.Hide();
            }

            stage.Show(draft, 8.5f);
        }

        private static void ReplayAppear(GameObject root)
        {
            var parts = root.GetComponentsInChildren<UiAppear>(true);
            for (var i = 0; i < parts.Length; i++)
            {
                parts[i].Play();
            }
        }

        /// <summary>
        /// A null canvas is the build flag. The stage is added to this GameObject, and it gets
        /// PointerOverPanel so it can tell when the pointer is over the active card.
        /// </summary>
        private void BuildIfNeeded()
        {
            if (canvas != null)
            {
                return;
            }

            canvas = UiFactory.CreateCanvas("CozyCharacterCreator", 20);
            canvas.transform.SetParent(transform, false);
            var root = canvas.transform;

            var cam = Camera.main;
            stage = gameObject.AddComponent<CreatorStage>();
            stage.Build(cam);
            stage.PointerOverUi = PointerOverPanel;

            BuildCreatePanel(root);
            BuildViewPanel(root);
            // The canvas stays hidden until ShowStage activates it.
            canvas.gameObject.SetActive(false);
        }

        private void BuildCreatePanel(Transform root)
        {
            var createRect = UiFactory.CreateRect("Create", root);
            UiFactory.Stretch(createRect);
            createRoot = createRect.gameObject;

            var title = UiKit.Text("Title", createRect, "Создай своего персонажа", 64, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(90f, -60f), new Vector2(1000f, 90f));
            UiKit.Shadow(title, 3f, 0.4f);
            var titleAppear = UiKit.Appear(title.gameObject, 0.15f, new Vector2(0f, 30f), 0.95f, 0.7f);
            titleAppear.back = true;
            nameText = UiKit.Text("Name", createRect, string.Empty, 34, UiKit.AccentHover, TextAnchor.MiddleLeft);
            UiFactory.Place(nameText.rectTransform, new Vector2(0f, 1f), new Vector2(96f, -150f), new Vector2(900f, 48f));
            UiKit.Shadow(nameText, 2f, 0.35f);
            UiKit.Appear(nameText.gameObject, 0.3f, new Vector2(-20f, 0f), 1f, 0.45f);

            var note = UiKit.Text(
                "Note",
                createRect,
                "Тело, лицо и волосы выбираются один раз. Одежду и аксессуары потом можно сменить у шкафа у себя дома.",
                24,
                UiKit.Muted,
                TextAnchor.UpperLeft);
            UiFactory.Place(note.rectTransform, new Vector2(0f, 1f), new Vector2(96f, -200f), new Vector2(760f, 70f));
            UiKit.Shadow(note, 1.5f, 0.3f);
            UiKit.Appear(note.gameObject, 0.4f, new Vector2(-20f, 0f), 1f, 0.45f);

            BuildHintLabel(createRect, "Тяни мышью — повернуть  ·  колесо — ближе / дальше", 900f);

            // The card rect is stored for PointerOverPanel, which tests it in Create mode.
            var panel = UiKit.Panel("Card", createRect, UiKit.Card);
            card = panel.rectTransform;
            UiFactory.Place(card, new Vector2(1f, 0.5f), new Vector2(-48f, 0f), new Vector2(700f, 990f));
            UiKit.Appear(panel.gameObject, 0.1f, new Vector2(60f, 0f), 0.97f, 0.6f);

            BuildStage(card);

            statusText = UiKit.Text("Status", card, string.Empty, 22, new Color(1f, 0.82f, 0.62f), TextAnchor.MiddleCenter);
            UiFactory.Place(statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 118f), new Vector2(636f, 40f));

            // The button references are kept so Done, Fail and OpenCreate can toggle interactable.
            randomButton = UiKit.Button("Random", card, "Случайно", false, OnRandom);
            UiFactory.Place(randomButton.transform as RectTransform, new Vector2(0f, 0f), new Vector2(32f, 32f), new Vector2(250f, 76f));
            doneButton = UiKit.Button("Done", card, "Готово", true, Done);
            doneButton.GetComponentInChildren<Text>().fontSize = 34;
            UiFactory.Place(doneButton.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-32f, 32f), new Vector2(360f, 76f));
        }

        private void BuildViewPanel(Transform root)
        {
            var viewRectRoot = UiFactory.CreateRect("View", root);
            UiFactory.Stretch(viewRectRoot);
            viewRoot = viewRectRoot.gameObject;

            var viewCardImage = UiKit.Panel("Card", viewRectRoot, UiKit.Card);
            viewCard = viewCardImage.rectTransform;
            UiFactory.Place(viewCard, new Vector2(1f, 0.5f), new Vector2(-60f, 0f), new Vector2(640f, 700f));
            UiKit.Appear(viewCardImage.gameObject, 0.1f, new Vector2(60f, 0f), 0.97f, 0.6f);

            var header = UiKit.Text("Title", viewCard, "Мой персонаж", 30, UiKit.Muted, TextAnchor.MiddleLeft);
            UiFactory.Place(header.rectTransform, new Vector2(0f, 1f), new Vector2(40f, -30f), new Vector2(560f, 40f));
            viewNameText = UiKit.Text("Name", viewCard, string.Empty, 52, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(viewNameText.rectTransform, new Vector2(0f, 1f), new Vector2(40f, -76f), new Vector2(560f, 70f));

            viewSummary = UiKit.Text("Summary", viewCard, string.Empty, 26, UiKit.Cream, TextAnchor.UpperLeft);
            UiFactory.Place(viewSummary.rectTransform, new Vector2(0f, 1f), new Vector2(40f, -164f), new Vector2(560f, 300f));

            UiFactory.Place(UiKit.Text(
                "Note",
                viewCard,
                "Черты лица, тело и волосы закреплены — позже их можно будет изменить в салоне красоты.\nОдежду и аксессуары меняй у шкафа у себя дома: подойди и нажми E — «Переодеться».",
                22,
                UiKit.Muted,
                TextAnchor.UpperLeft).rectTransform,
                new Vector2(0f, 0f), new Vector2(40f, 130f), new Vector2(560f, 130f));

            // Back calls Close, which with Esc in Update and OnConnected is a way out of view
            // mode.
            var backButton = UiKit.Button("Back", viewCard, "Назад", true, Close);
            UiFactory.Place(backButton.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 32f), new Vector2(300f, 72f));

            BuildHintLabel(viewRectRoot, "Тяни мышью — повернуть  ·  колесо — ближе / дальше  ·  Esc — назад", 1000f);
        }

        /// <summary>
        /// Builds the options UI inside the card. It reads draft through a lambda, so it always
        /// sees the current field even after OnRandom replaces the object. Changes go to
        /// OnDraftChanged, and messages are written to the status line.
        /// </summary>
        private void BuildStage(Transform parent)
        {
            var optionsRect = UiFactory.CreateRect("Options", parent);
            UiFactory.Place(optionsRect, new Vector2(0.5f, 1f), new Vector2(0f, -32f), new Vector2(636f, 790f));
            options = new AppearanceOptionsUi();
            options.Build(
                optionsRect,
                AppearanceOptionsUi.CreatorTabs(),
                3,
                () => draft,
                OnDraftChanged,
                message => statusText.text = message);
            // Turns on face focus on the stage whenever the newly selected tab is marked
            // FaceFocus, and turns it off otherwise.
            options.TabChanged += i =>
            {
                if (stage != null)
                {
                    stage.Focus(options.Current != null && options.Current.FaceFocus);
                }
            };
        }

        private void BuildHintLabel(Transform parent, string text, float width)
        {
            var hintText = UiKit.Text("Hint", parent, text, 22, UiKit.Muted, TextAnchor.LowerLeft);
            UiFactory.Place(hintText.rectTransform, new Vector2(0f, 0f), new Vector2(96f, 40f), new Vector2(width, 34f));
            UiKit.Shadow(hintText, 1.5f, 0.3f);
        }

        /// <summary>
        /// Checks the card that belongs to the current mode. It returns false with no mouse or an
        /// inactive panel, and it passes a null camera, which Unity treats as a screen-space
        /// overlay.
        /// </summary>
        private bool PointerOverPanel()
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return false;
            }

            var pos = mouse.position.ReadValue();
            var panel = mode == Mode.View ? viewCard : card;
            return panel != null && panel.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(panel, pos, null);
        }

        /// <summary>
        /// Status is cleared only when no save is running, so the "Сохраняем…" text stays during a
        /// save.
        /// </summary>
        private void OnDraftChanged()
        {
            if (stage != null)
            {
                stage.SetAppearance(draft);
            }

            if (statusText != null && !saving)
            {
                statusText.text = string.Empty;
            }
        }

        /// <summary>
        /// Ignored in view mode and during a save. A new random object replaces the draft, and
        /// Refresh makes the option widgets show it before the stage is updated.
        /// </summary>
        private void OnRandom()
        {
            if (mode != Mode.Create || saving)
            {
                return;
            }

            draft = AppearanceCatalog.Random(max => random.Next(max));
            options.Refresh();
            OnDraftChanged();
            CozySound.PlayUi("cloth_rustle");
        }

        /// <summary>
        /// Selects a tab and picks an option by section title and id; it returns false outside
        /// Create mode, and otherwise returns the result of PickByTitle.
        /// </summary>
        public bool Pick(int tab, string sectionTitle, string id)
        {
            if (mode != Mode.Create)
            {
                return false;
            }

            options.Select(tab);
            return options.PickByTitle(sectionTitle, id);
        }

        /// <summary>
        /// The saving flag blocks double submits. Without a configured backend, the appearance is
        /// finished locally. Otherwise the flow logs in (with a default name when playerName is
        /// null), then puts the appearance. On "appearance_locked" it fetches the stored appearance
        /// and finishes with that, or with the local dto if the fetch fails. Any other error goes
        /// to Fail.
        /// </summary>
        public void Done()
        {
            if (mode != Mode.Create || saving)
            {
                return;
            }

            saving = true;
            doneButton.interactable = false;
            randomButton.interactable = false;
            statusText.text = "Сохраняем…";
            var dto = AppearanceCatalog.WithDefaults(draft);
            if (backend == null || !backend.IsConfigured)
            {
                Finish(dto);
                return;
            }

            backend.EnsureLoggedIn(playerName ?? "Игрок", (ok, error) =>
            {
                if (!ok)
                {
                    Fail(error);
                    return;
                }

                backend.PutAppearance(dto, result =>
                {
                    if (result.Ok)
                    {
                        Finish(result.Data);
                        return;
                    }

                    if (result.ErrorCode == "appearance_locked")
                    {
                        backend.GetAppearance(existing =>
                        {
                            Finish(existing.Ok && existing.Data != null ? existing.Data : dto);
                        });
                        return;
                    }

                    Fail(result.UserMessage);
                });
            });
        }

        /// <summary>
        /// Unlocks the buttons for a retry; a null message is shown as "нет связи".
        /// </summary>
        private void Fail(string message)
        {
            saving = false;
            doneButton.interactable = true;
            randomButton.interactable = true;
            statusText.text = "Не получилось сохранить: " + (message ?? "нет связи") + ". Попробуй ещё раз.";
            Debug.LogWarning("[Cozy] character creation save failed: " + message);
        }

        /// <summary>
        /// saving stays true until FinishSoon, so Done and OnRandom remain blocked during the
        /// celebration delay.
        /// </summary>
        private void Finish(AppearanceDto saved)
        {
            saved = AppearanceCatalog.WithDefaults(saved);
            draft = saved;
            stage.SetAppearance(saved);
            stage.Celebrate();
            statusText.text = "Готово!";
            CozySound.PlayUi("cloth_rustle");
            Debug.Log("[Cozy] character created body=" + saved.Body + " skin=" + saved.Skin + " hair=" + saved.Hair + " top=" + saved.Top);
            StartCoroutine(FinishSoon(saved));
        }

        /// <summary>
        /// Uses realtime seconds, so the 1.2 s delay ignores Time.timeScale. It closes without the
        /// close sound, calls createDone once, then restores the menu last.
        /// </summary>
        private IEnumerator FinishSoon(AppearanceDto saved)
        {
            yield return new WaitForSecondsRealtime(1.2f);
            saving = false;
            var onDone = createDone;
            createDone = null;
            mode = Mode.Closed;
            canvas.gameObject.SetActive(false);
            stage.Hide();
            if (onDone != null)
            {
                onDone(saved);
            }

            RestoreMenu();
        }

        /// <summary>
        /// Esc works only in view mode, matching the rule that creation can be left only through
        /// Done. It is skipped when another handler has already consumed Esc this frame, or while
        /// an active ConnectScreen exists.
        /// </summary>
        private void Update()
        {
            if (mode != Mode.View)
            {
                return;
            }

            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && !UiFactory.EscapeConsumed && FindAnyObjectByType<ConnectScreen>() == null)
            {
                UiFactory.ConsumeEscape();
                Close();
            }
        }

        /// <summary>
        /// Builds seven newline-joined lines of catalog labels. Accessories show "нет" when the
        /// list is null or empty; two accessories appear as their labels joined by ", ".
        /// </summary>
        public static string Summary(AppearanceDto appearance)
        {
            var lines = new List<string>();
            lines.Add("База: " + AppearanceCatalog.Label(appearance.Body) + ", кожа " + AppearanceCatalog.Label(appearance.Skin));
            lines.Add("Лицо: " + AppearanceCatalog.Label(appearance.Head) + ", " + AppearanceCatalog.Label(appearance.Face) + ", глаза " + AppearanceCatalog.Label(appearance.Eyes));
            lines.Add("Волосы: " + AppearanceCatalog.Label(appearance.Hair) + ", " + AppearanceCatalog.Label(appearance.HairColor));
            lines.Add("Верх: " + AppearanceCatalog.Label(appearance.Top) + ColorNote(appearance.TopColor));
            lines.Add("Низ: " + AppearanceCatalog.Label(appearance.Bottom) + ColorNote(appearance.BottomColor));
            lines.Add("Обувь: " + AppearanceCatalog.Label(appearance.Shoes) + ColorNote(appearance.ShoesColor));
            var accessories = new List<string>();
            if (appearance.Accessories != null)
            {
                foreach (var accessory in appearance.Accessories)
                {
                    accessories.Add(AppearanceCatalog.Label(accessory));
                }
            }

            lines.Add("Аксессуары: " + (accessories.Count > 0 ? string.Join(", ", accessories) : "нет"));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Adds a parenthesised colour label unless the id is empty or the default cloth colour;
        /// for example, a default TopColor leaves the "Верх" line without a suffix.
        /// </summary>
        private static string ColorNote(string id)
        {
            if (!string.IsNullOrEmpty(id) && id != "cloth_color_default_01")
            {
                return " (" + AppearanceCatalog.Label(id) + ")";
            }

            return string.Empty;
        }

        /// <summary>
        /// The single source that every guard checks; it starts Closed.
        /// </summary>
        private Mode mode = Mode.Closed;
        /// <summary>
        /// Null or unconfigured means Done finishes locally without a network save.
        /// </summary>
        private BackendClient backend;
        private string playerName;
        /// <summary>
        /// Shared with the options UI through its getter and with the stage through SetAppearance;
        /// it is replaced, not mutated, by OpenCreate, OpenView, OnRandom and Finish.
        /// </summary>
        private AppearanceDto draft;
        /// <summary>
        /// One-shot callbacks: each is cleared before or when it is invoked, and OnConnected drops
        /// both.
        /// </summary>
        private Action<AppearanceDto> createDone;
        private Action viewClosed;
        /// <summary>
        /// True from Done until Fail or the end of FinishSoon.
        /// </summary>
        private bool saving;

        /// <summary>
        /// The menu that HideMenu actually hid; null means there is nothing to restore.
        /// </summary>
        private ConnectScreen menuHiddenOn;

        /// <summary>
        /// Null until BuildIfNeeded, and doubles as its built flag.
        /// </summary>
        private Canvas canvas;
        private CreatorStage stage;
        private GameObject createRoot;
        private GameObject viewRoot;
        private RectTransform card;
        private RectTransform viewCard;
        private Text nameText;
        private Text viewNameText;
        private Text viewSummary;
        private Text statusText;
        private Button doneButton;
        private Button randomButton;

        private AppearanceOptionsUi options;
        /// <summary>
        /// Kept so OnDestroy can unsubscribe and HookConnection does not subscribe twice.
        /// </summary>
        private ClientConnection hookedConnection;

        /// <summary>
        /// One generator shared by OpenCreate and OnRandom.
        /// </summary>
        private readonly System.Random random = new System.Random();
    }
}
