/*
 * Runs a free-flying photo camera. Entering saves the game camera's pose, field of view, near clip
 * and post-processing flag, disables the third-person rig and turns off the other enabled root
 * screen-space canvases; exiting restores all of it. While active, Update handles keys and the
 * conditions that force an exit. LateUpdate then moves the camera from mouse and keyboard, updates
 * focus, applies pending effect changes and starts any requested capture. Bar chips and sliders
 * write shared fields (frame, scale, grid, names, effects), and RefreshUi recolors chips from
 * their predicates. A capture renders at once, saves on a background task and adds the result to a
 * twelve-slot gallery whose thumbnails load one per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalteVio.Net;
using RalteVio.Shared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace RalteVio.Client
{
    // Photo mode: a free camera over the apartment with filters, frames, focus and a
    // small gallery of the latest shots. The game's own canvases are hidden while it runs.
    [DefaultExecutionOrder(31000)]
    public sealed class PhotoMode : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in canvas units: the bar height, the height shared by every chip, label and
        /// slider, and the gallery thumbnail size and spacing.
        /// </summary>
        const float BarHeight = 136f;
        const float ChipHeight = 44f;
        const float ThumbW = 112f;
        const float ThumbH = 63f;
        const float ThumbGap = 6f;
        /// <summary>
        /// Number of gallery slots, how many recent photos LoadGallery asks PhotoStorage for, and
        /// the length AddToGallery trims the list to.
        /// </summary>
        const int GallerySize = 12;
        // Everything but the Ignore Raycast and UI layers.
        const int FocusMask = ~((1 << 2) | (1 << 5));

        /// <summary>
        /// Zoom limits in degrees of field of view; each scroll notch moves fov by FovStep, so the
        /// whole 20–80 range takes 60 / 2.5 = 24 notches.
        /// </summary>
        public const float MinFov = 20f;
        public const float MaxFov = 80f;
        public const float FovStep = 2.5f;
        /// <summary>
        /// Free-fly speed in units per second, multiplied by FastFactor with Shift and by
        /// SlowFactor with Ctrl; holding both gives 1.6 × 3 × 0.3 = 1.44.
        /// </summary>
        public const float MoveSpeed = 1.6f;
        public const float FastFactor = 3f;
        public const float SlowFactor = 0.3f;
        /// <summary>
        /// Roll in degrees per second while Z or C is held, clamped to ±MaxRoll; from level, a full
        /// 45° tilt takes about 1.3 s.
        /// </summary>
        public const float RollSpeed = 35f;
        public const float MaxRoll = 45f;
        /// <summary>
        /// Near clip plane used while active; Enter takes the smaller of this and the camera's own
        /// value, so the plane is only ever pulled closer.
        /// </summary>
        public const float NearClip = 0.05f;

        /// <summary>
        /// Chip colors for the unselected and selected states, applied by RefreshUi; PillColor
        /// backs the hint pill and the saved toast.
        /// </summary>
        static readonly Color ChipOff = new Color(1f, 0.95f, 0.88f, 0.55f);
        static readonly Color ChipOn = new Color(0.93f, 0.6f, 0.43f, 1f);
        static readonly Color PillColor = new Color(0.12f, 0.09f, 0.08f, 0.62f);

        /// <summary>
        /// Pairs a chip's background image with the predicate RefreshUi calls to pick its color.
        /// </summary>
        sealed class ChipState
        {
            public Image Image;
            public Func<bool> Selected;
        }

        /// <summary>
        /// One gallery entry; Thumb stays null until a thumbnail loads, and the texture is
        /// destroyed by this class when the entry leaves the gallery.
        /// </summary>
        sealed class GalleryItem
        {
            public string Path;
            public Texture2D Thumb;
        }

        // UI
        Canvas uiCanvas;
        Canvas namesCanvas;
        GameObject uiRoot;
        GameObject panelRoot;
        GameObject hiddenHint;
        RectTransform gridRoot;
        Image flash;
        Image focusMarker;
        /// <summary>
        /// Unscaled time at which UpdateEffectsUi hides the focus marker.
        /// </summary>
        float markerUntil;
        Text infoText;
        GameObject savedToast;
        Text savedText;
        GameObject savedFolderButton;
        /// <summary>
        /// Unscaled time at which UpdateEffectsUi hides the saved toast.
        /// </summary>
        float savedUntil;
        GameObject emoteStrip;
        bool emotesOpen;
        Text freezeLabel;
        Slider blurSlider;
        /// <summary>
        /// Screen size used for the last overlay layout; -1 forces UpdateOverlay to lay the borders
        /// out again.
        /// </summary>
        int lastScreenW;
        int lastScreenH;
        Text galleryEmpty;
        /// <summary>
        /// Load counter: each LoadGallery takes a new value, and a thumbnail loop holding an older
        /// value stops.
        /// </summary>
        int galleryLoad;
        /// <summary>
        /// Nameplate container, plus its original parent and sibling index; nameParent is non-null
        /// exactly while the container sits on namesCanvas.
        /// </summary>
        Transform nameRoot;
        Transform nameParent;
        int nameIndex;
        bool panelVisible = true;
        /// <summary>
        /// Frame border images in the order left, right, bottom, top, as UpdateOverlay anchors
        /// them.
        /// </summary>
        readonly Image[] frameImages = new Image[4];
        /// <summary>
        /// Starts far in the past so no fade is running before the first shot.
        /// </summary>
        float flashStarted = -10f;
        readonly List<ChipState> chips = new List<ChipState>();
        /// <summary>
        /// Frame the overlay was last laid out for; nullable so that ShowUi can force a relayout by
        /// setting it to null.
        /// </summary>
        PhotoFrame? overlayFrame;
        readonly List<GalleryItem> gallery = new List<GalleryItem>();
        /// <summary>
        /// One thumbnail image and one button per slot, indexed like gallery.
        /// </summary>
        readonly RawImage[] slotImages = new RawImage[GallerySize];
        readonly Button[] slotButtons = new Button[GallerySize];

        // Camera and state
        ClientConnection connection;
        Toast gameToast;
        ConnectScreen screen;
        Camera cam;
        /// <summary>
        /// Third-person camera controller, disabled while active so it does not move the camera.
        /// </summary>
        ThirdPersonCamera rig;
        /// <summary>
        /// URP camera data, used to turn post-processing on while any photo effect is set.
        /// </summary>
        UniversalAdditionalCameraData camData;
        bool active;
        /// <summary>
        /// Camera state captured by Enter and put back by Exit.
        /// </summary>
        Vector3 savedPos;
        Quaternion savedRot;
        float savedFov = 60f;
        float savedNear = 0.3f;
        bool savedRigEnabled;
        bool savedPost;
        /// <summary>
        /// Canvases this component disabled, so ShowHud re-enables exactly those and leaves
        /// canvases turned off elsewhere alone.
        /// </summary>
        readonly List<Canvas> hiddenCanvases = new List<Canvas>();
        /// <summary>
        /// Unscaled time of the next rescan for canvases that appeared after entry.
        /// </summary>
        float nextCanvasScan;
        /// <summary>
        /// Free camera position and angles that ApplyCamera writes each frame; the start copies
        /// hold the pose at entry for ResetCamera.
        /// </summary>
        Vector3 position;
        Vector3 startPos;
        float startYaw;
        float startPitch;
        float startFov;
        float yaw;
        float pitch;
        float roll;
        float fov = 60f;
        /// <summary>
        /// True while the right mouse button drives the view; SetLooking keeps the cursor lock in
        /// step with it.
        /// </summary>
        bool looking;
        PhotoFrame frame;
        int scale = 1;
        bool grid;
        bool names;
        readonly PhotoEffects effects = new PhotoEffects();
        /// <summary>
        /// Set by any effect change; LateUpdate then calls ApplyEffects once, however many changes
        /// came in that frame.
        /// </summary>
        bool effectsDirty;
        PhotoPoseFreeze freeze;
        /// <summary>
        /// Time of the last emote request, for the 0.25 s throttle in SendEmote.
        /// </summary>
        float lastEmote = -10f;
        /// <summary>
        /// shotRequested marks a photo for the next LateUpdate; capturing is true from the start of
        /// the render until the save finishes or fails.
        /// </summary>
        bool shotRequested;
        bool capturing;

        public static PhotoMode Instance { get; private set; }
        /// <summary>
        /// True only once Build has run and photo mode has been entered.
        /// </summary>
        public static bool Active => Instance != null && Instance.active;

        public Camera Camera => cam;
        public ThirdPersonCamera Rig => rig;
        public PhotoEffects Effects => effects;
        public PhotoPoseFreeze Freeze => freeze;
        public int HiddenCanvasCount => hiddenCanvases.Count;
        /// <summary>
        /// Also true in the gap between a request and the start of the capture coroutine.
        /// </summary>
        public bool Capturing => capturing || shotRequested;
        public int SavedCount { get; private set; }
        public string LastSavedPath { get; private set; }
        public long LastSavedBytes { get; private set; }
        public string LastError { get; private set; }
        public float Fov => fov;
        public float Roll => roll;
        public PhotoFrame Frame => frame;
        public int Scale => scale;
        public Vector3 CameraPosition => position;

        /// <summary>
        /// Registers this as Instance, hooks disconnects, adds the pose freeze component, creates
        /// effect resources and builds the hidden UI. It must run before entry, since SetFrozen and
        /// SendEmote call into freeze without a null check.
        /// </summary>
        public void Build(ClientConnection clientConnection, Toast toast)
        {
            Instance = this;
            connection = clientConnection;
            gameToast = toast;
            if (connection != null) connection.Disconnected += OnDisconnected;
            freeze = gameObject.AddComponent<PhotoPoseFreeze>();
            effects.Create();
            BuildUi();
        }

        /// <summary>
        /// A disconnect closes photo mode, restoring the camera and HUD.
        /// </summary>
        void OnDisconnected(string reason) => Exit();

        /// <summary>
        /// Exits first so camera, HUD and cursor are restored, then unsubscribes, releases effect
        /// resources and gallery textures, and clears the modal flag.
        /// </summary>
        void OnDestroy()
        {
            if (active) Exit();
            if (connection != null) connection.Disconnected -= OnDisconnected;
            effects.Dispose();
            ClearGallery();
            UiFactory.SetModal(this, false);
            // Clears Instance only if it still points here, so a newer instance is kept.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The HUD scan skips these two, otherwise photo mode would disable its own UI.
        /// </summary>
        bool IsOwnCanvas(Canvas canvas) => canvas == uiCanvas || canvas == namesCanvas;

        // MARK: UI

        void BuildUi()
        {
            // The controls canvas sorts at 25 and the names canvas at 24, so nameplates draw
            // beneath the photo controls.
            uiCanvas = UiFactory.CreateCanvas("CozyPhotoUI", 25);
            uiCanvas.transform.SetParent(transform, false);
            namesCanvas = UiFactory.CreateCanvas("CozyPhotoNames", 24);
            namesCanvas.transform.SetParent(transform, false);
            // Without a raycaster the names canvas takes no pointer hits, so nameplates do not
            // block clicks or count for PointerOverUi.
            var raycaster = namesCanvas.GetComponent<GraphicRaycaster>();
            if (raycaster != null) Destroy(raycaster);

            var root = UiFactory.CreateRect("PhotoRoot", uiCanvas.transform);
            UiFactory.Stretch(root);
            uiRoot = root.gameObject;

            var frameRect = UiFactory.CreateRect("Frame", root);
            UiFactory.Stretch(frameRect);
            // Four borders created white; UpdateOverlay later sets their anchors, color and
            // visibility.
            for (int i = 0; i < 4; i++)
            {
                frameImages[i] = UiFactory.CreatePanel("Border" + i, frameRect, Color.white);
                frameImages[i].raycastTarget = false;
            }

            // Rule-of-thirds lines: two vertical, two horizontal.
            gridRoot = UiFactory.CreateRect("Grid", root);
            UiFactory.Stretch(gridRoot);
            for (int i = 0; i < 4; i++)
            {
                var line = UiFactory.CreatePanel("Line" + i, gridRoot, new Color(1f, 1f, 1f, 0.42f));
                line.raycastTarget = false;
                var rect = line.rectTransform;
                float at = i % 2 == 0 ? 1f / 3f : 2f / 3f;
                if (i < 2)
                {
                    rect.anchorMin = new Vector2(at, 0f);
                    rect.anchorMax = new Vector2(at, 1f);
                    rect.sizeDelta = new Vector2(2f, 0f);
                }
                else
                {
                    rect.anchorMin = new Vector2(0f, at);
                    rect.anchorMax = new Vector2(1f, at);
                    rect.sizeDelta = new Vector2(0f, 2f);
                }
                // Zero offset keeps each line centered on its anchor line.
                rect.anchoredPosition = Vector2.zero;
                var shadow = line.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.25f);
                shadow.effectDistance = new Vector2(1f, -1f);
            }

            focusMarker = UiFactory.CreatePanel("FocusMarker", root, new Color(1f, 1f, 1f, 0.8f));
            focusMarker.sprite = UiKit.RoundedSmall;
            focusMarker.type = Image.Type.Sliced;
            focusMarker.raycastTarget = false;
            focusMarker.rectTransform.sizeDelta = new Vector2(26f, 26f);
            focusMarker.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.5f);
            // Hidden until a click sets focus; UpdateEffectsUi hides it again 0.8 s later.
            focusMarker.gameObject.SetActive(false);

            var panel = UiFactory.CreateRect("Panel", root);
            UiFactory.Stretch(panel);
            panelRoot = panel.gameObject;
            BuildHints(panel);
            BuildBar(panel);
            BuildGallery(panel);
            BuildEmoteStrip(panel);
            UiFactory.Place((RectTransform)SmallButton(panel, "Выйти (Esc)", false, Exit).transform,
                new Vector2(1f, 1f), new Vector2(-20f, -18f), new Vector2(200f, 48f));

            // Hint shown only while the panel is hidden, in the top-left corner; SetPanelVisible
            // toggles it opposite the panel.
            var hint = UiKit.Text("HiddenHint", root, "H — показать панель · Esc — выйти", 20,
                new Color(1f, 1f, 1f, 0.55f), TextAnchor.MiddleLeft);
            UiFactory.Place(hint.rectTransform, new Vector2(0f, 1f), new Vector2(20f, -14f), new Vector2(600f, 32f));
            UiKit.Shadow(hint, 1.5f, 0.5f);
            hiddenHint = hint.gameObject;
            hiddenHint.SetActive(false);

            var toast = UiKit.Panel("SavedToast", root, PillColor);
            UiFactory.Place(toast.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -104f), new Vector2(660f, 64f));
            savedText = UiKit.Text("Text", toast.transform, "Снимок сохранён", 26, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(savedText.rectTransform, new Vector2(0f, 0.5f), new Vector2(24f, 0f), new Vector2(400f, 50f));
            // Folder button on the saved toast; ShowSaved shows it only after a successful save.
            var folder = SmallButton(toast.transform, "Открыть папку", true, PhotoStorage.OpenFolder);
            UiFactory.Place((RectTransform)folder.transform, new Vector2(1f, 0.5f), new Vector2(-10f, 0f), new Vector2(210f, 46f));
            savedFolderButton = folder.gameObject;
            savedToast = toast.gameObject;
            savedToast.SetActive(false);

            // Full-screen white flash that starts transparent; Flash raises it above the rest of
            // the photo UI and UpdateEffectsUi fades it.
            flash = UiFactory.CreatePanel("Flash", root, new Color(1f, 1f, 1f, 0f));
            UiFactory.Stretch(flash.rectTransform);
            flash.raycastTarget = false;
            flash.gameObject.SetActive(false);

            // All of it stays hidden until ShowUi(true) on entry.
            uiRoot.SetActive(false);
        }

        /// <summary>
        /// Builds the top pill with the control hints and, beneath it, infoText, which
        /// UpdateOverlay fills with zoom, roll and status.
        /// </summary>
        void BuildHints(Transform panel)
        {
            var pill = UiKit.Panel("Hint", panel, PillColor);
            UiFactory.Place(pill.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(1320f, 40f));
            pill.raycastTarget = false;
            UiFactory.Stretch(UiKit.Text("Text", pill.transform,
                "ПКМ — осмотреться · WASD — лететь · E/Q — выше/ниже · Shift — быстрее · колесо — зум · Z/C — наклон · R — сброс · H — панель",
                19, UiKit.Cream, TextAnchor.MiddleCenter).rectTransform);

            // Starts empty; UpdateOverlay writes it only while the panel is visible.
            infoText = UiKit.Text("Info", panel, string.Empty, 20, new Color(1f, 1f, 1f, 0.8f), TextAnchor.MiddleCenter);
            UiFactory.Place(infoText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -60f), new Vector2(1200f, 30f));
            UiKit.Shadow(infoText, 1.5f, 0.6f);
        }

        /// <summary>
        /// Lays out the bottom bar in two rows at y -14 and -76 from its top, placing chips along a
        /// running x. Each chip binds an action to one setter and a predicate to the field that
        /// setter writes, so RefreshUi can color it by live state.
        /// </summary>
        void BuildBar(Transform panel)
        {
            var bar = UiKit.Panel("Bar", panel, UiKit.Card);
            UiFactory.Place(bar.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(1880f, BarHeight));
            var parent = bar.transform;

            // Top row: filter, frame, grid, names, scale.
            float y = -14f;
            Label(parent, "Фильтр", 20f, y, 86f);
            float x = 108f;
            // Chips follow the enum order of PhotoFilter, so label i must match (PhotoFilter)i; x
            // steps by 106, a 100-wide chip plus a 6-unit gap.
            for (int i = 0; i < PhotoEffects.FilterLabels.Length; i++)
            {
                // A fresh local per iteration, so each lambda captures its own filter value.
                var filter = (PhotoFilter)i;
                Chip(parent, PhotoEffects.FilterLabels[i], x, y, 100f,
                    () => SetFilter(filter), () => effects.Filter == filter);
                x += 106f;
            }

            Label(parent, "Рамка", 650f, y, 76f);
            x = 728f;
            // One width per frame option; this array needs at least as many entries as
            // PhotoFrames.Labels.
            float[] frameWidths = { 76f, 120f, 100f };
            for (int i = 0; i < PhotoFrames.Labels.Length; i++)
            {
                var option = (PhotoFrame)i;
                Chip(parent, PhotoFrames.Labels[i], x, y, frameWidths[i],
                    () => SetFrame(option), () => frame == option);
                x += frameWidths[i] + 6f;
            }

            Chip(parent, "Сетка", 1050f, y, 96f, () => SetGrid(!grid), () => grid);
            Chip(parent, "Имена", 1152f, y, 96f, () => SetNames(!names), () => names);
            Label(parent, "Размер", 1266f, y, 84f);
            Chip(parent, "×1", 1352f, y, 64f, () => SetScale(1), () => scale == 1);
            Chip(parent, "×2", 1422f, y, 64f, () => SetScale(2), () => scale == 2);

            // Bottom row: exposure, vignette, focus, emotes, pose freeze.
            y = -76f;
            Label(parent, "Экспозиция", 20f, y, 128f);
            // Exposure runs from -2 to 2; in the handler a value of 0.05 becomes exactly 0 while
            // 0.1 is kept, and every change marks effects dirty.
            SliderAt(parent, 150f, y, 170f, -2f, 2f, effects.Exposure, value =>
            {
                // Snap to zero near the middle.
                effects.Exposure = Mathf.Abs(value) < 0.08f ? 0f : value;
                effectsDirty = true;
            });
            Label(parent, "Виньетка", 338f, y, 104f);
            SliderAt(parent, 444f, y, 140f, 0f, 0.6f, effects.Vignette, value =>
            {
                effects.Vignette = value;
                effectsDirty = true;
            });

            Label(parent, "Резкость", 602f, y, 100f);
            x = 704f;
            // One width per focus mode; needs at least as many entries as
            // PhotoEffects.FocusLabels, in PhotoFocus enum order.
            float[] focusWidths = { 76f, 88f, 116f };
            for (int i = 0; i < PhotoEffects.FocusLabels.Length; i++)
            {
                var focus = (PhotoFocus)i;
                Chip(parent, PhotoEffects.FocusLabels[i], x, y, focusWidths[i],
                    () => SetFocus(focus), () => effects.Focus == focus);
                x += focusWidths[i] + 6f;
            }
            // The blur slider starts 6 units after the last focus chip, at whatever x the loop
            // ended on; RefreshUi disables it while focus is Off.
            blurSlider = SliderAt(parent, x + 6f, y, 120f, 0f, 1f, effects.Blur, value =>
            {
                effects.Blur = value;
                effectsDirty = true;
            });

            // Emote strip toggle; the T key in Update does the same.
            Chip(parent, "Эмоции (T)", 1160f, y, 148f, () => SetEmotesOpen(!emotesOpen), () => emotesOpen);
            // Its predicate checks freeze for null; RefreshUi also swaps this chip's text between
            // the freeze and unfreeze labels.
            var freezeChip = Chip(parent, "Заморозить позу", 1314f, y, 200f,
                () => SetFrozen(!freeze.Frozen), () => freeze != null && freeze.Frozen);
            freezeLabel = freezeChip.GetComponentInChildren<Text>();

            // Shot button on the bar's right edge; it only requests a photo, as Space does in
            // Update.
            var shot = UiKit.Button("Shot", parent, "Снимок", true, TakePhotoFromUi);
            UiFactory.Place((RectTransform)shot.transform, new Vector2(1f, 0.5f), new Vector2(-18f, 0f), new Vector2(300f, 104f));
            shot.GetComponentInChildren<Text>().fontSize = 34;
            UiFactory.Place(UiKit.Text("Key", shot.transform, "Пробел", 18,
                    new Color(0.22f, 0.16f, 0.13f, 0.7f), TextAnchor.LowerCenter).rectTransform,
                new Vector2(0.5f, 0f), new Vector2(0f, 8f), new Vector2(200f, 24f));
        }

        /// <summary>
        /// Creates twelve fixed slots in a strip anchored bottom-right. Slots step by ThumbW +
        /// ThumbGap = 118, so the last starts at 11 × 118 = 1298 and ends at 1410, the strip width.
        /// All slots start hidden and RefreshGallery shows one per entry.
        /// </summary>
        void BuildGallery(Transform panel)
        {
            float width = 1410f;
            var strip = UiFactory.CreateRect("Gallery", panel);
            UiFactory.Place(strip, new Vector2(1f, 0f), new Vector2(-20f, 162f), new Vector2(width, 71f));
            for (int i = 0; i < slotImages.Length; i++)
            {
                // Copied so each click handler opens its own slot, not the loop's final index.
                int index = i;
                var slot = UiKit.Panel("Slot" + i, strip, new Color(0.12f, 0.09f, 0.08f, 0.55f));
                slot.sprite = UiKit.RoundedSmall;
                UiFactory.Place(slot.rectTransform, new Vector2(0f, 0.5f),
                    new Vector2(i * (ThumbW + ThumbGap), 0f), new Vector2(ThumbW, ThumbH));
                var button = slot.gameObject.AddComponent<Button>();
                button.targetGraphic = slot;
                button.onClick.AddListener(() =>
                {
                    OpenGalleryItem(index);
                    Deselect();
                });
                var thumb = UiFactory.CreateRect("Thumb", slot.transform).gameObject.AddComponent<RawImage>();
                UiFactory.Stretch(thumb.rectTransform);
                // A 3-unit inset leaves the slot's dark rounded panel showing as a border around
                // the thumbnail.
                thumb.rectTransform.offsetMin = new Vector2(3f, 3f);
                thumb.rectTransform.offsetMax = new Vector2(-3f, -3f);
                thumb.raycastTarget = false;
                slotImages[i] = thumb;
                slotButtons[i] = button;
                slot.gameObject.SetActive(false);
            }
            // Empty-state text, shown by RefreshGallery only while the gallery has no entries.
            galleryEmpty = UiKit.Text("Empty", strip, "Здесь появятся последние снимки", 20,
                new Color(1f, 1f, 1f, 0.6f), TextAnchor.MiddleRight);
            UiFactory.Stretch(galleryEmpty.rectTransform);
            UiKit.Shadow(galleryEmpty, 1.5f, 0.5f);
            // Folder button placed just left of the strip: -20 - 1410 - 12 = -1442 from the right
            // edge.
            UiFactory.Place((RectTransform)SmallButton(panel, "Папка снимков", false, PhotoStorage.OpenFolder).transform,
                new Vector2(1f, 0f), new Vector2(-20f - width - 12f, 166f), new Vector2(200f, 48f));
        }

        /// <summary>
        /// One chip per id in EmoteCatalog.WheelOrder, 140 wide with a 6-unit gap, tinted blue for
        /// dances and peach otherwise. The chips pass no predicate, so RefreshUi never recolors
        /// them and the tint stays.
        /// </summary>
        void BuildEmoteStrip(Transform panel)
        {
            var strip = UiFactory.CreateRect("Emotes", panel);
            UiFactory.Place(strip, new Vector2(0f, 0f), new Vector2(20f, 247f), new Vector2(1500f, 52f));
            int[] order = EmoteCatalog.WheelOrder;
            float x = 0f;
            for (int i = 0; i < order.Length; i++)
            {
                // Captured per iteration so each chip sends its own emote id.
                int id = order[i];
                float width = 140f;
                var chip = Chip(strip, EmoteCatalog.MenuLabel(id), x, -4f, width, () => SendEmote(id), null);
                ((Image)chip.targetGraphic).color = EmoteCatalog.IsDance(id)
                    ? new Color(0.62f, 0.68f, 0.9f, 0.95f)
                    : new Color(1f, 0.85f, 0.72f, 0.95f);
                x += width + 6f;
            }
            emoteStrip = strip.gameObject;
            emoteStrip.SetActive(false);
        }

        /// <summary>
        /// Static label in the bar's top-left coordinate space; sized to chip height so it lines up
        /// with chips on the same y.
        /// </summary>
        void Label(Transform parent, string text, float x, float y, float width)
        {
            UiFactory.Place(UiKit.Text("Label_" + text, parent, text, 20, UiKit.Muted, TextAnchor.MiddleLeft).rectTransform,
                new Vector2(0f, 1f), new Vector2(x, y), new Vector2(width, ChipHeight));
        }

        /// <summary>
        /// Creates a rounded toggle button at (x, y) from the parent's top-left. A click runs the
        /// action, plays the click sound and clears UI selection. Only chips given a predicate are
        /// tracked in chips for recoloring.
        /// </summary>
        Button Chip(Transform parent, string label, float x, float y, float width, Action onClick, Func<bool> selected)
        {
            var button = UiFactory.CreateButton("Chip_" + label, parent, label, () =>
            {
                onClick?.Invoke();
                CozySound.PlayUi("ui_click", 1f);
                Deselect();
            });
            var image = (Image)button.targetGraphic;
            image.sprite = UiKit.RoundedSmall;
            image.type = Image.Type.Sliced;
            image.color = ChipOff;
            var text = button.GetComponentInChildren<Text>();
            text.font = UiKit.Font;
            text.fontSize = 20;
            text.color = UiKit.Ink;
            UiFactory.Place((RectTransform)button.transform, new Vector2(0f, 1f), new Vector2(x, y), new Vector2(width, ChipHeight));
            if (selected != null) chips.Add(new ChipState { Image = image, Selected = selected });
            return button;
        }

        /// <summary>
        /// Places a UiKit slider in the same top-left coordinate space as chips; changed runs on
        /// each value change.
        /// </summary>
        Slider SliderAt(Transform parent, float x, float y, float width, float min, float max, float value, Action<float> changed)
        {
            var slider = UiKit.Slider("Slider", parent, min, max, value, changed);
            UiFactory.Place((RectTransform)slider.transform, new Vector2(0f, 1f), new Vector2(x, y), new Vector2(width, ChipHeight));
            return slider;
        }

        /// <summary>
        /// Text button with a 22-point label whose handler also clears UI selection after acting.
        /// </summary>
        Button SmallButton(Transform parent, string label, bool primary, Action onClick)
        {
            var button = UiKit.Button("Btn_" + label, parent, label, primary, () =>
            {
                onClick?.Invoke();
                Deselect();
            });
            button.GetComponentInChildren<Text>().fontSize = 22;
            return button;
        }

        /// <summary>
        /// Clears the EventSystem's selected object when an EventSystem exists; every button
        /// handler in this class calls it after acting.
        /// </summary>
        static void Deselect()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Only requests the shot; the capture itself starts in the next LateUpdate.
        /// </summary>
        void TakePhotoFromUi()
        {
            TakePhoto();
            Deselect();
        }

        /// <summary>
        /// Hiding also closes the emote strip and the saved toast, so neither is still open on the
        /// next entry. Showing resets the panel to visible, invalidates the overlay cache with -1
        /// sizes and a null frame, then recolors chips and lays out borders at once rather than on
        /// the next LateUpdate.
        /// </summary>
        void ShowUi(bool on)
        {
            if (uiRoot == null) return;
            uiRoot.SetActive(on);
            if (!on)
            {
                emotesOpen = false;
                if (emoteStrip != null) emoteStrip.SetActive(false);
                if (savedToast != null) savedToast.SetActive(false);
                return;
            }
            SetPanelVisible(true);
            lastScreenW = lastScreenH = -1;
            overlayFrame = null;
            RefreshUi();
            UpdateOverlay();
        }

        /// <summary>
        /// The hidden-panel hint shows in the panel's place, and hiding the panel also closes the
        /// emote strip.
        /// </summary>
        void SetPanelVisible(bool on)
        {
            panelVisible = on;
            if (panelRoot != null) panelRoot.SetActive(on);
            if (hiddenHint != null) hiddenHint.SetActive(!on);
            if (!on) SetEmotesOpen(false);
        }

        void SetEmotesOpen(bool on)
        {
            // The strip opens only while the panel is visible, so T with a hidden panel leaves it
            // closed.
            emotesOpen = on && panelVisible;
            if (emoteStrip != null) emoteStrip.SetActive(emotesOpen);
            RefreshUi();
        }

        /// <summary>
        /// Pulls every toggle visual from state: each tracked chip's color from its predicate, the
        /// freeze chip text, blur slider interactivity and grid visibility. Every setter calls it
        /// after changing a field.
        /// </summary>
        void RefreshUi()
        {
            foreach (var chip in chips)
                if (chip.Image != null) chip.Image.color = chip.Selected() ? ChipOn : ChipOff;
            if (freezeLabel != null)
                freezeLabel.text = freeze != null && freeze.Frozen ? "Разморозить позу" : "Заморозить позу";
            if (blurSlider != null) blurSlider.interactable = effects.Focus != PhotoFocus.Off;
            if (gridRoot != null) gridRoot.gameObject.SetActive(grid);
        }

        /// <summary>
        /// Runs every LateUpdate while active. Borders are recomputed only when the screen size or
        /// frame changes: PhotoFrames.Borders gives pixel widths, which become anchor fractions,
        /// e.g. a 96 px left border on a 1920 px screen gives an anchor of 0.05.
        /// </summary>
        void UpdateOverlay()
        {
            // At least 1, so the pixel-to-fraction division below never divides by zero.
            int width = Mathf.Max(1, Screen.width);
            int height = Mathf.Max(1, Screen.height);
            if (width != lastScreenW || height != lastScreenH || overlayFrame != frame)
            {
                lastScreenW = width;
                lastScreenH = height;
                overlayFrame = frame;
                PhotoFrames.Borders(frame, width, height, out int leftPx, out int rightPx, out int topPx, out int bottomPx);
                float left = (float)leftPx / width;
                float right = (float)rightPx / width;
                float top = (float)topPx / height;
                float bottom = (float)bottomPx / height;
                // Left, right, bottom and top strips; each spans the full length of its edge, so
                // the corners overlap.
                SetAnchors(frameImages[0].rectTransform, new Vector2(0f, 0f), new Vector2(left, 1f));
                SetAnchors(frameImages[1].rectTransform, new Vector2(1f - right, 0f), new Vector2(1f, 1f));
                SetAnchors(frameImages[2].rectTransform, new Vector2(0f, 0f), new Vector2(1f, bottom));
                SetAnchors(frameImages[3].rectTransform, new Vector2(0f, 1f - top), new Vector2(1f, 1f));
                Color color = PhotoFrames.ColorOf(frame);
                for (int i = 0; i < 4; i++)
                {
                    frameImages[i].color = color;
                    // Borders are hidden for PhotoFrame.None but keep their anchors.
                    frameImages[i].gameObject.SetActive(frame != PhotoFrame.None);
                }
                // The grid thirds the picture inside the frame.
                SetAnchors(gridRoot, new Vector2(left, bottom), new Vector2(1f - right, 1f - top));
            }

            // Skipped while the panel is hidden, since infoText lives under it; the text is
            // assigned only when it changed.
            if (infoText != null && panelVisible)
            {
                // Values are rounded to whole degrees, e.g. fov 57.5 and roll -12.3 show as 58°
                // and -12°.
                string info = "Зум " + Mathf.RoundToInt(fov) + "° · наклон " + Mathf.RoundToInt(roll) + "°";
                if (freeze != null && freeze.Frozen) info += " · поза заморожена (видно только вам)";
                if (capturing) info += " · сохраняю…";
                if (infoText.text != info) infoText.text = info;
            }
        }

        /// <summary>
        /// Zero offsets make the rect fill exactly the anchor box.
        /// </summary>
        static void SetAnchors(RectTransform rect, Vector2 min, Vector2 max)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Drives timed UI on unscaled time, so it keeps working at zero time scale: the 0.4 s
        /// flash fade and the timeouts of the focus marker and saved toast. Update also calls it
        /// while inactive.
        /// </summary>
        void UpdateEffectsUi()
        {
            if (flash != null && flash.gameObject.activeSelf)
            {
                // t runs from 0 to 1 over 0.4 s; alpha starts at 0.85 and follows OutCubic down,
                // and the flash turns off once t reaches 1.
                float t = (Time.unscaledTime - flashStarted) / 0.4f;
                if (t >= 1f) flash.gameObject.SetActive(false);
                else flash.color = new Color(1f, 1f, 1f, 0.85f * (1f - Ease.OutCubic(t)));
            }
            if (focusMarker != null && focusMarker.gameObject.activeSelf && Time.unscaledTime >= markerUntil)
                focusMarker.gameObject.SetActive(false);
            if (savedToast != null && savedToast.activeSelf && Time.unscaledTime >= savedUntil)
                savedToast.SetActive(false);
        }

        /// <summary>
        /// Restarts the fade at 0.85 alpha and moves the flash to last sibling so it draws over the
        /// rest of the photo UI.
        /// </summary>
        void Flash()
        {
            if (flash == null) return;
            flashStarted = Time.unscaledTime;
            flash.color = new Color(1f, 1f, 1f, 0.85f);
            flash.gameObject.SetActive(true);
            flash.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Moves the marker to the clicked point and keeps it shown for 0.8 s.
        /// </summary>
        void ShowFocusMarker(Vector2 screenPoint)
        {
            if (focusMarker == null) return;
            focusMarker.rectTransform.position = new Vector3(screenPoint.x, screenPoint.y, 0f);
            focusMarker.gameObject.SetActive(true);
            markerUntil = Time.unscaledTime + 0.8f;
        }

        /// <summary>
        /// Success keeps the toast 5 s and shows the folder button; failure keeps it 4 s without
        /// the button. It is raised above its siblings each time.
        /// </summary>
        void ShowSaved(bool ok, string text)
        {
            if (savedToast == null) return;
            savedText.text = text;
            savedFolderButton.SetActive(ok);
            savedToast.SetActive(true);
            savedToast.transform.SetAsLastSibling();
            savedUntil = Time.unscaledTime + (ok ? 5f : 4f);
        }

        // MARK: Nameplates

        // The nameplates live on a HUD canvas that photo mode hides; to keep them in the
        // shot they move to our own canvas and go back on exit.
        void SetNamesVisible(bool on)
        {
            // A second call while moved returns early, because nameParent is already set.
            if (on)
            {
                if (nameParent != null) return;
                // Found once and cached; if no container exists, nothing moves and the names stay
                // out of the shot.
                if (nameRoot == null) nameRoot = FindNameplates();
                if (nameRoot == null)
                {
                    Debug.Log("[Cozy] photo: таблички имён не найдены");
                    return;
                }
                nameParent = nameRoot.parent;
                // Parent and sibling index are saved so the container goes back to the same place
                // among its siblings.
                nameIndex = nameRoot.GetSiblingIndex();
                // worldPositionStays false keeps its local position, rotation and scale under the
                // new canvas.
                nameRoot.SetParent(namesCanvas.transform, false);
                return;
            }
            // Restores only when this component moved the container.
            if (nameRoot == null || nameParent == null) return;
            nameRoot.SetParent(nameParent, false);
            nameRoot.SetSiblingIndex(nameIndex);
            nameParent = null;
        }

        /// <summary>
        /// Looks for a child named Nameplates under the first NameplateOverlay found, inactive
        /// children included; null if either is missing.
        /// </summary>
        static Transform FindNameplates()
        {
            var overlay = FindAnyObjectByType<NameplateOverlay>();
            if (overlay == null) return null;
            foreach (var rect in overlay.GetComponentsInChildren<RectTransform>(true))
                if (rect.name == "Nameplates") return rect;
            return null;
        }

        // MARK: Gallery

        IEnumerator LoadGallery()
        {
            // A fresh load number makes any thumbnail loop from an earlier load stop at its next
            // step.
            int ticket = ++galleryLoad;
            // Rebuilds the list from the newest paths on disk, reusing entries whose path matches,
            // so re-entering only loads thumbnails not already held.
            var latest = PhotoStorage.Latest(GallerySize);
            var items = new List<GalleryItem>();
            foreach (string path in latest)
            {
                GalleryItem known = null;
                foreach (var item in gallery)
                {
                    if (item.Path == path)
                    {
                        known = item;
                        break;
                    }
                }
                items.Add(known ?? new GalleryItem { Path = path });
            }
            // Thumbnails of entries dropped from the newest set are destroyed; Contains compares
            // by reference, which works because kept entries are the same objects.
            foreach (var item in gallery)
                if (!items.Contains(item) && item.Thumb != null) Destroy(item.Thumb);
            gallery.Clear();
            gallery.AddRange(items);
            RefreshGallery();
            // Slots show at once, blank where a thumbnail is missing, and fill in as the loop
            // below loads them.
            yield return LoadMissingThumbs(ticket);
        }

        // One thumbnail per frame; a newer load or leaving photo mode stops it.
        IEnumerator LoadMissingThumbs(int ticket)
        {
            // A snapshot of entries without thumbnails, since gallery can change between frames.
            var missing = new List<GalleryItem>();
            foreach (var item in gallery)
                if (item.Thumb == null) missing.Add(item);

            foreach (var item in missing)
            {
                // Waits a frame before each item, so at most one thumbnail is read or generated
                // per frame.
                yield return null;
                if (ticket != galleryLoad || !active) break;
                // A shot taken meanwhile can push an entry out, or a newer load can have filled
                // it; both are skipped.
                if (!gallery.Contains(item) || item.Thumb != null) continue;
                string thumbPath = PhotoStorage.ThumbPathFor(item.Path);
                var texture = PhotoCapture.LoadThumb(thumbPath);
                // With no loadable cached thumbnail, one is built from the photo itself, given the
                // cache path as well.
                if (texture == null) texture = PhotoCapture.MakeThumbFromFile(item.Path, thumbPath);
                // The entry may have left the gallery during the load; its texture then has no
                // owner and is destroyed.
                if (!gallery.Contains(item))
                {
                    if (texture != null) Destroy(texture);
                }
                else
                {
                    item.Thumb = texture;
                    RefreshGallery();
                }
            }
        }

        /// <summary>
        /// Puts the newest photo first and removes entries past twelve from the end, destroying
        /// their thumbnails; with 12 entries, a new shot makes 13 and the oldest goes.
        /// </summary>
        void AddToGallery(string path, Texture2D thumb)
        {
            gallery.Insert(0, new GalleryItem { Path = path, Thumb = thumb });
            while (gallery.Count > GallerySize)
            {
                var last = gallery[gallery.Count - 1];
                if (last.Thumb != null) Destroy(last.Thumb);
                gallery.RemoveAt(gallery.Count - 1);
            }
            RefreshGallery();
        }

        /// <summary>
        /// Shows one slot per entry and hides the rest.
        /// </summary>
        void RefreshGallery()
        {
            for (int i = 0; i < slotImages.Length; i++)
            {
                bool filled = i < gallery.Count;
                slotButtons[i].gameObject.SetActive(filled);
                if (!filled) continue;
                slotImages[i].texture = gallery[i].Thumb;
                // A slot whose thumbnail has not loaded stays clickable but shows a transparent
                // image over its dark panel.
                slotImages[i].color = gallery[i].Thumb != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            }
            if (galleryEmpty != null) galleryEmpty.gameObject.SetActive(gallery.Count == 0);
        }

        /// <summary>
        /// Out-of-range indexes are ignored; otherwise the file opens through PhotoStorage.
        /// </summary>
        void OpenGalleryItem(int index)
        {
            if (index < 0 || index >= gallery.Count) return;
            Debug.Log("[Cozy] photo: open " + gallery[index].Path);
            PhotoStorage.OpenFile(gallery[index].Path);
        }

        /// <summary>
        /// Destroys every held thumbnail texture and empties the list.
        /// </summary>
        void ClearGallery()
        {
            foreach (var item in gallery)
                if (item.Thumb != null) Destroy(item.Thumb);
            gallery.Clear();
        }

        // MARK: Pause menu

        // Adds a "Photo mode" button to the pause card as its third row, pushing the
        // rows below it down one step.
        public static void AddPauseButton(RectTransform card, Action closePause)
        {
            // Does nothing without a card.
            if (card == null) return;
            var rows = new List<RectTransform>();
            // Collects rows named Pause_0Wrap, Pause_1Wrap and so on, up to 16, stopping at the
            // first gap. Their appear animations are finished so anchoredPosition holds each row's
            // resting place before it is read.
            for (int i = 0; i < 16; i++)
            {
                var row = card.Find("Pause_" + i + "Wrap") as RectTransform;
                if (row == null) break;
                var appear = row.GetComponent<UiAppear>();
                if (appear != null) appear.Finish();
                rows.Add(row);
            }

            // Row spacing comes from the first two rows, falling back to 98 with fewer than two
            // rows or a gap under 40; rows at y -20 and -118 give 98.
            float step = rows.Count >= 2 ? Mathf.Abs(rows[1].anchoredPosition.y - rows[0].anchoredPosition.y) : 98f;
            if (step < 40f) step = 98f;
            Vector2 size = rows.Count > 0 ? rows[0].sizeDelta : new Vector2(460f, 80f);
            Vector2 at;
            // With three or more rows the new button takes row 2's place and rows from 2 onward
            // move down one step, e.g. -216 to -314; their appear animations are rebased to the
            // new place and delayed 0.05 s more.
            if (rows.Count > 2)
            {
                at = rows[2].anchoredPosition;
                for (int i = 2; i < rows.Count; i++)
                {
                    rows[i].anchoredPosition += new Vector2(0f, -step);
                    var appear = rows[i].GetComponent<UiAppear>();
                    if (appear != null)
                    {
                        appear.Rebase(rows[i].anchoredPosition);
                        appear.delay += 0.05f;
                    }
                }
            }
            else
            {
                // Otherwise the button goes one step below the last row, or at y -176 on a card
                // with no rows.
                at = rows.Count > 0 ? rows[rows.Count - 1].anchoredPosition + new Vector2(0f, -step) : new Vector2(0f, -176f);
            }
            // The card grows by one step to fit the extra row.
            card.sizeDelta += new Vector2(0f, step);

            // A click closes the pause menu first, then enters through the live Instance, if there
            // is one.
            var button = UiKit.Button("Pause_Photo", card, "Фоторежим", false, () =>
            {
                closePause?.Invoke();
                if (Instance != null) Instance.EnterFromUi();
                Deselect();
            });
            // The button sits in a wrap rect sized like the existing rows, and the wrap gets its
            // own appear animation.
            var wrap = UiFactory.CreateRect("Pause_PhotoWrap", card);
            UiFactory.Place(wrap, new Vector2(0.5f, 1f), at, size);
            button.transform.SetParent(wrap, false);
            UiFactory.Stretch((RectTransform)button.transform);
            UiKit.Appear(wrap.gameObject, 0.16f, new Vector2(0f, -18f), 1f, 0.45f);
        }

        // MARK: Enter / exit

        ConnectScreen FindScreen()
        {
            // Cached once found.
            if (screen == null) screen = FindAnyObjectByType<ConnectScreen>();
            return screen;
        }

        /// <summary>
        /// Tries to enter and shows the refusal reason as a 3 s toast when there is one.
        /// </summary>
        public void EnterFromUi()
        {
            if (!TryEnter(out string reason) && gameToast != null && !string.IsNullOrEmpty(reason))
                gameToast.Show(reason, 3f);
        }

        /// <summary>
        /// Returns null when entry is allowed, otherwise the message to show. Checks run in order
        /// and the first failure wins: already open, no spawned local avatar or no live connection,
        /// menu visible, furniture editing, a modal, the emote wheel or pair menu, the appearance
        /// window, a card match, and no camera. The last check also caches rig and cam for Enter.
        /// </summary>
        public string CanEnter()
        {
            if (active) return "Фоторежим уже открыт";
            var avatar = PlayerAvatar.Local;
            if (avatar == null || !avatar.IsSpawned || connection == null
                || connection.State != ClientConnectionState.Connected)
                return "Фоторежим — только в квартире";
            var connectScreen = FindScreen();
            if (connectScreen != null && connectScreen.MenuVisible) return "Фоторежим — только в квартире";
            if (FurnitureEditor.IsEditing) return "Сначала закончите «Обустроить»";
            if (UiFactory.ModalOpen) return "Сначала закройте окно";
            if (EmoteWheel.IsOpen || PairActionUi.MenuOpen) return "Сначала закройте меню";
            if (connectScreen != null && connectScreen.Appearance != null && connectScreen.Appearance.Visible)
                return "Сначала закройте «Внешность»";
            if (InDurakMatch()) return "Во время партии в дурака фоторежим недоступен";
            if (FindCamera() == null) return "Нет камеры";
            return null;
        }

        /// <summary>
        /// Logs the refusal and returns false, or enters and returns true.
        /// </summary>
        public bool TryEnter(out string reason)
        {
            reason = CanEnter();
            if (reason != null)
            {
                Debug.Log("[Cozy] photo: enter refused — " + reason);
                return false;
            }
            Enter();
            return true;
        }

        /// <summary>
        /// Prefers the Camera on the third-person rig and falls back to Camera.main; rig and cam
        /// stay cached for Enter and Exit.
        /// </summary>
        Camera FindCamera()
        {
            if (rig == null) rig = FindAnyObjectByType<ThirdPersonCamera>();
            if (rig != null) cam = rig.GetComponent<Camera>();
            if (cam == null) cam = UnityEngine.Camera.main;
            return cam;
        }

        /// <summary>
        /// True while a card-table seat camera is active, or while the local client sits at a table
        /// in the Playing phase; without a running network client only the seat camera counts.
        /// </summary>
        static bool InDurakMatch()
        {
            if (DurakSeatCamera.AnyActive) return true;
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsClient) return false;
            var table = DurakTable.ForParticipant(network.LocalClientId);
            return table != null && table.State.Value.PhaseValue == DurakTablePhase.Playing;
        }

        /// <summary>
        /// Runs only after CanEnter passed, so cam is set. The rig is disabled before the camera
        /// state is read, so it does not move the camera again.
        /// </summary>
        void Enter()
        {
            FindCamera();
            active = true;
            savedRigEnabled = rig != null && rig.enabled;
            if (rig != null) rig.enabled = false;
            savedPos = cam.transform.position;
            savedRot = cam.transform.rotation;
            savedFov = cam.fieldOfView;
            savedNear = cam.nearClipPlane;
            camData = cam.GetUniversalAdditionalCameraData();
            savedPost = camData != null && camData.renderPostProcessing;
            // With a camera near clip of 0.3, the plane becomes 0.05.
            cam.nearClipPlane = Mathf.Min(savedNear, NearClip);

            var euler = cam.transform.eulerAngles;
            yaw = euler.y;
            // Euler x arrives in 0–360; DeltaAngle maps it to -180–180 before clamping, so a
            // camera looking 10° up (x = 350) starts at pitch -10 instead of 89.
            pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, euler.x), -89f, 89f);
            roll = 0f;
            // A saved fov of 90 starts at 80 here, while Exit still restores 90.
            fov = Mathf.Clamp(savedFov, MinFov, MaxFov);
            position = cam.transform.position;
            // Pose at entry, restored by ResetCamera.
            startPos = position;
            startYaw = yaw;
            startPitch = pitch;
            startFov = fov;
            looking = false;
            // Drops any request left from the last session so entering does not fire a shot.
            shotRequested = false;

            // Effects are marked dirty so the first LateUpdate applies them even with no changes.
            effects.Begin();
            effectsDirty = true;
            // Hides game canvases (and moves nameplates when names are on), sets the modal flag,
            // shows the photo UI, then starts loading the gallery.
            HideHud();
            UiFactory.SetModal(this, true);
            ShowUi(true);
            StartCoroutine(LoadGallery());
            CozySound.PlayUi("ui_open", 1f);
            Debug.Log("[Cozy] photo mode on (fov " + fov.ToString("0") + ", rig " + (savedRigEnabled ? "on" : "off") + ")");
        }

        /// <summary>
        /// Does nothing unless active, so disconnect, destroy and key handlers can all call it.
        /// </summary>
        public void Exit()
        {
            if (!active) return;
            active = false;
            shotRequested = false;
            // The pose is unfrozen, the cursor released and effects turned off before the camera
            // is restored.
            if (freeze != null) freeze.SetFrozen(false);
            SetLooking(false);
            effects.SetEnabled(false);
            if (cam != null)
            {
                // Post-processing flag, fov, near clip and pose go back to the values saved in
                // Enter.
                if (camData != null) camData.renderPostProcessing = savedPost;
                cam.fieldOfView = savedFov;
                cam.nearClipPlane = savedNear;
                cam.transform.SetPositionAndRotation(savedPos, savedRot);
            }
            // Restoring the HUD also returns nameplates to their original parent.
            ShowHud();
            UiFactory.SetModal(this, false);
            ShowUi(false);
            var connectScreen = FindScreen();
            bool menuVisible = connectScreen != null && connectScreen.MenuVisible;
            // The rig comes back only if it was enabled at entry and the menu is not showing.
            if (rig != null && savedRigEnabled && !menuVisible) rig.enabled = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            CozySound.PlayUi("ui_close", 1f);
            Debug.Log("[Cozy] photo mode off");
        }

        // Null while photo mode may stay open; otherwise the reason to close it
        // (empty when there is nothing to tell the player).
        string StillAllowed()
        {
            // A lost avatar, connection or camera, or a visible menu, close photo mode silently; a
            // card match starting closes it with a message.
            var avatar = PlayerAvatar.Local;
            if (avatar == null || !avatar.IsSpawned || connection == null
                || connection.State != ClientConnectionState.Connected)
                return string.Empty;
            var connectScreen = FindScreen();
            if (connectScreen != null && connectScreen.MenuVisible) return string.Empty;
            if (cam == null) return string.Empty;
            if (InDurakMatch()) return "Началась партия — фоторежим закрыт";
            return null;
        }

        // MARK: HUD

        void HideHud()
        {
            // A fresh list, so ShowHud re-enables only what this session disabled.
            hiddenCanvases.Clear();
            HideNewCanvases();
            // Nameplates move to the photo names canvas only when names are on.
            if (names) SetNamesVisible(true);
        }

        // Canvases that appear while photo mode is open are caught by a periodic rescan.
        void HideNewCanvases()
        {
            // Schedules the next rescan 0.5 s ahead; Update calls this again once that time
            // passes.
            nextCanvasScan = Time.unscaledTime + 0.5f;
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Only enabled root canvases outside world space are turned off, and never photo
                // mode's own; canvases already off are skipped, so ShowHud will not turn them on.
                if (canvas == null || !canvas.enabled || !canvas.isRootCanvas
                    || canvas.renderMode == RenderMode.WorldSpace || IsOwnCanvas(canvas)) continue;
                canvas.enabled = false;
                hiddenCanvases.Add(canvas);
            }
        }

        /// <summary>
        /// Nameplates go back first, then each listed canvas is re-enabled unless it was destroyed
        /// meanwhile.
        /// </summary>
        void ShowHud()
        {
            SetNamesVisible(false);
            foreach (var canvas in hiddenCanvases)
                if (canvas != null) canvas.enabled = true;
            hiddenCanvases.Clear();
        }

        // MARK: Input

        void Update()
        {
            var keyboard = Keyboard.current;
            // While inactive only the P shortcut is checked, ignored while typing or without a
            // local avatar, and timed UI keeps running.
            if (!active)
            {
                if (keyboard != null && keyboard.pKey.wasPressedThisFrame && !UiFactory.IsTyping()
                    && PlayerAvatar.Local != null)
                    EnterFromUi();
                UpdateEffectsUi();
                return;
            }

            // Confirms each frame that photo mode may stay open; a non-null reason exits, and only
            // a non-empty one is shown.
            string reason = StillAllowed();
            if (reason != null)
            {
                Exit();
                if (reason.Length > 0 && gameToast != null) gameToast.Show(reason, 3f);
                return;
            }

            // Catches canvases that appeared since the last scan.
            if (Time.unscaledTime >= nextCanvasScan) HideNewCanvases();
            UpdateEffectsUi();
            if (keyboard == null) return;

            // Escape first closes the emote strip, and only a further press exits; the key is
            // consumed either way.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                UiFactory.ConsumeEscape();
                if (emotesOpen)
                {
                    SetEmotesOpen(false);
                    return;
                }
                Exit();
                return;
            }
            // P toggles photo mode off, as it turned it on.
            if (keyboard.pKey.wasPressedThisFrame)
            {
                Exit();
                return;
            }
            if (keyboard.hKey.wasPressedThisFrame) SetPanelVisible(!panelVisible);
            if (keyboard.tKey.wasPressedThisFrame) SetEmotesOpen(!emotesOpen);
            if (keyboard.rKey.wasPressedThisFrame) ResetCamera();
            if (keyboard.spaceKey.wasPressedThisFrame) TakePhoto();

            // Left click sets focus at the pointer only in click-focus mode and only off UI, so
            // clicking bar buttons does not refocus.
            var mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && effects.Focus == PhotoFocus.Click && !PointerOverUi())
                FocusAt(mouse.position.ReadValue(), true);
        }

        /// <summary>
        /// Camera movement happens here after Update. The steps run in order — focus, effects,
        /// overlay — and a requested capture starts last, so the shot sees this frame's camera
        /// pose.
        /// </summary>
        void LateUpdate()
        {
            if (!active || cam == null) return;
            var avatar = PlayerAvatar.Local;
            if (avatar == null) return;

            // Unscaled delta capped at 0.1 s, so a long frame cannot jump the camera; at base
            // speed one frame moves at most 0.16.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            bool overUi = PointerOverUi();

            // Looking needs the right button held, the app focused, and either looking already or
            // the pointer off UI; once started over the scene it continues across UI.
            SetLooking(mouse != null && mouse.rightButton.isPressed && (looking || !overUi) && Application.isFocused);
            if (looking)
            {
                var delta = mouse.delta.ReadValue();
                if (GameSettings.InvertY) delta.y = -delta.y;
                // Uses the rig's sensitivity when a rig exists, else the base setting; the zoom
                // factor scales it from 0.35 at fov 20 to 1 at fov 80, e.g. 0.675 at fov 50.
                float sensitivity = rig != null ? rig.sensitivity : GameSettings.BaseCameraSensitivity;
                // Slower look when zoomed in.
                sensitivity *= Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(MinFov, MaxFov, fov));
                // Yaw wraps into 0–360 and pitch stops at ±89, so the view never flips over the
                // pole.
                yaw = Mathf.Repeat(yaw + delta.x * sensitivity, 360f);
                pitch = Mathf.Clamp(pitch - delta.y * sensitivity, -89f, 89f);
            }

            if (mouse != null && !overUi)
            {
                // Each scroll event moves fov one FovStep whatever its size; scrolling up narrows
                // the view, e.g. 60 to 57.5.
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                    fov = Mathf.Clamp(fov - Mathf.Sign(scroll) * FovStep, MinFov, MaxFov);
            }

            if (keyboard != null)
            {
                // Z tilts one way and C the other; holding both cancels out.
                if (keyboard.zKey.isPressed) roll = Mathf.Clamp(roll + RollSpeed * dt, -MaxRoll, MaxRoll);
                if (keyboard.cKey.isPressed) roll = Mathf.Clamp(roll - RollSpeed * dt, -MaxRoll, MaxRoll);

                var input = Vector3.zero;
                if (keyboard.wKey.isPressed) input.z++;
                if (keyboard.sKey.isPressed) input.z--;
                if (keyboard.dKey.isPressed) input.x++;
                if (keyboard.aKey.isPressed) input.x--;
                if (keyboard.eKey.isPressed) input.y++;
                if (keyboard.qKey.isPressed) input.y--;
                if (input != Vector3.zero)
                {
                    float speed = MoveSpeed;
                    if (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) speed *= FastFactor;
                    if (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) speed *= SlowFactor;
                    // WASD moves along the view including pitch, so W while looking down descends;
                    // E/Q move along world up. A pair like W+D has length √2 and is normalized, so
                    // combined keys move no faster.
                    var move = Quaternion.Euler(pitch, yaw, 0f) * new Vector3(input.x, 0f, input.z) + Vector3.up * input.y;
                    if (move.sqrMagnitude > 1f) move.Normalize();
                    // PhotoCameraBounds.Move gets the current and wanted positions plus the avatar
                    // and returns where the camera ends up.
                    position = PhotoCameraBounds.Move(position, position + move * speed * dt, avatar);
                }
            }

            ApplyCamera();

            // Center focus eases toward the depth at screen center, closing 1 − e^(−10·dt) of the
            // gap each frame, about 15% at 60 fps; changes under 0.001 are dropped so effects are
            // not reapplied every frame.
            if (effects.Focus == PhotoFocus.Center)
            {
                float target = FocusDistanceAt(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
                float distance = Mathf.Lerp(effects.FocusDistance, target, 1f - Mathf.Exp(-10f * dt));
                if (Mathf.Abs(distance - effects.FocusDistance) > 0.001f)
                {
                    effects.FocusDistance = distance;
                    effectsDirty = true;
                }
            }
            // Applies all of this frame's effect changes in one call.
            if (effectsDirty) ApplyEffects();
            UpdateOverlay();

            // The request clears before the coroutine starts, so one request makes one capture.
            if (shotRequested)
            {
                shotRequested = false;
                StartCoroutine(Capture());
            }
        }

        /// <summary>
        /// Writes the free pose and fov to the camera, with roll as the rotation's z angle.
        /// </summary>
        void ApplyCamera()
        {
            cam.transform.SetPositionAndRotation(position, Quaternion.Euler(pitch, yaw, roll));
            cam.fieldOfView = fov;
        }

        /// <summary>
        /// Locks and hides the cursor while looking and releases it otherwise; the early return
        /// leaves the cursor untouched when the state does not change.
        /// </summary>
        void SetLooking(bool on)
        {
            if (looking == on) return;
            looking = on;
            Cursor.lockState = on ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !on;
        }

        /// <summary>
        /// False when there is no EventSystem.
        /// </summary>
        static bool PointerOverUi()
        {
            var eventSystem = EventSystem.current;
            return eventSystem != null && eventSystem.IsPointerOverGameObject();
        }

        /// <summary>
        /// Returns to the pose at entry with level roll; while inactive it has no visible effect,
        /// since Enter sets all of these again.
        /// </summary>
        public void ResetCamera()
        {
            position = startPos;
            yaw = startYaw;
            pitch = startPitch;
            roll = 0f;
            fov = startFov;
            if (active) ApplyCamera();
        }

        // MARK: Effects

        void ApplyEffects()
        {
            // The flag clears first, then the current settings are pushed to the effects.
            effectsDirty = false;
            effects.Apply();
            bool any = effects.AnyActive;
            // Effects run only while active and when any is set; camera post-processing is on if
            // it was on at entry or any effect needs it.
            effects.SetEnabled(active & any);
            if (camData != null && active) camData.renderPostProcessing = savedPost | any;
        }

        /// <summary>
        /// Casts up to 60 units, skipping triggers and masked layers, and returns the hit's depth
        /// along the camera's forward axis, not the ray length, floored at 0.1; a hit 4 ahead and 3
        /// to the side gives 4. With no hit it returns 10.
        /// </summary>
        float FocusDistanceAt(Vector2 screenPoint)
        {
            if (Physics.Raycast(cam.ScreenPointToRay(screenPoint), out RaycastHit hit, 60f, FocusMask, QueryTriggerInteraction.Ignore))
                return Mathf.Max(0.1f, Vector3.Dot(hit.point - cam.transform.position, cam.transform.forward));
            return 10f;
        }

        /// <summary>
        /// Sets the focus depth at a screen point, marks effects dirty and optionally shows the
        /// marker there.
        /// </summary>
        void FocusAt(Vector2 screenPoint, bool showMarker)
        {
            effects.FocusDistance = FocusDistanceAt(screenPoint);
            effectsDirty = true;
            if (showMarker) ShowFocusMarker(screenPoint);
        }

        // MARK: Pose

        void SendEmote(int emoteId)
        {
            var avatar = PlayerAvatar.Local;
            // Needs a spawned local avatar and a valid emote id.
            if (avatar == null || !avatar.IsSpawned || !EmoteCatalog.IsValid(emoteId)) return;
            // At most one emote request per 0.25 s of unscaled time.
            if (Time.unscaledTime - lastEmote < 0.25f) return;
            lastEmote = Time.unscaledTime;
            // A frozen pose is released first so the emote can play.
            if (freeze.Frozen) SetFrozen(false);
            // The request goes to the server through the avatar's RPC with default params.
            avatar.RequestEmoteRpc(emoteId, default(RpcParams));
        }

        /// <summary>
        /// Also refreshes the freeze chip's color and text; freeze must exist, so Build must have
        /// run.
        /// </summary>
        public void SetFrozen(bool on)
        {
            freeze.SetFrozen(on);
            RefreshUi();
        }

        // MARK: Settings

        public void DebugMove(Vector3 delta)
        {
            // Moves through the same bounds as flying, and only while active.
            if (!active) return;
            var avatar = PlayerAvatar.Local;
            position = PhotoCameraBounds.Move(position, position + delta, avatar);
            ApplyCamera();
        }

        /// <summary>
        /// Clamped to the zoom range, e.g. SetFov(100) gives 80; applied at once when active.
        /// </summary>
        public void SetFov(float value)
        {
            fov = Mathf.Clamp(value, MinFov, MaxFov);
            if (active) ApplyCamera();
        }

        public void SetRoll(float value)
        {
            roll = Mathf.Clamp(value, -MaxRoll, MaxRoll);
            if (active) ApplyCamera();
        }

        public void SetFilter(PhotoFilter filter)
        {
            effects.Filter = filter;
            effectsDirty = true;
            RefreshUi();
        }

        public void SetFocus(PhotoFocus focus)
        {
            effects.Focus = focus;
            effectsDirty = true;
            RefreshUi();
        }

        /// <summary>
        /// UpdateOverlay notices the change through overlayFrame on its next call.
        /// </summary>
        public void SetFrame(PhotoFrame value)
        {
            frame = value;
            RefreshUi();
        }

        /// <summary>
        /// Clamped to 1 or 2, e.g. 3 becomes 2; the value is passed to PhotoCapture.Render as the
        /// render scale.
        /// </summary>
        public void SetScale(int value)
        {
            scale = Mathf.Clamp(value, 1, 2);
            RefreshUi();
        }

        public void SetGrid(bool on)
        {
            grid = on;
            RefreshUi();
        }

        /// <summary>
        /// While inactive only the flag changes; HideHud applies it on the next entry.
        /// </summary>
        public void SetNames(bool on)
        {
            names = on;
            if (active) SetNamesVisible(on);
            RefreshUi();
        }

        // MARK: Capture

        // The shot is taken in LateUpdate, after the camera has been placed for the frame.
        public void TakePhoto()
        {
            // Ignored when inactive or while a capture is still saving; several presses in one
            // frame make a single request.
            if (!active || capturing) return;
            shotRequested = true;
        }

        IEnumerator Capture()
        {
            // Keeps a second capture from starting before the first finishes.
            if (capturing) yield break;
            capturing = true;
            LastError = null;

            // Renders now, in LateUpdate after ApplyCamera; the shutter sound and flash follow
            // whether or not it succeeded.
            bool rendered = PhotoCapture.Render(cam, scale, out byte[] pixels, out int width, out int height, out string renderError);
            CozySound.PlayUi("camera_shutter", 1f);
            Flash();
            if (!rendered)
            {
                capturing = false;
                // Falls back to a fixed message when the render gives no error text.
                LastError = renderError ?? "рендер не удался";
                Debug.LogWarning("[Cozy] photo: render failed: " + LastError);
                ShowSaved(false, "Не удалось сделать снимок");
                yield break;
            }

            // The file path is derived from the local time of the capture.
            string path = PhotoStorage.NewPhotoPath(DateTime.Now);
            // Encoding and writing run on a task; the coroutine polls each frame until it
            // completes, so the game keeps running during the save.
            Task<PhotoSaveResult> task = PhotoCapture.SaveAsync(pixels, width, height, frame, path, PhotoStorage.ThumbPathFor(path));
            // Drops this method's reference to the pixel buffer once it has been handed to the
            // task.
            pixels = null;
            while (!task.IsCompleted) yield return null;

            PhotoSaveResult result;
            // A faulted task or a null result becomes an error result carrying the path and the
            // innermost exception message.
            if (!task.IsFaulted && task.Result != null)
            {
                result = task.Result;
            }
            else
            {
                result = new PhotoSaveResult();
                result.Path = path;
                result.Error = task.Exception != null ? task.Exception.GetBaseException().Message : "ошибка записи";
            }
            // capturing clears before reporting, so a new shot can be requested even after a
            // failed save.
            capturing = false;

            if (!string.IsNullOrEmpty(result.Error))
            {
                LastError = result.Error;
                Debug.LogWarning("[Cozy] photo: save failed " + path + ": " + result.Error);
                ShowSaved(false, "Не удалось сохранить снимок");
                yield break;
            }

            // Success updates the counters and the last path and size.
            SavedCount++;
            LastSavedPath = path;
            LastSavedBytes = result.Bytes;
            Debug.Log("[Cozy] photo saved " + path + " " + result.Width + "x" + result.Height + " " + result.Bytes + " bytes");
            // The thumbnail texture is built from the raw thumb data in the result and handed to
            // the gallery, which then owns it.
            AddToGallery(path, PhotoCapture.TextureFromRaw(result.Thumb, result.ThumbWidth, result.ThumbHeight));
            ShowSaved(true, "Снимок сохранён");
        }
    }
}
