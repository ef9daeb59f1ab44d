/*
 * Asks the backend's /version endpoint once per Build and turns the answer into a static
 * UpdateStatus, read through Status, Info and BlocksLogin. Build resets the status to UpToDate and
 * starts the request. OnResult compares the built-in version "0.1.0" with the reply. It then opens
 * either a blocking required-update window or a dismissible banner, and leaves an active
 * connection when the version is below the minimum. Both views sit on one overlay canvas created
 * on demand. Update re-checks the banner's visibility every frame.
 */
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Проверка обновлений: один запрос GET /version при входе. UPDATE_REQUIRED блокирует вход,
    /// UPDATE_AVAILABLE показывает баннер без блокировки.
    /// </summary>
    public sealed class UpdateCheck : MonoBehaviour
    {
        /// <summary>
        /// Set by Build and cleared in OnDestroy only by the same object, so the static
        /// ShowRequiredAgain can reach the live window.
        /// </summary>
        private static UpdateCheck instance;
        private ConnectScreen screen;
        private GameObject requiredRoot;
        private GameObject bannerRoot;
        /// <summary>
        /// Once the close button sets this, the banner stays hidden for the life of this component.
        /// </summary>
        private bool bannerDismissed;

        public static UpdateStatus Status { get; private set; }
        public static VersionInfoResponse Info { get; private set; }

        /// <summary>По политике клиент должен блокировать вход и показывать UPDATE_REQUIRED.</summary>
        public static bool BlocksLogin => Status == UpdateStatus.UpdateRequired;

        public void Build(ConnectScreen connectScreen, string backendUrl)
        {
            instance = this;
            // Reset before the request. A skipped check, a failed request or an unreadable reply
            // leaves UpToDate, so login is not blocked.
            Status = UpdateStatus.UpToDate;
            Info = null;
            screen = connectScreen;
            // If Normalize yields null, no request is sent and the status stays UpToDate.
            var backend = BackendUrl.Normalize(backendUrl);
            if (backend == null)
            {
                Debug.Log("[Cozy] version check skipped: no backend");
                return;
            }
            StartCoroutine(JsonHttp.Send("GET", BackendUrl.Combine(backend, "/version"), null, null, OnResult));
        }

        /// <summary>Снова показать окно обязательного обновления.</summary>
        public static void ShowRequiredAgain()
        {
            // Works only after a reply has marked the update as required.
            if (instance != null && Status == UpdateStatus.UpdateRequired) instance.ShowRequired();
        }

        private void OnResult(HttpResult http)
        {
            // Unity's overloaded equality treats a destroyed component as null, so a reply that
            // arrives after destruction is ignored.
            if (this == null) return;
            if (!http.Ok)
            {
                Debug.Log("[Cozy] version check skipped: " + http.ErrorCode);
                return;
            }
            var info = CozyJson.TryDeserialize<VersionInfoResponse>(http.Text);
            if (info == null)
            {
                Debug.Log("[Cozy] version check skipped: bad response");
                return;
            }
            Info = info;
            // Status is assigned before BlocksLogin is read below, so the leave check sees the new
            // result.
            Status = VersionCheck.Evaluate("0.1.0", info.Latest, info.Min);
            Debug.Log($"[Cozy] version check current=0.1.0 latest={info.Latest} min={info.Min} → {Status}");
            if (Status == UpdateStatus.UpdateRequired) ShowRequired();
            else if (Status == UpdateStatus.UpdateAvailable) ShowBanner();
            // версия ниже min, а мы уже в доме — выходим
            var connection = screen != null ? screen.Connection : null;
            // Covers a reply that arrives after connecting. Only a connection that is not
            // Disconnected is told to leave.
            if (BlocksLogin && connection != null && connection.State != ClientConnectionState.Disconnected)
            {
                Debug.Log("[Cozy] version below min — leaving the home");
                connection.Leave();
            }
        }

        /// <summary>
        /// Куда ведёт кнопка «Скачать»: ссылка из ответа сервера, проверенная VersionCheck.SafeDownloadUrl.
        /// </summary>
        private string DownloadUrl => VersionCheck.SafeDownloadUrl(Info != null ? Info.DownloadUrl : null);

        /// <summary>
        /// The URL comes from DownloadUrl, which passes Info's link, or null before a reply,
        /// through VersionCheck.SafeDownloadUrl.
        /// </summary>
        private void OpenDownload()
        {
            var url = DownloadUrl;
            Debug.Log("[Cozy] open download page " + url);
            Application.OpenURL(url);
        }

        /// <summary>
        /// Finds the overlay canvas under this object or creates it, so the required window and the
        /// banner share one canvas.
        /// </summary>
        private Transform Overlay()
        {
            var existing = transform.Find("CozyUpdateOverlay");
            if (existing != null) return existing;
            var canvas = UiFactory.CreateCanvas("CozyUpdateOverlay", 100);
            canvas.transform.SetParent(transform, false);
            return canvas.transform;
        }

        private void ShowRequired()
        {
            // The window is built once and then only toggled. The banner is hidden so it does not
            // sit under the window.
            if (requiredRoot == null) BuildRequired(Overlay());
            if (bannerRoot != null) bannerRoot.SetActive(false);
            requiredRoot.SetActive(true);
            // окно обновления закрывает и сам вход
            UiFactory.SetModal(this, true);
            Debug.Log("[Cozy] UPDATE_REQUIRED shown");
        }

        private void BuildRequired(Transform overlay)
        {
            // затемнение перехватывает курсор: до окна ничего не доходит
            var dim = UiFactory.CreatePanel("UpdateRequired", overlay, new Color(0.06f, 0.04f, 0.04f, 0.78f));
            UiFactory.Stretch(dim.rectTransform);
            dim.raycastTarget = true;
            requiredRoot = dim.gameObject;

            var card = UiKit.Panel("Card", dim.transform, UiKit.Card);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(780f, 440f));
            UiKit.Appear(card.gameObject, 0f, new Vector2(0f, -30f), 0.94f, 0.4f).back = true;

            var title = UiKit.Text("Title", card.transform, "Нужно обновить игру", 50, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(720f, 70f));
            UiKit.Shadow(title, 2f, 0.4f);

            // Falls back to the word "новая" when the reply has no latest version.
            var latest = Info != null && !string.IsNullOrEmpty(Info.Latest) ? Info.Latest : "новая";
            var body = "Вышла версия " + latest +
                       ". Твоя версия 0.1.0 больше не подходит к серверу.\n" +
                       "Скачай обновление, распакуй его и запусти RalteVio.exe — квартира и друзья сохранятся.";
            var bodyLabel = UiKit.Text("Body", card.transform, body, 26, UiKit.Muted, TextAnchor.UpperCenter);
            UiFactory.Place(bodyLabel.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -130f),
                new Vector2(680f, 150f));

            var download = UiKit.Button("Download", card.transform, "Скачать", true,
                OpenDownload);
            UiFactory.Place(download.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(-130f, 40f),
                new Vector2(300f, 76f));

            var quit = UiKit.Button("Quit", card.transform, "Выход", false, Quit);
            UiFactory.Place(quit.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(170f, 40f),
                new Vector2(220f, 76f));
        }

        private void CloseRequired()
        {
            if (requiredRoot != null) requiredRoot.SetActive(false);
            UiFactory.SetModal(this, false);
        }

        private void Quit()
        {
            Debug.Log("[Cozy] quit from update window");
            Application.Quit();
        }

        /// <summary>Баннер доступного обновления — верхняя полоса, вход не блокирует.</summary>
        private void ShowBanner()
        {
            // Built at most once. Later calls leave the existing banner and its dismissed state
            // alone.
            if (bannerRoot != null) return;
            var overlay = Overlay();
            var row = UiFactory.CreateRect("UpdateBanner", overlay);
            UiFactory.Place(row, new Vector2(0.5f, 1f), new Vector2(0f, -18f), new Vector2(640f, 60f));
            bannerRoot = row.gameObject;
            var latest = Info != null ? Info.Latest : "?";
            var link = UiKit.Button("BannerLink", row, "Доступна версия " + latest + " — скачать", false, OpenDownload);
            UiFactory.Place(link.transform as RectTransform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(572f, 56f));
            link.GetComponentInChildren<Text>().fontSize = 24;
            var close = UiKit.Button("BannerClose", row, "×", false, () => { bannerDismissed = true; bannerRoot.SetActive(false); });
            UiFactory.Place(close.transform as RectTransform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(56f, 56f));
            UiKit.Appear(bannerRoot, 0.2f, new Vector2(0f, 20f), 1f, 0.45f);
            UpdateBannerVisibility();
        }

        private void Update()
        {
            // Menu visibility can change at any time, so it is polled every frame once the banner
            // exists.
            if (bannerRoot != null) UpdateBannerVisibility();
        }

        private void UpdateBannerVisibility()
        {
            // баннер виден только в меню и не поверх окна обязательного обновления
            var visible = !bannerDismissed && screen != null && screen.MenuVisible
                          && (requiredRoot == null || !requiredRoot.activeSelf);
            // SetActive is called only when the state changes.
            if (bannerRoot.activeSelf != visible) bannerRoot.SetActive(visible);
        }

        private void OnDestroy()
        {
            // Releases the modal state in case the required window was still open.
            UiFactory.SetModal(this, false);
            if (instance == this) instance = null;
        }
    }
}
