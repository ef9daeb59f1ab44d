/*
 * Wires the friends and invitations feature into the running UI and decides every frame which
 * entry buttons show and what they say. Build must run first: it publishes the static Instance,
 * adds the service, panel and popups as components on this object, creates the menu and HUD
 * buttons hidden, and subscribes to the connection. Update then shows the menu button in the main
 * menu and the HUD button in game, refreshes their badges when counts change, and routes the O and
 * Escape keys to the panel. Open logs in first when the backend has no token.
 */
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Сборка фич друзей и приглашений в живой UI: сервис, окно,
    /// всплывающие окна и кнопки в главном меню и в HUD.
    /// </summary>
    public sealed class FriendsUi : MonoBehaviour
    {
        private ConnectScreen screen;
        private BackendClient backend;
        private ClientConnection connection;
        private AppearancePanel appearance;
        private FriendsService service;
        private FriendsPanel panel;
        private FriendsPopups popups;
        private Button menuButton;
        private Button hudButton;
        private Text menuLabel;
        private Text hudLabel;
        /// <summary>
        /// Set while a login request is pending, so repeated Open calls during that time do not
        /// start a second login.
        /// </summary>
        private bool loggingIn;

        public static FriendsUi Instance { get; private set; }

        public FriendsService Service
        {
            get { return service; }
        }

        public FriendsPanel Panel
        {
            get { return panel; }
        }

        public FriendsPopups Popups
        {
            get { return popups; }
        }

        public void Build(ConnectScreen connectScreen, BackendClient backendClient,
                          ClientConnection clientConnection, Toast toast)
        {
            Instance = this;
            screen = connectScreen;
            backend = backendClient;
            connection = clientConnection;
            appearance = screen.Appearance;

            service = gameObject.AddComponent<FriendsService>();
            service.Build(backend, connection, screen);

            Canvas buttons = UiFactory.CreateCanvas("CozyFriendsButtons", 12);
            buttons.transform.SetParent(transform, false);

            menuButton = UiKit.Button("FriendsMenuButton", buttons.transform,
                                      "Друзья",
                                      false, Open);
            menuLabel = menuButton.GetComponentInChildren<Text>();
            menuLabel.fontSize = 28;
            UiFactory.Place((RectTransform)menuButton.transform, new Vector2(1f, 1f), new Vector2(-40f, -36f),
                            new Vector2(300f, 70f));

            hudButton = UiFactory.CreateButton("FriendsHudButton", buttons.transform,
                                               "Друзья (O)", Open);
            hudLabel = hudButton.GetComponentInChildren<Text>();
            UiFactory.Place((RectTransform)hudButton.transform, new Vector2(0f, 1f),
                            new Vector2(16f, -264f), new Vector2(250f, 54f));

            // Both buttons start hidden. Update shows them only when the screen and panel state
            // allow.
            menuButton.gameObject.SetActive(false);
            hudButton.gameObject.SetActive(false);

            Canvas window = UiFactory.CreateCanvas("CozyFriendsWindow", 26);
            window.transform.SetParent(transform, false);
            panel = gameObject.AddComponent<FriendsPanel>();
            panel.Build(window.transform, service, toast);

            Canvas popupCanvas = UiFactory.CreateCanvas("CozyFriendsPopups", 45);
            popupCanvas.transform.SetParent(transform, false);
            popups = gameObject.AddComponent<FriendsPopups>();
            popups.Build(popupCanvas.transform, service, toast);

            connection.Connected += OnConnected;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            if (connection != null)
                connection.Connected -= OnConnected;
        }

        /// <summary>
        /// Closes an open panel whenever the connection reports Connected. With the panel closed,
        /// Update may show the entry buttons again.
        /// </summary>
        private void OnConnected()
        {
            if (panel != null && panel.IsOpen)
                panel.Close();
        }

        private bool InGame
        {
            get
            {
                // In game means connected, with a spawned local avatar, and with the connect
                // screen's menu not showing.
                return connection.State == ClientConnectionState.Connected &&
                       PlayerAvatar.Local != null && !screen.MenuVisible;
            }
        }

        private bool InMainMenu
        {
            get
            {
                return screen.MainMenuVisible &&
                       (appearance == null || !appearance.MenuMode);
            }
        }

        /// <summary>
        /// -1 never equals a real count, so the first frame on which a button is visible always
        /// writes both labels.
        /// </summary>
        private int shownRequests = -1;
        private int shownOnline = -1;

        public void Open()
        {
            // Does nothing when the backend is not configured or the panel is already open.
            if (!backend.IsConfigured || panel.IsOpen)
                return;
            if (!backend.HasToken)
            {
                if (loggingIn)
                    return;
                loggingIn = true;
                // When sanitizing the stored display name returns null, the name falls back to
                // "Игрок " followed by the launch profile.
                string name = LaunchOptions.SanitizeDisplayName(
                    backend.Profile.Data.DisplayName) ??
                    "Игрок " + AppLaunch.Options.Profile;
                backend.EnsureLoggedIn(name, (ok, error) =>
                {
                    // Cleared on both success and failure, so a failed login can be retried by
                    // pressing the button or key again.
                    loggingIn = false;
                    if (ok)
                        panel.Open();
                    else
                        Debug.LogWarning("[Cozy] friends: login failed " + error);
                });
                return;
            }
            panel.Open();
        }

        private void Update()
        {
            bool configured = backend.IsConfigured;
            // An open panel hides both buttons. The HUD button is also hidden during furniture
            // editing.
            bool wantMenu = configured && InMainMenu && !panel.IsOpen;
            bool wantHud = configured && InGame && !panel.IsOpen &&
                           !FurnitureEditor.IsEditing;
            // SetActive is called only when the wanted state differs from the current one.
            if (menuButton.gameObject.activeSelf != wantMenu)
                menuButton.gameObject.SetActive(wantMenu);
            if (hudButton.gameObject.activeSelf != wantHud)
                hudButton.gameObject.SetActive(wantHud);

            if (wantMenu || wantHud)
            {
                int requests = service.Incoming.Count + service.Invites.Count;
                int online = service.OnlineCount;
                // Labels are rewritten only when the pending-request count or the online count has
                // changed since the last write.
                if (requests != shownRequests || online != shownOnline)
                {
                    shownRequests = requests;
                    shownOnline = online;
                    menuLabel.text = "Друзья" + Badge(false);
                    hudLabel.text = "Друзья (O)" + Badge(true);
                }
            }

            if (!configured)
                return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;

            if (panel.IsOpen)
            {
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    UiFactory.ConsumeEscape();
                    panel.Close();
                }
                else if (keyboard.oKey.wasPressedThisFrame && !InputFocused())
                {
                    // O also closes the panel, but not while an input field has focus, so the
                    // letter can still be typed there.
                    panel.Close();
                }
                return;
            }

            // O opens the panel only outside text entry and furniture editing, and only in game or
            // in the main menu.
            if (keyboard.oKey.wasPressedThisFrame && !UiFactory.IsTyping() &&
                (InGame || InMainMenu) && !FurnitureEditor.IsEditing)
                Open();
        }

        /// <summary>
        /// Pending requests take precedence over the online count. For example, 1 incoming request
        /// plus 2 invites gives " · +3". With none pending and 4 friends online, the HUD form is "
        /// · 4" and the menu form is " · 4 в сети". With 0 online there is no badge.
        /// </summary>
        private string Badge(bool shortForm)
        {
            int requests = service.Incoming.Count + service.Invites.Count;
            int online = service.OnlineCount;
            if (requests > 0)
                return " · +" + requests;
            if (online == 0)
                return string.Empty;
            return shortForm ? " · " + online : " · " + online + " в сети";
        }

        /// <summary>
        /// True only when the event system's selected object carries a focused InputField. A
        /// missing event system or no selection counts as not focused.
        /// </summary>
        private static bool InputFocused()
        {
            EventSystem system = EventSystem.current;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            InputField field = selected != null ? selected.GetComponent<InputField>() : null;
            return field != null && field.isFocused;
        }
    }
}
