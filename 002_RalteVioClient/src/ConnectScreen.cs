/*
 * Builds and runs the client's start flow on one canvas: the main menu over a live backdrop, the
 * login gate, the in-room HUD, and the settings and pause overlays. Build wires these parts
 * together and subscribes to the connection's Connected and Disconnected events, so it must run
 * before anything else. Each menu route passes the update gate and, where there is a backend,
 * login, then gets a session or invite ticket and ends in ConnectTo. OnConnected swaps the menu
 * for the HUD. OnDisconnected brings the menu back and may start ReturnHome or Reconnect. The busy
 * flag, currentHomeId and menuAppearance are shared across these paths.
 */
using System.Collections;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Главное меню и HUD клиента — внутри одной игры, без отдельной сцены.
    /// Видно, пока не подключены к комнате; прямое подключение по адресу — в dev-панели.
    /// </summary>
    public sealed class ConnectScreen : MonoBehaviour
    {
        private BackendClient backend;
        private ClientConnection connection;
        private Toast toast;
        private GameObject menuRoot;
        private GameObject menuColumn;
        private GameObject hudRoot;
        private GameObject codePanel;
        private InputField codeField;
        private InputField addressField;
        private Button homeButton;
        private Button joinButton;
        private Button directButton;
        private Text statusText;
        private Text greetingText;
        private Text hudText;
        private Button inviteButton;
        private AppearancePanel appearancePanel;
        private FurnitureEditor furnitureEditor;
        private Button furnitureButton;
        /// <summary>
        /// Blocks repeated clicks on the menu routes and drives button interactability; it is
        /// changed through SetBusy, except in ReturnHome, which clears it directly.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Home the current or last connection aimed at. It is null after a direct connection,
        /// which makes Reconnect fall back to the last address instead of asking for a new ticket.
        /// </summary>
        private string currentHomeId;
        private string activeInviteCode;
        /// <summary>
        /// Expiry measured in Time.unscaledTime, so pausing or time scaling does not stretch the
        /// invite's lifetime on screen.
        /// </summary>
        private float activeInviteUntil;
        private Text inviteLabel;
        private ThirdPersonCamera cameraRig;
        private MenuBackdrop backdrop;
        private LoginScreen login;
        private SettingsWindow settingsWindow;
        private PauseMenu pause;
        private AuthContext authContext;
        private System.Collections.Generic.List<IAuthProvider> providers;
        /// <summary>
        /// True while the profile has not finished onboarding; ShowMenuState then shows the login
        /// screen instead of the menu.
        /// </summary>
        private bool needLogin;
        /// <summary>
        /// Appearance shown on the menu backdrop. It is filled from the disk cache at startup and
        /// replaced by backend results, editor saves and the live avatar.
        /// </summary>
        private AppearanceDto menuAppearance;
        /// <summary>
        /// Key of the appearance last written to the cache, so CacheLocalAppearance skips saving
        /// when nothing changed.
        /// </summary>
        private string cachedAppearanceKey;
        /// <summary>
        /// Unscaled time of the next live-avatar cache check, which keeps those checks two seconds
        /// apart.
        /// </summary>
        private float nextAppearanceCache;

        public bool Reconnecting => reconnecting;

        /// <summary>
        /// Hides the stored code once its window passes. For example, a code created at t=100 s is
        /// returned until t=1000 s and is null afterwards, even though the field itself still holds
        /// it.
        /// </summary>
        public string ActiveInviteCode =>
            activeInviteUntil > Time.unscaledTime ? activeInviteCode : null;

        public string StatusText => statusText != null ? statusText.text : string.Empty;

        /// <summary>Последний код ошибки бэкенда (для диагностики и CI-скрипта).</summary>
        public string LastErrorCode { get; private set; }
        public bool Busy => busy;

        public BackendClient Backend => backend;
        public AppearancePanel Appearance => appearancePanel;
        public FurnitureEditor Furniture => furnitureEditor;
        public ClientConnection Connection => connection;

        /// <summary>true, пока показано ЛЮБОЕ стартовое окно: меню, вход или код — Esc в них
        /// ничего не значит.</summary>
        public bool MenuVisible =>
            (menuRoot != null && menuRoot.activeSelf) || (login != null && login.Visible);

        /// <summary>true, ровно когда видно само главное меню.</summary>
        public bool MainMenuVisible => menuRoot != null && menuRoot.activeSelf;

        public LoginScreen Login => login;

        public SettingsWindow Settings => settingsWindow;

        public PauseMenu Pause => pause;

        public MenuBackdrop Backdrop => backdrop;

        public System.Collections.Generic.IList<IAuthProvider> AuthProviderList => providers;

        /// <summary>
        /// Fallback chain: the sanitized profile name, then the launch option name, then "Игрок "
        /// plus the profile id. A name that SanitizeDisplayName rejects (returns null for) falls
        /// through to the next source, so the result is never null.
        /// </summary>
        private string PlayerName
        {
            get
            {
                return LaunchOptions.SanitizeDisplayName(backend != null ? backend.Profile.Data.DisplayName : null)
                       ?? AppLaunch.Options.DisplayName
                       ?? "Игрок " + AppLaunch.Options.Profile;
            }
        }


        /// <summary>
        /// Order matters here: the profile is settled first so needLogin is known, settings load
        /// before the camera uses them, and the menu and login screen exist before ShowMenuState
        /// chooses between them.
        /// </summary>
        public void Build(Transform canvas, BackendClient backendClient, ClientConnection clientConnection,
            Toast toastView, AppearancePanel appearance, FurnitureEditor furniture)
        {
            appearancePanel = appearance;
            furnitureEditor = furniture;
            backend = backendClient;
            connection = clientConnection;
            toast = toastView;
            LaunchOptions options = AppLaunch.Options;

            ProfileData profileData = backend.Profile.Data;
            // A launch-time display name overrides the stored one and counts as onboarding.
            // Otherwise a stored name that still passes sanitizing also marks the profile as
            // onboarded, so a returning player skips the login screen.
            if (options.DisplayName != null)
            {
                profileData.DisplayName = options.DisplayName;
                profileData.Onboarded = true;
                backend.Profile.Save();
            }
            else if (!profileData.Onboarded && LaunchOptions.SanitizeDisplayName(profileData.DisplayName) != null)
            {
                profileData.Onboarded = true;
                backend.Profile.Save();
            }

            needLogin = !profileData.Onboarded;

            // Settings must be loaded before ApplyOnStartup and ApplyCamera read them; the Changed
            // handler then reapplies camera settings on every later change.
            GameSettings.Load(AppLaunch.ProfileDirectory);
            GameSettings.ApplyOnStartup();

            cameraRig = FindAnyObjectByType<ThirdPersonCamera>();
            GameSettings.ApplyCamera(cameraRig);
            GameSettings.Changed += OnSettingsChanged;

            backdrop = gameObject.AddComponent<MenuBackdrop>();
            // Falls back to Camera.main when the scene has no ThirdPersonCamera.
            backdrop.Build(cameraRig != null ? cameraRig.GetComponent<Camera>() : Camera.main, cameraRig);

            // Read before the menu is built so the backdrop can show the cached look at once,
            // without waiting for the network.
            menuAppearance = AppearanceCache.Load(AppLaunch.ProfileDirectory);

            // The menu is built inactive; ShowMenuState decides later whether it or the login
            // screen appears.
            BuildMainMenu(canvas, options);

            authContext = new AuthContext { Backend = backend };
            providers = AuthProviders.Create(authContext);

            login = gameObject.AddComponent<LoginScreen>();
            // OnLoginFinished is the only way out of the login gate back into the menu.
            login.Build(canvas, providers, authContext, OnLoginFinished);

            Image hudPanel = UiFactory.CreatePanel("Hud", canvas, new Color(0.10f, 0.08f, 0.08f, 0.6f));
            // HUD box anchored to the top-left corner, 16 px in from each edge.
            UiFactory.Place(hudPanel.rectTransform, new Vector2(0, 1), new Vector2(16, -16), new Vector2(560, 236));
            hudRoot = hudPanel.gameObject;

            hudText = UiFactory.CreateText("HudText", hudPanel.transform, string.Empty, 22, UiFactory.TextLight,
                TextAnchor.UpperLeft);
            UiFactory.Place(hudText.rectTransform, new Vector2(0, 1), new Vector2(14, -10), new Vector2(530, 70));

            inviteButton = UiFactory.CreateButton("InviteButton", hudPanel.transform, "Пригласить",
                OnInvite);
            // Kept so Update can switch the label between inviting and cancelling the active code.
            inviteLabel = inviteButton.GetComponentInChildren<Text>();
            UiFactory.Place(inviteButton.transform as RectTransform, new Vector2(0, 0), new Vector2(14, 12),
                new Vector2(250, 54));

            furnitureButton = UiFactory.CreateButton("FurnitureButton", hudPanel.transform, "Обустроить",
                () =>
                {
                    if (furnitureEditor != null)
                    {
                        furnitureEditor.Toggle();
                    }
                });
            UiFactory.Place(furnitureButton.transform as RectTransform, new Vector2(0, 0), new Vector2(14, 74),
                new Vector2(250, 54));

            Button leaveButton = UiFactory.CreateButton("LeaveButton", hudPanel.transform, "Выйти", OnLeave);
            UiFactory.Place(leaveButton.transform as RectTransform, new Vector2(1, 0), new Vector2(-14, 12),
                new Vector2(80, 54));

            // Stays hidden until OnConnected shows it.
            hudRoot.SetActive(false);

            Canvas overlayCanvas = UiFactory.CreateCanvas("CozyMenuOverlay", 30);
            // The settings and pause windows live on their own canvas under this object instead of
            // the main menu canvas.
            overlayCanvas.transform.SetParent(transform, false);

            settingsWindow = gameObject.AddComponent<SettingsWindow>();
            // Passes a getter instead of a value, so the settings window always reads the current
            // PlayerName.
            settingsWindow.Build(overlayCanvas.transform, () => PlayerName, SetPlayerName);

            pause = gameObject.AddComponent<PauseMenu>();
            pause.Build(overlayCanvas.transform, this, settingsWindow, appearancePanel, connection);

            // Both handlers are removed again in OnDestroy.
            connection.Connected += OnConnected;
            connection.Disconnected += OnDisconnected;

            ShowMenuState();

            // Облик хозяина квартиры на фоне меню — сразу из кэша, затем свежим с бэка.
            RefreshMenuAppearance();
        }

        /// <summary>
        /// Returns true only when the menu was actually visible and got hidden, so the caller knows
        /// whether RestoreMenuAfterOverlay should bring it back.
        /// </summary>
        public bool HideMenuForOverlay()
        {
            if (menuRoot == null || !menuRoot.activeSelf)
            {
                return false;
            }

            if (codePanel != null)
            {
                codePanel.SetActive(false);
            }

            menuRoot.SetActive(false);
            return true;
        }

        /// <summary>Верхнее окно закрылось — вернуть главное меню только если состояние позволяет.</summary>
        public void RestoreMenuAfterOverlay()
        {
            // The menu comes back only when it is hidden, no login is pending, the connection is
            // fully disconnected and the login screen is closed; in any other state showing it
            // would sit over the room or the login.
            if (menuRoot == null || menuRoot.activeSelf || needLogin)
            {
                return;
            }

            if (connection == null || connection.State != ClientConnectionState.Disconnected)
            {
                return;
            }

            if (login != null && login.Visible)
            {
                return;
            }

            menuRoot.SetActive(true);
        }

        private void BuildMainMenu(Transform canvas, LaunchOptions options)
        {
            RectTransform host = UiFactory.CreateRect("MainMenu", canvas);
            UiFactory.Stretch(host);
            menuRoot = host.gameObject;

            Image shade = UiFactory.CreatePanel("Shade", host, new Color(0.10f, 0.06f, 0.05f, 0.62f));
            shade.sprite = UiKit.FadeLeft;
            shade.raycastTarget = false;
            shade.rectTransform.anchorMin = Vector2.zero;
            shade.rectTransform.anchorMax = new Vector2(0.62f, 1);
            shade.rectTransform.offsetMin = Vector2.zero;
            shade.rectTransform.offsetMax = Vector2.zero;
            UiKit.Appear(shade.gameObject, 0f, new Vector2(-120, 0), 1f, 0.9f);

            Text logo = UiKit.Text("Logo", host, "RalteVio", 112, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(logo.rectTransform, new Vector2(0, 1), new Vector2(130, -90), new Vector2(900, 130));
            UiKit.Shadow(logo, 4, 0.45f);
            UiKit.Appear(logo.gameObject, 0.05f, new Vector2(0, 40), 0.92f, 0.8f).back = true;

            Text tagline = UiKit.Text("Tagline", host, "уютный дом для тебя и друзей", 30, UiKit.Muted, TextAnchor.MiddleLeft);
            UiFactory.Place(tagline.rectTransform, new Vector2(0, 1), new Vector2(138, -214), new Vector2(900, 40));
            UiKit.Appear(tagline.gameObject, 0.25f, new Vector2(0, 14), 1f, 0.45f);

            greetingText = UiKit.Text("Greeting", host, string.Empty, 32, UiKit.AccentHover, TextAnchor.MiddleLeft);
            UiFactory.Place(greetingText.rectTransform, new Vector2(0, 1), new Vector2(138, -276), new Vector2(900, 44));
            UiKit.Shadow(greetingText, 2, 0.35f);
            UiKit.Appear(greetingText.gameObject, 0.35f, new Vector2(-20, 0), 1f, 0.45f);

            RectTransform column = UiFactory.CreateRect("Column", host);
            UiFactory.Place(column, new Vector2(0, 1), new Vector2(130, -340), new Vector2(1000, 560));
            menuColumn = column.gameObject;

            // Labels and actions are parallel arrays: index i of one matches index i of the other,
            // and index 0 gets the primary style.
            string[] labels = { "Моя квартира", "Войти по коду", "Мой персонаж", "Настройки", "Выход" };
            UnityEngine.Events.UnityAction[] actions =
            {
                OnMyHome,
                ToggleCodePanel,
                OnMyCharacter,
                OnSettings,
                OnQuit,
            };

            Button[] buttons = new Button[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                RectTransform item = UiFactory.CreateRect("Item_" + i, column);
                // Items are spaced 92 px apart, so the fourth item (i=3) sits at y = -276 inside
                // the column.
                UiFactory.Place(item, new Vector2(0, 1), new Vector2(0, -i * 92), new Vector2(460, 76));
                Button b = UiKit.Button("MenuButton_" + i, item, labels[i], i == 0, actions[i]);
                UiFactory.Stretch(b.transform as RectTransform);
                Text t = b.GetComponentInChildren<Text>();
                t.alignment = TextAnchor.MiddleLeft;
                t.fontSize = 34;
                t.rectTransform.offsetMin = new Vector2(34, 0);
                b.GetComponent<UiHover>().ShiftContent(t.rectTransform, 12);
                b.GetComponent<UiHover>().hoverScale = 1.03f;
                // Staggered entrance: the delay grows by 0.07 s per item, so the last item (i=4)
                // starts at 0.30 + 0.28 = 0.58 s.
                UiKit.Appear(item.gameObject, 0.30f + i * 0.07f, new Vector2(-70, 0), 1f, 0.5f);
                buttons[i] = b;
            }

            // Indices 0 and 1 match the "my home" and "join by code" labels; SetBusy toggles
            // exactly these two plus the direct button.
            homeButton = buttons[0];
            joinButton = buttons[1];

            Image codeCard = UiKit.Panel("CodePanel", column, UiKit.CardLight);
            // The code card sits to the right of the column at x = 480, roughly level with the
            // second item at y = -92.
            UiFactory.Place(codeCard.rectTransform, new Vector2(0, 1), new Vector2(480, -86), new Vector2(430, 88));
            codePanel = codeCard.gameObject;
            codeField = UiKit.Input("CodeField", codeCard.transform, "Код, например K7MX4R", string.Empty);
            codeField.characterLimit = 8;
            UiFactory.Place(codeField.transform as RectTransform, new Vector2(0, 0.5f), new Vector2(12, 0), new Vector2(250, 64));
            // onEndEdit also fires when the field just loses focus, so the join only runs when
            // Enter or keypad Enter was pressed in this frame.
            codeField.onEndEdit.AddListener(_ =>
            {
                UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                {
                    OnJoinByCode();
                }
            });

            Button goButton = UiKit.Button("CodeGo", codeCard.transform, "Войти", true, OnJoinByCode);
            UiFactory.Place(goButton.transform as RectTransform, new Vector2(1, 0.5f), new Vector2(-12, 0), new Vector2(146, 64));

            UiKit.Appear(codePanel, 0f, new Vector2(-30, 0), 0.96f, 0.30f);
            // Hidden until the player clicks "join by code".
            codePanel.SetActive(false);

            statusText = UiKit.Text("Status", column, string.Empty, 26, new Color(1f, 0.82f, 0.62f, 1f), TextAnchor.UpperLeft);
            UiFactory.Place(statusText.rectTransform, new Vector2(0, 1), new Vector2(4, -470), new Vector2(900, 80));
            UiKit.Shadow(statusText, 2, 0.4f);

            Text footer = UiKit.Text(
                "Footer",
                host,
                "профиль " + options.Profile + " · v0.1.0" +
                (backend.IsConfigured ? string.Empty : " · без сервера входа (dev)"),
                20, UiKit.Muted, TextAnchor.LowerRight);
            UiFactory.Place(footer.rectTransform, new Vector2(1, 0), new Vector2(-24, 16), new Vector2(900, 30));

            // Prefill order for the dev address field: the launch-time server, then the last
            // server used, then localhost with the default port.
            string serverText = options.HasDirectServer
                ? options.ServerAddress + ":" + options.ServerPort
                : !string.IsNullOrEmpty(backend.Profile.Data.LastServer)
                    ? backend.Profile.Data.LastServer
                    : "127.0.0.1:" + CozyConstants.DefaultPort;

            RectTransform devPanel = UiFactory.CreateRect("DevPanel", host);
            UiFactory.Place(devPanel, new Vector2(0, 0), new Vector2(130, 24), new Vector2(980, 56));
            addressField = UiKit.Input("AddressField", devPanel, "127.0.0.1:7777", serverText);
            ((Text)addressField.placeholder).fontSize = 22;
            addressField.textComponent.fontSize = 22;
            UiFactory.Place(addressField.transform as RectTransform, new Vector2(0, 0), Vector2.zero, new Vector2(260, 52));

            directButton = UiKit.Button("DirectButton", devPanel, "Подключиться напрямую (dev)", false, OnDirect);
            directButton.GetComponentInChildren<Text>().fontSize = 22;
            UiFactory.Place(directButton.transform as RectTransform, new Vector2(0, 0), new Vector2(272, 0), new Vector2(340, 52));

            // The dev panel appears only without a configured backend or when a direct server was
            // given at launch.
            devPanel.gameObject.SetActive(!backend.IsConfigured || options.HasDirectServer);

            // Home and code routes need the backend, so they stay disabled without one.
            homeButton.interactable = backend.IsConfigured;
            joinButton.interactable = backend.IsConfigured;

            menuRoot.SetActive(false);
        }

        /// <summary>
        /// Hides the HUD and shows the backdrop, then shows either the login screen or the greeting
        /// menu. Called after login, after a disconnect and when the character editor closes.
        /// </summary>
        private void ShowMenuState()
        {
            if (hudRoot != null)
            {
                hudRoot.SetActive(false);
            }

            if (backdrop != null)
            {
                backdrop.Show();
            }

            if (needLogin)
            {
                menuRoot.SetActive(false);
                login.Show(AppLaunch.Options.DisplayName ?? backend.Profile.Data.DisplayName);
                return;
            }

            login.Hide();

            // When Hold returns true the menu is left hidden for now. The callback later re-enters
            // this method, but only if the client is still disconnected, so it never shows the
            // menu over a room joined in the meantime.
            if (CharacterGate.Hold(this, () =>
            {
                if (connection.State == ClientConnectionState.Disconnected)
                {
                    ShowMenuState();
                    RefreshMenuAppearance();
                }
            }))
            {
                return;
            }

            if (codePanel != null)
            {
                codePanel.SetActive(false);
            }

            if (menuColumn != null)
            {
                menuColumn.SetActive(true);
            }

            // Greeting is rebuilt on each show because the name may have changed in settings or at
            // login.
            greetingText.text = "Привет, " + PlayerName + "!";
            menuRoot.SetActive(true);
            Debug.Log("[Cozy] main menu shown");
        }

        private void OnLoginFinished(AuthResult result)
        {
            // Cleared before ShowMenuState, otherwise that call would show the login screen again.
            needLogin = false;

            ProfileData profileData = backend.Profile.Data;
            profileData.Onboarded = true;
            profileData.AuthProvider = result.ProviderId;

            // A provider without a name leaves the stored display name unchanged.
            if (result.DisplayName != null)
            {
                profileData.DisplayName = result.DisplayName;
            }

            backend.Profile.Save();

            Debug.Log("[Cozy] login done provider=" + result.ProviderId);
            ShowMenuState();

            // Written after ShowMenuState so the provider's message is what the player sees in the
            // status line.
            if (!string.IsNullOrEmpty(result.Message))
            {
                statusText.text = result.Message;
            }

            RefreshMenuAppearance();
        }

        /// <summary>
        /// Stores the name as typed; PlayerName sanitizes it on read, so the greeting may show a
        /// fallback name when the typed one is rejected.
        /// </summary>
        private void SetPlayerName(string name)
        {
            backend.Profile.Data.DisplayName = name;
            backend.Profile.Save();
            if (greetingText != null)
            {
                greetingText.text = "Привет, " + PlayerName + "!";
            }

            Debug.Log("[Cozy] display name changed in settings");
        }

        private void OnSettingsChanged()
        {
            GameSettings.ApplyCamera(cameraRig);
        }

        // ---------- фон главного меню как жилая сцена -----------------------

        /// <summary>
        /// Показать облик из кэша сразу, без ожидания сети; в фоне — освежить с бэка.
        /// Никогда не бросает: нет бэка или кэша — меню стоит как стояло.
        /// </summary>
        private void RefreshMenuAppearance()
        {
            // Without a backdrop there is nothing to update, and the backend call is skipped as
            // well.
            if (backdrop == null)
            {
                return;
            }

            backdrop.SetAppearance(menuAppearance);

            // Without a backend or a token only the cached look is shown.
            if (!backend.IsConfigured || !backend.HasToken)
            {
                return;
            }

            backend.GetAppearance(r =>
            {
                if (!r.Ok || r.Data == null)
                {
                    return;
                }

                // The fresh look updates the field, the disk cache and the cache key, so
                // CacheLocalAppearance does not write the same look again.
                menuAppearance = r.Data;
                AppearanceCache.Save(AppLaunch.ProfileDirectory, r.Data);
                cachedAppearanceKey = AppearanceCache.Key(r.Data);
                // Checked again because the callback may arrive after the backdrop is gone.
                if (backdrop != null)
                {
                    backdrop.SetAppearance(r.Data);
                }
            });
        }

        // ---------- кнопки главного меню -----------------------------------

        private void ToggleCodePanel()
        {
            if (codePanel == null)
            {
                return;
            }

            // Toggles the card; when it opens, focus moves to the field so the code can be typed
            // right away.
            bool shown = !codePanel.activeSelf;
            codePanel.SetActive(shown);
            if (shown)
            {
                codeField.Select();
                codeField.ActivateInputField();
            }
        }

        /// <summary>Редактор персонажа прямо из главного меню, без дома: облик тут же
        /// стоит на фоне, кнопка «Вернуться» возвращает меню как было.</summary>
        private void OnMyCharacter()
        {
            // Ignored while a connection attempt is running.
            if (appearancePanel == null || busy)
            {
                return;
            }

            if (codePanel != null)
            {
                codePanel.SetActive(false);
            }

            menuRoot.SetActive(false);
            backdrop.Focus(true);

            // Three callbacks: each change previews on the backdrop, a save updates the field, the
            // cache and its key, and closing clears the preview and reshows the menu only if the
            // client is still disconnected.
            appearancePanel.ShowForMenu(menuAppearance, dto =>
            {
                backdrop.SetPreview(dto);
            }, saved =>
            {
                menuAppearance = saved;
                AppearanceCache.Save(AppLaunch.ProfileDirectory, saved);
                cachedAppearanceKey = AppearanceCache.Key(saved);
                backdrop.SetAppearance(saved);
            }, () =>
            {
                backdrop.SetPreview(null);
                backdrop.Focus(false);
                if (connection.State == ClientConnectionState.Disconnected)
                {
                    ShowMenuState();
                }
            });
        }

        /// <summary>Кнопка «Настройки»: громкость, графика, выбор входа, имя, диагностика.
        /// Одна и та же точка и из меню, и из паузы — окно работает по одной схеме везде.</summary>
        private void OnSettings()
        {
            if (settingsWindow != null)
            {
                settingsWindow.Open(null);
            }
        }

        private void OnQuit()
        {
            Debug.Log("[Cozy] quit from main menu");
            Application.Quit();
        }

        /// <summary>
        /// An open menu-mode appearance editor takes priority: Esc closes it and leaves the code
        /// panel alone; otherwise Esc closes the code panel if it is shown.
        /// </summary>
        public void OnMenuEscape()
        {
            if (appearancePanel != null && appearancePanel.MenuMode)
            {
                appearancePanel.Hide();
                return;
            }

            if (codePanel != null && codePanel.activeSelf)
            {
                codePanel.SetActive(false);
            }
        }

        /// <summary>
        /// Removes the static settings subscription and the connection handlers that Build added.
        /// </summary>
        private void OnDestroy()
        {
            GameSettings.Changed -= OnSettingsChanged;
            if (connection != null)
            {
                connection.Connected -= OnConnected;
                connection.Disconnected -= OnDisconnected;
            }
        }

        // ---------- автозапуск из CI и пауза в игре ---------

        public void AutoMyHome()
        {
            OnMyHome();
        }

        public void AutoJoin(string code)
        {
            codeField.text = code;
            OnJoinByCode();
        }

        /// <summary>Создать код приглашения у сервера — нужен и панели паузы.</summary>
        public void CreateInviteCode(System.Action<string, string> done)
        {
            backend.CreateInvite(backend.Profile.Data.HomeId, r =>
            {
                if (r.Ok)
                {
                    activeInviteCode = r.Data.Code;
                    activeInviteUntil = Time.unscaledTime + 900;
                }

                done(r.Ok ? r.Data.Code : null, r.Status == 429
                    ? InviteCode.ErrorRussian(r.Status, r.ErrorCode)
                    : r.UserMessage);
            });
        }

        public void RevokeInviteCode(string code, System.Action<bool, string> done)
        {
            backend.RevokeInvite(code, r =>
            {
                if (r.Ok && code == activeInviteCode)
                {
                    activeInviteCode = null;
                    activeInviteUntil = 0;
                }

                done(r.Ok, r.UserMessage);
            });
        }

        public string CurrentHomeId => currentHomeId;

        /// <summary>Подключиться по готовому ticket — для входа в соседнюю квартиру из паузы.</summary>
        public void ConnectWithTicket(string homeId, string address, int port, string ticket, string status)
        {
            if (UpdateCheck.BlocksLogin)
            {
                UpdateCheck.ShowRequiredAgain();
                return;
            }

            if (codePanel != null)
            {
                codePanel.SetActive(false);
            }

            currentHomeId = homeId;
            SetBusy(true, status);
            ConnectTo(address, port, ticket);
        }

        public void AutoConnectIfRequested()
        {
            if (AppLaunch.Options.HasDirectServer)
            {
                OnDirect();
            }
        }

        // ------------------------------------------------------------------

        private void SetBusy(bool value, string status)
        {
            busy = value;
            if (statusText != null)
            {
                statusText.text = status ?? string.Empty;
            }

            if (!string.IsNullOrEmpty(status))
            {
                Debug.Log("[Cozy] status: " + status);
            }

            homeButton.interactable = !value && backend.IsConfigured;
            joinButton.interactable = !value && backend.IsConfigured;
            directButton.interactable = !value;
        }

        private void RememberName()
        {
            if (string.IsNullOrEmpty(backend.Profile.Data.DisplayName))
            {
                backend.Profile.Data.DisplayName = PlayerName;
                backend.Profile.Save();
            }
        }

        /// <summary>
        /// Chain: EnsureLoggedIn, then OpenHomeSession for the profile's home, then ConnectTo with
        /// the returned address, port and ticket. Busy stays set between steps and is cleared with
        /// a message on any failure.
        /// </summary>
        private void OnMyHome()
        {
            if (busy)
            {
                return;
            }

            // Гейт обновления стоит ВПЕРЕДИ любого сетевого пути — устаревшая сборка
            // не должна ни войти, ни заодно обновить код входа на сервере.
            if (UpdateCheck.BlocksLogin)
            {
                UpdateCheck.ShowRequiredAgain();
                return;
            }

            // Reset so a failure sets one of "login_failed", the server's error code, or "error".
            LastErrorCode = null;
            RememberName();
            SetBusy(true, "Вход…");

            backend.EnsureLoggedIn(PlayerName, (ok, error) =>
            {
                if (!ok)
                {
                    LastErrorCode = "login_failed";
                    SetBusy(false, error);
                    return;
                }

                SetBusy(true, "Открываем квартиру…");

                backend.OpenHomeSession(backend.Profile.Data.HomeId, r =>
                {
                    if (!r.Ok)
                    {
                        LastErrorCode = r.ErrorCode ?? "error";
                        SetBusy(false, r.UserMessage);
                        return;
                    }

                    currentHomeId = backend.Profile.Data.HomeId;
                    ConnectTo(r.Data.Address, r.Data.Port, r.Data.Ticket);
                });
            });
        }

        private void OnJoinByCode()
        {
            if (busy)
            {
                return;
            }

            if (UpdateCheck.BlocksLogin)
            {
                UpdateCheck.ShowRequiredAgain();
                return;
            }

            // Validation runs on the normalized code, while the hint is built from the raw text
            // the player typed.
            string code = InviteCode.Normalize(codeField.text);
            if (!InviteCode.IsValid(code))
            {
                SetBusy(false, InviteCode.InvalidHint(codeField.text));
                return;
            }

            LastErrorCode = null;
            RememberName();
            SetBusy(true, "Вход…");

            backend.EnsureLoggedIn(PlayerName, (ok, error) =>
            {
                if (!ok)
                {
                    LastErrorCode = "login_failed";
                    SetBusy(false, error);
                    return;
                }

                SetBusy(true, "Ищем квартиру по коду…");

                backend.JoinInvite(code, r =>
                {
                    if (!r.Ok)
                    {
                        LastErrorCode = r.ErrorCode ?? "error";
                        // The Russian invite message is preferred; the generic user message is
                        // used only when ErrorRussian returns null.
                        SetBusy(false, InviteCode.ErrorRussian(r.Status, r.ErrorCode) ?? r.UserMessage);
                        return;
                    }

                    currentHomeId = r.Data.HomeId;
                    ConnectTo(r.Data.Address, r.Data.Port, r.Data.Ticket);
                });
            });
        }

        /// <summary>
        /// Needs no backend. The parsed endpoint is saved as LastServer before connecting, so the
        /// next launch prefills it, and currentHomeId is cleared so Reconnect uses the raw address.
        /// </summary>
        private void OnDirect()
        {
            if (busy)
            {
                return;
            }

            if (UpdateCheck.BlocksLogin)
            {
                UpdateCheck.ShowRequiredAgain();
                return;
            }

            string address;
            int port;
            // The default port is passed in for parsing the typed address; a parse failure only
            // shows the expected format.
            if (!LaunchOptions.TryParseEndpoint(addressField.text, CozyConstants.DefaultPort, out address, out port))
            {
                SetBusy(false, "Адрес в формате 127.0.0.1:7777");
                return;
            }

            RememberName();
            backend.Profile.Data.LastServer = address + ":" + port;
            backend.Profile.Save();
            currentHomeId = null;

            ConnectTo(address, port, null);
        }

        /// <summary>
        /// Final step of every route. Connect returning false is a synchronous failure with an
        /// error text; on success busy stays set until OnConnected or OnDisconnected clears it.
        /// </summary>
        private void ConnectTo(string address, int port, string ticket)
        {
            // Последняя точка, где можно успеть: обновление могло узнаться после того,
            // как билет дома уже получен, — в мир эта сборка не заходит.
            if (UpdateCheck.BlocksLogin)
            {
                SetBusy(false, string.Empty);
                UpdateCheck.ShowRequiredAgain();
                return;
            }

            if (!connection.Connect(address, port, ticket, PlayerName, out string error))
            {
                SetBusy(false, error);
                return;
            }

            SetBusy(true, "Подключение к " + address + ":" + port + "…");
        }

        /// <summary>
        /// Without a backend this only shows a toast. With one, the button acts as a toggle: it
        /// revokes the active code if there is one, or else creates a new one, and it stays
        /// disabled until the request answers.
        /// </summary>
        private void OnInvite()
        {
            if (!backend.IsConfigured)
            {
                toast.Show("Приглашения работают только с бэкендом (--backend). В dev — адрес " + connection.LastAddress, 4f);
                return;
            }

            inviteButton.interactable = false;

            if (ActiveInviteCode != null)
            {
                string code = activeInviteCode;
                RevokeInviteCode(code, (ok, msg) =>
                {
                    inviteButton.interactable = true;
                    toast.Show(ok ? "Код " + code + " отменён." : msg, 4f);
                });
                return;
            }

            CreateInviteCode((code, msg) =>
            {
                inviteButton.interactable = true;
                if (code == null)
                {
                    toast.Show(msg, 4f);
                    return;
                }

                toast.Show("Код приглашения: " + code + " (действует 15 минут, скопирован)", 15f);
                // The new code is also placed on the system clipboard.
                GUIUtility.systemCopyBuffer = code;
            });
        }

        private void OnLeave()
        {
            connection.Leave();
        }

        private const bool DevBuild = false;

        /// <summary>
        /// Clears busy, closes any menu-side windows (appearance editor, settings, menu, login,
        /// backdrop) and shows the HUD in their place.
        /// </summary>
        private void OnConnected()
        {
            SetBusy(false, string.Empty);

            if (appearancePanel != null && appearancePanel.MenuMode)
            {
                appearancePanel.Hide();
            }

            if (settingsWindow != null && settingsWindow.IsOpen)
            {
                settingsWindow.Close();
            }

            menuRoot.SetActive(false);
            if (login != null)
            {
                login.Hide();
            }

            if (backdrop != null)
            {
                backdrop.Hide();
            }

            hudRoot.SetActive(true);
        }

        private void OnDisconnected(string message)
        {
            // The invite is kept only for a plain connection loss with no reason code, which is
            // the case Reconnect handles; leaving, never connecting or a server reason code clears
            // it.
            if (connection.LastWasUserLeave || !connection.LastWasConnected || !string.IsNullOrEmpty(connection.LastReasonCode))
            {
                activeInviteCode = null;
                activeInviteUntil = 0;
            }

            // The message first: a reconnect below replaces it at once with its retry status (a coroutine runs
            // up to its first yield when started).
            SetBusy(false, message);

            // Reason "host_left" sends the player back to their own home when there is a backend.
            // A dropped connection with no reason code retries the same place instead.
            if (!connection.LastWasUserLeave && connection.LastReasonCode == "host_left")
            {
                toast.Show("Хозяин вышел из квартиры — возвращаемся домой.", 5f);
                if (backend.IsConfigured)
                {
                    StartCoroutine(ReturnHome());
                }
            }
            else if (!connection.LastWasUserLeave && connection.LastWasConnected && string.IsNullOrEmpty(connection.LastReasonCode))
            {
                StartCoroutine(Reconnect());
            }

            // Room-only windows are closed before the menu is shown again.
            if (pause != null)
            {
                pause.Close();
            }

            if (appearancePanel != null)
            {
                appearancePanel.Hide();
            }

            if (furnitureEditor != null)
            {
                furnitureEditor.Hide();
            }

            ShowMenuState();

            if (backdrop != null)
            {
                // Puts the latest look back on the backdrop, since CacheLocalAppearance may have
                // updated it during play.
                backdrop.SetAppearance(menuAppearance);
            }

            // The cursor is freed so the menu can be used.
            if (Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None;
            }

            Cursor.visible = true;
        }

        /// <summary>
        /// Set while ReturnHome or Reconnect runs; exposed through Reconnecting.
        /// </summary>
        private bool reconnecting;

        /// <summary>
        /// Both retry loops are capped at this many attempts.
        /// </summary>
        public const int ReconnectAttempts = 5;

        /// <summary>После принудительного выгона — короткие попытки вернуться домой без ручных слов.</summary>
        private IEnumerator ReturnHome()
        {
            reconnecting = true;
            for (int attempt = 1; attempt <= ReconnectAttempts; attempt++)
            {
                yield return new WaitForSecondsRealtime(attempt == 1 ? 1.5f : 3f);
                if (connection.State != ClientConnectionState.Disconnected)
                {
                    break;
                }

                busy = false;
                OnMyHome();
                while (busy && connection.State == ClientConnectionState.Disconnected)
                {
                    yield return null;
                }

                float wait = 0;
                while (connection.State == ClientConnectionState.Connecting && wait < 10)
                {
                    wait += Time.unscaledDeltaTime;
                    yield return null;
                }

                if (connection.State == ClientConnectionState.Connected)
                {
                    break;
                }

                Debug.Log("[Cozy] return home attempt " + attempt + " failed: " + StatusText);
            }

            reconnecting = false;
        }

        /// <summary>
        /// Each attempt shows "(n/5)" and waits 1 s the first time and 2 s after that. With a token
        /// and a known home it asks for a fresh ticket; otherwise it reconnects to the last address
        /// directly. It stops when the client connects, when no address is left, or after five
        /// attempts.
        /// </summary>
        private IEnumerator Reconnect()
        {
            reconnecting = true;
            string address = connection.LastAddress;
            int attempt = 1;
            while (attempt <= ReconnectAttempts && connection.State == ClientConnectionState.Disconnected)
            {
                SetBusy(true,
                    "Связь потеряна. Переподключаемся… (" + attempt + "/" + ReconnectAttempts + ")");

                yield return new WaitForSecondsRealtime(attempt == 1 ? 1f : 2f);

                // Captured by the session callback; the loop below waits up to 8 s for either flag
                // before checking the connection.
                bool requested = false;
                bool failed = false;

                if (backend.IsConfigured && backend.HasToken && !string.IsNullOrEmpty(currentHomeId))
                {
                    // Повторный билет в ту же квартиру.
                    backend.OpenHomeSession(currentHomeId, r =>
                    {
                        if (!r.Ok)
                        {
                            failed = true;
                            Debug.Log("[Cozy] reconnect session failed: " + r.UserMessage);
                            return;
                        }

                        if (!connection.Connect(r.Data.Address, r.Data.Port, r.Data.Ticket, PlayerName, out _))
                        {
                            failed = true;
                        }
                        requested = true;
                    });
                }
                else
                {
                    if (string.IsNullOrEmpty(address))
                    {
                        // With neither a ticket route nor a remembered address there is nothing to
                        // retry.
                        break;
                    }

                    if (LaunchOptions.TryParseEndpoint(address, CozyConstants.DefaultPort, out string host, out int port)
                        && connection.Connect(host, port, null, PlayerName, out _))
                    {
                        requested = true;
                    }
                    else
                    {
                        failed = true;
                    }
                }

                float waitSession = 0;
                while (!requested && !failed && waitSession < 8)
                {
                    waitSession += Time.unscaledDeltaTime;
                    yield return null;
                }

                // Gives a started connection up to 10 s to leave the Connecting state before the
                // attempt counts as failed.
                float wait = 0;
                while (connection.State == ClientConnectionState.Connecting && wait < 10)
                {
                    wait += Time.unscaledDeltaTime;
                    yield return null;
                }

                if (connection.State == ClientConnectionState.Connected)
                {
                    Debug.Log("[Cozy] reconnected, attempt " + attempt);
                    break;
                }

                attempt++;
            }

            // Shown after every path that ends without a connection, including the early exit when
            // there was no address.
            if (connection.State != ClientConnectionState.Connected)
            {
                SetBusy(false, "Не удалось переподключиться. Попробуйте ещё раз.");
            }

            reconnecting = false;
        }

        /// <summary>
        /// Runs only while the HUD is shown. It refreshes the cached look, the invite label, the
        /// hint text and the owner-only buttons each frame.
        /// </summary>
        private void Update()
        {
            if (hudRoot == null || !hudRoot.activeSelf)
            {
                return;
            }

            CacheLocalAppearance();

            if (inviteLabel != null)
            {
                string activeCode = ActiveInviteCode;
                inviteLabel.text = activeCode != null ? "Отменить " + activeCode : "Пригласить";
            }

            PlayerAvatar local = PlayerAvatar.Local;
            // Until the local avatar exists the HUD shows a loading text and hides the owner
            // buttons.
            if (local == null)
            {
                hudText.text = "Загрузка…";
                inviteButton.gameObject.SetActive(false);
                furnitureButton.gameObject.SetActive(false);
                return;
            }

            bool owner = local.IsHomeOwner.Value;
            // The controls hint depends on the camera mode that is currently selected.
            string hint = local.DisplayNameText + " · " + (owner ? "хозяин" : "гость")
                + " · профиль " + AppLaunch.Options.Profile
                + (ThirdPersonCamera.FirstPersonSelected
                    ? "\nWASD — ходить, мышь — взгляд, V — 3-е лицо, Alt — курсор, Esc — пауза"
                    : "\nWASD — ходить, ПКМ — камера, V — 1-е лицо, 1–4 — эмоции, Esc — пауза");

            hudText.text = hint + ", P — фото";

            // Inviting and furnishing are offered only to the home owner.
            inviteButton.gameObject.SetActive(owner);
            furnitureButton.gameObject.SetActive(owner);
        }

        /// <summary>Раз в две секунды сверять кэш облика с живым персонажем: если хозяин
        /// сменил одежду — кэш следом.</summary>
        private void CacheLocalAppearance()
        {
            if (Time.unscaledTime < nextAppearanceCache)
            {
                return;
            }

            nextAppearanceCache = Time.unscaledTime + 2f;
            PlayerAvatar local = PlayerAvatar.Local;
            if (local == null || !local.IsSpawned)
            {
                return;
            }

            AppearanceDto dto = local.Appearance.Value.ToDto();
            string key = AppearanceCache.Key(dto);
            if (string.IsNullOrEmpty(dto.Body) || key == cachedAppearanceKey)
            {
                return;
            }

            cachedAppearanceKey = key;
            menuAppearance = dto;
            AppearanceCache.Save(AppLaunch.ProfileDirectory, dto);
        }
    }
}
