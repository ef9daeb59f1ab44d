/*
 * Builds the whole screen UI in code: an event system if needed, an overlay canvas scaled on
 * width, and a safe-area root that holds everything else. Rebuild clears the root and draws either
 * the menu or the table layout, depending on mainMenu. Update reruns it whenever the pixel size
 * changes, and sizes follow the portrait flag. The table layout creates a CardHandPreview, wires
 * its selection into the status label and sets the hand size from --cards. With --capture, a
 * coroutine checks the layout and a card click, writes a PNG screenshot and quits.
 */
using System.Collections;
using CozyTable.Cards;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CozyTable.UI
{
    public sealed class PrototypeScreen : MonoBehaviour
    {
        /// <summary>
        /// Chooses which layout Rebuild draws; the table-only fields stay unset in menu mode.
        /// </summary>
        public bool mainMenu;
        public Font font;
        public Sprite roundedPanel, cardPanel, club, diamond, heart, spade;
        public Color ink = new Color(.12f, .13f, .16f);
        readonly Color cream = new Color(.96f, .90f, .79f), panel = new Color(.075f, .080f, .105f, .94f);
        /// <summary>
        /// The safe-area rect that parents all widgets. It is null until Start, so Update does
        /// nothing before then.
        /// </summary>
        RectTransform root;
        CardHandPreview hand;
        /// <summary>
        /// Replaced on every Rebuild. The "?" and selection lambdas read the field when they run,
        /// so they always write to the current label.
        /// </summary>
        Text status;
        Text countLabel;
        /// <summary>
        /// Set in Rebuild before any Button call, because Button and SetCount read it for caption
        /// and card sizes.
        /// </summary>
        bool portrait;
        Vector2 lastSize;

        /// <summary>
        /// Text ignores raycasts, so clicks pass through to the button Image beneath it. Overflow
        /// modes stop the rect size from wrapping or clipping the text.
        /// </summary>
        public Text Label(Transform parent, string name, string value, int size, TextAnchor alignment, Color color)
        {
            var g = new GameObject(name, typeof(RectTransform), typeof(Text));
            g.transform.SetParent(parent, false);
            var t = g.GetComponent<Text>();
            t.font = font;
            t.text = value;
            t.fontSize = size;
            t.alignment = alignment;
            t.color = color;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// Images are 9-sliced and fall back to roundedPanel when no sprite is given.
        /// CardHandPreview switches its suit icons back to Simple.
        /// </summary>
        public RectTransform Box(Transform parent, string name, Color color, Sprite sprite = null)
        {
            var g = new GameObject(name, typeof(RectTransform), typeof(Image));
            g.transform.SetParent(parent, false);
            var i = g.GetComponent<Image>();
            i.color = color;
            i.sprite = sprite ?? roundedPanel;
            i.type = Image.Type.Sliced;
            return (RectTransform)g.transform;
        }

        /// <summary>
        /// Both anchors collapse to one point, so position is the center's offset from that point
        /// and size is absolute in canvas units.
        /// </summary>
        public static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Stretches to the parent, inset by margin on every side: margin 8 on a 180×96 button
        /// leaves 164×80 for the caption.
        /// </summary>
        public static void Fill(RectTransform rect, float margin = 0)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.one * margin;
            rect.offsetMax = -Vector2.one * margin;
        }

        /// <summary>
        /// A panel-colored box with tinted hover and press states and a caption filling it. Caption
        /// size follows portrait when it is built, so Rebuild must set portrait first.
        /// </summary>
        public Button Button(Transform parent, string caption, Vector2 anchor, Vector2 position, Vector2 size, UnityAction action)
        {
            var b = Box(parent, caption, panel);
            Place(b, anchor, position, size);
            var button = b.gameObject.AddComponent<Button>();
            button.targetGraphic = b.GetComponent<Image>();
            var colors = button.colors;
            colors.highlightedColor = new Color(1, .85f, .65f);
            colors.pressedColor = new Color(.75f, .6f, .45f);
            button.colors = colors;
            button.onClick.AddListener(action);
            Fill(Label(b, "Caption", caption, portrait ? 28 : 22, TextAnchor.MiddleCenter, cream).rectTransform, 8);
            return button;
        }

        /// <summary>
        /// Order matters: root must exist and fill the canvas before Rebuild parents anything to
        /// it.
        /// </summary>
        void Start()
        {
            Application.runInBackground = true;
            // An Input System UI module is added only when the scene has no event system, so
            // clicks work without a second one.
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
                new GameObject("UI Input", typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
            var canvas = new GameObject("Responsive UI", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvas.GetComponent<CanvasScaler>();
            // With a 1080×1080 reference matched on width, the canvas is always 1080 units wide.
            // 1920×1080 gives about 1080×607.5, and portrait 1080×1920 stays 1080×1920, so the
            // 1030-wide controls bar fits either way.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080, 1080);
            scaler.matchWidthOrHeight = 0;
            var safe = new GameObject("Safe Area", typeof(RectTransform), typeof(SafeArea));
            safe.transform.SetParent(canvas.transform, false);
            root = (RectTransform)safe.transform;
            Fill(root);
            Rebuild();
            StartCoroutine(CaptureIfRequested());
        }

        void Update()
        {
            var size = new Vector2(Screen.width, Screen.height);
            // A change in pixel size, such as a rotation, triggers a full rebuild for the new
            // orientation.
            if (root != null && size != lastSize) Rebuild();
        }

        void Rebuild()
        {
            // The size is recorded first so Update does not rebuild again for the same dimensions.
            lastSize = new Vector2(Screen.width, Screen.height);
            portrait = Screen.height > Screen.width;
            foreach (Transform child in root) Destroy(child.gameObject);
            if (mainMenu)
            {
                // This local shadows the panel color field, which is reached through this.panel.
                var panel = Box(root, "Menu", this.panel);
                Place(panel, new Vector2(.5f, .5f), new Vector2(0, 0), new Vector2(590, 430));
                Place(Label(panel, "Title", "COZY TABLE", 56, TextAnchor.MiddleCenter, cream).rectTransform, new Vector2(.5f, 1), new Vector2(0, -75), new Vector2(550, 80));
                Place(Label(panel, "Subtitle", "Тихий вечер. Карты. Хорошая компания.", 23, TextAnchor.MiddleCenter, cream).rectTransform, new Vector2(.5f, 1), new Vector2(0, -145), new Vector2(550, 65));
                Button(panel, "Открыть прототип", new Vector2(.5f, .5f), new Vector2(0, -40), new Vector2(410, 70), () => UnityEngine.SceneManagement.SceneManager.LoadScene("CozyLivingRoom"));
                Place(Label(panel, "Phase", "ФАЗА 1  /  ПРОСТРАНСТВЕННЫЙ ПРОТОТИП\nПравила и онлайн появятся в следующих фазах", 19, TextAnchor.MiddleCenter, new Color(.68f,.66f,.64f)).rectTransform, new Vector2(.5f,0), new Vector2(0,65), new Vector2(540,80));
                // The early return leaves hand, status and countLabel unassigned in menu mode;
                // CaptureIfRequested guards its uses with !mainMenu.
                return;
            }
            // Top-corner anchors: x 190 with width 340 puts the box's outer edge 20 units from the
            // side.
            var left = Box(root, "Opponent", panel); Place(left, new Vector2(0, 1), new Vector2(190, -76), new Vector2(340, 112));
            Fill(Label(left, "Opponent label", "Вера\n6 карт · соперник", portrait ? 30 : 23, TextAnchor.MiddleCenter, cream).rectTransform, 10);
            var right = Box(root, "Player", panel); Place(right, new Vector2(1, 1), new Vector2(-190, -76), new Vector2(340, 112));
            countLabel = Label(right, "Player label", "Борис\n6 карт · ваша рука", portrait ? 30 : 23, TextAnchor.MiddleCenter, cream);
            Fill(countLabel.rectTransform, 10);
            Button(root, "‹ Меню", new Vector2(0, 1), new Vector2(110, -195), new Vector2(180, 96), () => UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu"));
            Button(root, "?", new Vector2(1, 1), new Vector2(-70, -195), new Vector2(100, 96), () => status.text = "Выберите карту касанием. Это макет, без правил.");
            var controls = Box(root, "Controls", panel);
            // Bottom-centered and 1030 wide, which leaves 25 units on each side of the 1080-unit
            // canvas.
            Place(controls, new Vector2(.5f, 0), new Vector2(0, portrait ? 80 : 58), new Vector2(1030, portrait ? 132 : 92));
            float buttonHeight = portrait ? 100 : 68;
            Button(controls, "6 карт", new Vector2(0,.5f), new Vector2(75,0), new Vector2(130,buttonHeight), () => SetCount(6));
            Button(controls, "12 карт", new Vector2(0,.5f), new Vector2(220,0), new Vector2(140,buttonHeight), () => SetCount(12));
            Button(controls, "24 карты", new Vector2(0,.5f), new Vector2(375,0), new Vector2(150,buttonHeight), () => SetCount(24));
            status = Label(controls, "Status", "Макет стола · выберите карту", portrait ? 26 : 21, TextAnchor.MiddleCenter, cream);
            // Right-anchored at −280 with width 530, so the status spans 485 to 1015 of the bar.
            // That keeps it clear of the 24-card button at 300 to 450.
            Place(status.rectTransform, new Vector2(1,.5f), new Vector2(-280,0), new Vector2(530,75));
            var previewGo = new GameObject("Hand preview", typeof(RectTransform), typeof(CardHandPreview));
            previewGo.transform.SetParent(root, false);
            Place((RectTransform)previewGo.transform, new Vector2(.5f, 0), new Vector2(0, portrait ? 315 : 228), new Vector2(920, portrait ? 260 : 180));
            hand = previewGo.GetComponent<CardHandPreview>();
            // screen must be set before any Show call, because Draw builds every widget through
            // it.
            hand.screen = this;
            hand.onSelection = card => status.text = "Выбрана: " + card + " · демонстрация";
            // Comes last, because SetCount needs hand and countLabel from the steps above.
            SetCount(GetArgumentInt("--cards", 6));
        }

        /// <summary>
        /// Passes the current portrait flag so cards match the orientation, and rewrites the player
        /// label with the new count.
        /// </summary>
        void SetCount(int count)
        {
            hand.Show(count, portrait);
            countLabel.text = "Борис\n" + count + " карт · ваша рука";
        }

        /// <summary>
        /// Returns the token after the first exact match of key. It returns null when the key is
        /// absent or is the last argument, since the loop stops before the final entry. "--cards
        /// 12" yields "12".
        /// </summary>
        public static string Argument(string key)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == key) return args[i + 1];
            return null;
        }
        /// <summary>
        /// A missing argument makes TryParse fail and return fallback. Otherwise the value is
        /// clamped to 1..36: "--cards 50" gives 36 and "--cards 0" gives 1.
        /// </summary>
        static int GetArgumentInt(string key, int fallback) { int v; return int.TryParse(Argument(key), out v) ? Mathf.Clamp(v, 1, 36) : fallback; }

        IEnumerator CaptureIfRequested()
        {
            if (Argument("--capture") == null) yield break;
            // When the menu scene is captured without --capture-menu, it loads CozyLivingRoom
            // straight away and captures nothing itself.
            if (mainMenu && Argument("--capture-menu") == null)
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("CozyLivingRoom");
                yield break;
            }
            // WaitForSeconds counts scaled time, and the forced canvas update makes the rects
            // current before they are measured.
            yield return new WaitForSeconds(3);
            Canvas.ForceUpdateCanvases();
            if (!mainMenu)
            {
                var corners = new Vector3[4];
                // In overlay mode world corners are screen pixels. A button is flagged once per
                // corner that lies more than 1 pixel off screen.
                foreach (var button in root.GetComponentsInChildren<Button>())
                {
                    ((RectTransform)button.transform).GetWorldCorners(corners);
                    foreach (var c in corners)
                        if (c.x < -1 || c.y < -1 || c.x > Screen.width + 1 || c.y > Screen.height + 1)
                            Debug.LogError("LAYOUT_OUT_OF_BOUNDS: " + button.name);
                }
                // Simulates a click on the first card. Only the onSelection handler sets the
                // status prefix checked on the next line.
                hand.GetComponentInChildren<Button>().onClick.Invoke();
                if (!status.text.StartsWith("Выбрана:")) Debug.LogError("CARD_SELECTION_FAILED"); else Debug.Log("CARD_SELECTION_OK");
                Debug.Log("LAYOUT_SIZE: " + Screen.width + "x" + Screen.height);
            }
            var camera = Camera.main;
            var canvas = root.GetComponentInParent<Canvas>();
            var target = new RenderTexture(Screen.width, Screen.height, 24);
            target.Create();
            camera.targetTexture = target;
            // The canvas moves to camera space, 0.2 units in front, so the single URP render
            // request into target includes the UI.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            canvas.planeDistance = .2f;
            Canvas.ForceUpdateCanvases();
            UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera,
                new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest { destination = target });
            // target is made active only for ReadPixels, then the previous active texture is
            // restored after the PNG is written to the --capture path.
            var previous = RenderTexture.active;
            RenderTexture.active = target;
            var image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            image.Apply();
            System.IO.File.WriteAllBytes(Argument("--capture"), image.EncodeToPNG());
            RenderTexture.active = previous;
            camera.targetTexture = null;
            target.Release();
            Destroy(target);
            Destroy(image);
            Debug.Log("CAPTURE_OK: " + Argument("--capture"));
            // Waits one frame after the cleanup before quitting.
            yield return null;
            Application.Quit();
        }
    }

    /// <summary>
    /// Keeps its rect matching Screen.safeArea by turning the safe pixel rect into 0..1 anchors
    /// with zero offsets.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class SafeArea : MonoBehaviour
    {
        Rect previous;
        Vector2 size;
        void Update()
        {
            var safe = Screen.safeArea;
            var current = new Vector2(Screen.width, Screen.height);
            // Recomputes only when the safe area or screen size changes.
            if (safe == previous && current == size) return;
            previous = safe; size = current;
            var rect = (RectTransform)transform;
            // On a 1080×2400 screen, a safe area from (0,48) to (1080,2310) gives anchors (0,0.02)
            // and (1,0.9625).
            rect.anchorMin = safe.min / current;
            rect.anchorMax = safe.max / current;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
