/*
 * Runs the home-furnishing mode. It shows a panel with room tabs and a paged inventory list where
 * instances are stacked by catalog id, draws an optional grid mesh over the floor, and moves a
 * ghost copy of a piece that follows the mouse. Show checks ownership, reads the floor bounds,
 * switches the camera rig and fetches the inventory. Update then either picks a placed piece with
 * a raycast, or moves an existing ghost by snapping, rotating, checking and tinting it. A click
 * sends a move, remove or place RPC and sets waitingReply. The static result events, subscribed in
 * Build and unsubscribed in OnDestroy, clear the wait, end the carry and refresh the list.
 */
using System;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// The furnishing UI. Server-authoritative by design: every move, placement or removal is a
    /// request, the ghost is tinted locally from the same placement check, and the server is the
    /// only thing that can say "no".
    ///
    /// Inventory layout: catalog names grouped by room tab, 7 rows per page of server inventory
    /// with ×N stack counts, prev/next paging.
    /// </summary>
    public sealed class FurnitureEditor : MonoBehaviour
    {
        /// <summary>
        /// Static so code outside this component can ask whether furnishing mode is open. Show sets
        /// it true; Hide and OnDestroy set it false.
        /// </summary>
        public static bool IsEditing { get; private set; }
        /// <summary>
        /// False until Build has created the panel. Update and the inventory callback both bail out
        /// on it, so replies that arrive after closing are ignored.
        /// </summary>
        public bool Active => panel != null && panel.activeSelf;
        public bool GridEnabled => gridOn;

        // ========== UI ==========

        private readonly List<GameObject> listButtons = new List<GameObject>();
        /// <summary>
        /// One entry per catalog id, sorted by GroupInventory. visibleGroups is the subset for the
        /// current tab and is rebuilt on every render.
        /// </summary>
        private readonly List<InventoryGroup> inventoryGroups = new List<InventoryGroup>();
        private readonly List<InventoryGroup> visibleGroups = new List<InventoryGroup>();

        // Room filter tabs + paging keep the list short however much the home holds.
        private static readonly string[] TabRooms = { null, "living", "kitchen", "bedroom", "bathroom", "decor" };
        /// <summary>
        /// Together these size the list area: 7 × 42 = 294 px tall.
        /// </summary>
        private const int RowsPerPage = 7;
        private const float RowStep = 42f;
        private int tabIndex;
        private int page;
        /// <summary>
        /// When non-null, this message replaces the whole list and the pager is forced to a single
        /// page.
        /// </summary>
        private string inventoryMessage;
        /// <summary>
        /// Increases on every RefreshInventory. A reply whose captured number no longer matches is
        /// dropped, so a slow older reply cannot overwrite a newer list.
        /// </summary>
        private int inventoryRequest;
        /// <summary>
        /// Sized to match the six TabRooms entries.
        /// </summary>
        private readonly Image[] tabImages = new Image[6];
        private readonly Text[] tabLabels = new Text[6];
        private Text inventoryTitle;
        private Text pageText;
        private Button prevPageButton;
        private Button nextPageButton;
        private static readonly Color TabIdleColor = new Color(0.46f, 0.35f, 0.29f, 1f);
        private static readonly Color TabEmptyColor = new Color(0.30f, 0.25f, 0.22f, 1f);
        private BackendClient backend;
        private Toast toast;
        private GameObject panel;
        private Text hintText;
        private Text statusText;
        private Text gridButtonLabel;
        private RectTransform listRoot;
        /// <summary>
        /// Also selects the snap step through SnapStep: 0.25 m when on, 0.05 m when off.
        /// </summary>
        private bool gridOn;

        /// <summary>
        /// Metres for the position snap with the grid off. GridStep serves both as the snap with
        /// the grid on and as the line spacing of the overlay, so the ghost lands on drawn lines.
        /// </summary>
        public const float FineSnap = 0.05f;
        public const float GridStep = 0.25f;
        public const float FineYawStep = 15f;
        public const float CoarseYawStep = 90f;
        /// <summary>
        /// Measured in unscaled seconds from BeginWait; after this a pending request stops blocking
        /// input.
        /// </summary>
        private const float ReplyTimeoutSeconds = 6f;
        private const float GridLineWidth = 0.012f;
        /// <summary>
        /// Lift of the grid lines above the floor's top face.
        /// </summary>
        private const float GridHeight = 0.025f;
        /// <summary>
        /// StartPlacing loads PrefabFolder + "Furniture_" + catalog id through Resources.
        /// </summary>
        private const string PrefabFolder = "RalteVio/Furniture/";

        // ========== Carrying ==========

        private PlacedFurniture carrying;          // Placed piece being moved.
        private InventoryItemDto placing;          // From inventory.
        private GameObject ghost;
        private float ghostYaw;
        private Vector3 ghostPos;
        /// <summary>
        /// The carried piece's own renderers, switched off while its ghost stands in for it and
        /// switched back on by CancelCarry.
        /// </summary>
        private Renderer[] hiddenRenderers;
        private BoxCollider ghostBox;              // Footprint child first, then the piece's own box.
        /// <summary>
        /// Scale, footprint and flatness are passed to ValidatePlacement. They come from the live
        /// piece when moving and from the prefab when placing.
        /// </summary>
        private Vector3 ghostScale = Vector3.one;
        private bool ghostFlat;
        private string ghostReason;                // null = local check passes.
        private Renderer[] ghostRenderers;
        /// <summary>
        /// -1 means nothing has been applied yet, which forces the next ApplyGhostTint to repaint.
        /// </summary>
        private int ghostTintState = -1;           // 0 ok, 1 bad, 2 pending.
        /// <summary>
        /// One block reused for every renderer and slot, so tinting does not allocate per call.
        /// </summary>
        private MaterialPropertyBlock tintBlock;

        /// <summary>
        /// Set by BeginWait after each RPC. It blocks pickup, put-down and delete until a result
        /// event or the timeout clears it.
        /// </summary>
        private bool waitingReply;
        private float waitStarted;

        // ========== Grid overlay ==========
        //
        // 0.25 m lines across the floor, shown only while the edit panel is open and the grid is on.
        private GameObject grid;
        /// <summary>
        /// Created on first need by GetGridMaterial, then cached and destroyed in OnDestroy.
        /// </summary>
        private Material gridMaterial;

        // The floor and the walls, read once when edit mode opens.
        private Bounds floorBounds;
        /// <summary>
        /// Derived from the floor by RoomBoundsFromFloor and used only as input to
        /// ValidatePlacement.
        /// </summary>
        private Bounds roomBounds;

        // The third-person rig, so leaving edit mode puts the player back where they were.
        private ThirdPersonCamera cameraRig;

        // ========== Setup ==========

        public void Build(Transform canvas, BackendClient backendClient, Toast toastView)
        {
            // Creates the whole UI and must run once before Toggle or Show. The static result
            // events are subscribed at its end, so a second Build would add a second pair of
            // handlers.
            backend = backendClient;
            toast = toastView;

            var card = UiFactory.CreatePanel("FurnitureEditor", canvas, UiFactory.PanelColor);
            // Anchored to the left-middle of the canvas at 360×760 px. Every child below is placed
            // by a fixed offset from the panel's top or bottom edge.
            UiFactory.Place(card.rectTransform, new Vector2(0f, 0.5f), new Vector2(16f, -80f), new Vector2(360f, 760f));
            panel = card.gameObject;

            var title = UiFactory.CreateText("Title", card.transform, "Обустройство", 32,
                UiFactory.TextLight, alignment: TextAnchor.MiddleCenter);
            UiFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(330f, 44f));

            hintText = UiFactory.CreateText("Hint", card.transform,
                "ЛКМ по мебели — взять, ЛКМ — поставить\n" +
                "R / Shift+R — ±15°, Q / E — ±90°\n" +
                "Esc — отмена, Delete — в инвентарь\n" +
                "Камера: колесо — зум, ПКМ — поворот,\n" +
                "WASD — сдвиг, G — сетка",
                18, new Color(1f, 0.85f, 0.7f, 1f), alignment: TextAnchor.UpperLeft);
            UiFactory.Place(hintText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -62f), new Vector2(330f, 116f));

            Button gridButton = UiFactory.CreateButton("GridToggle", card.transform, string.Empty, ToggleGrid);
            UiFactory.Place(gridButton.transform as RectTransform, new Vector2(0.5f, 1f),
                new Vector2(0f, -184f), new Vector2(320f, 44f));
            gridButtonLabel = gridButton.GetComponentInChildren<Text>();

            inventoryTitle = UiFactory.CreateText("InvTitle", card.transform, "Инвентарь", 22,
                UiFactory.TextLight, alignment: TextAnchor.MiddleLeft);
            UiFactory.Place(inventoryTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -236f), new Vector2(330f, 28f));

            // Tabs form two rows of three. t % 3 - 1 gives the columns -1, 0, 1 at 112 px spacing,
            // and t / 3 gives the row. For t = 4: x = 0, y = -268 - 38 = -306.
            for (int t = 0; t < TabRooms.Length; t++)
            {
                int index = t; // closure capture
                string label = TabRooms[t] == null ? "Все" : FurnitureCatalog.RoomName(TabRooms[t]);
                Button tab = UiFactory.CreateButton("Tab_" + (TabRooms[t] ?? "all"), card.transform,
                    label, () => SelectTab(index));
                UiFactory.Place(tab.transform as RectTransform, new Vector2(0.5f, 1f),
                    new Vector2((t % 3 - 1) * 112f, -268f - (t / 3) * 38f), new Vector2(106f, 34f));
                tabImages[t] = tab.GetComponent<Image>();
                tabLabels[t] = tab.GetComponentInChildren<Text>();
                if (tabLabels[t] != null)
                {
                    tabLabels[t].fontSize = 17;
                    tabLabels[t].horizontalOverflow = HorizontalWrapMode.Overflow;
                }
            }

            listRoot = UiFactory.CreateRect("List", card.transform);
            // The list rect is exactly one page tall. Rows are stacked downward from its top at
            // RowStep intervals.
            UiFactory.Place(listRoot, new Vector2(0.5f, 1f), new Vector2(0f, -348f), new Vector2(330f, RowsPerPage * RowStep));

            prevPageButton = UiFactory.CreateButton("PrevPage", card.transform, "◄",
                () => ChangePage(-1));
            UiFactory.Place(prevPageButton.transform as RectTransform, new Vector2(0.5f, 1f),
                new Vector2(-120f, -648f), new Vector2(76f, 36f));
            nextPageButton = UiFactory.CreateButton("NextPage", card.transform, "►",
                () => ChangePage(1));
            UiFactory.Place(nextPageButton.transform as RectTransform, new Vector2(0.5f, 1f),
                new Vector2(120f, -648f), new Vector2(76f, 36f));
            pageText = UiFactory.CreateText("Page", card.transform, string.Empty, 20,
                UiFactory.TextLight, alignment: TextAnchor.MiddleCenter);
            UiFactory.Place(pageText.rectTransform, new Vector2(0.5f, 1f),
                new Vector2(0f, -648f), new Vector2(150f, 36f));

            Button close = UiFactory.CreateButton("Close", card.transform, "Готово", Hide);
            UiFactory.Place(close.transform as RectTransform, new Vector2(0.5f, 0f),
                new Vector2(0f, 12f), new Vector2(200f, 52f));

            // Paints the tabs before any data exists; null highlights the "all" tab, matching
            // tabIndex 0. UpdatePager(1) hides the page controls.
            UpdateTabs(null);
            UpdatePager(1);

            // The panel starts closed until Show.
            panel.SetActive(false);

            // Parented to the canvas rather than the panel, so it sits at the bottom centre of the
            // screen. Show and Hide turn it on and off separately.
            statusText = UiFactory.CreateText("FurnitureStatus", canvas, string.Empty, 24,
                UiFactory.TextLight, alignment: TextAnchor.MiddleCenter);
            UiFactory.Place(statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 270f), new Vector2(1300f, 60f));
            statusText.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(2f, -2f);
            statusText.gameObject.SetActive(false);

            UpdateGridLabel();

            // Both events are static, so the matching unsubscribe in OnDestroy is what stops a
            // destroyed editor from still receiving results.
            PlacedFurniture.LocalEditResult += OnEditResult;
            PlayerAvatar.LocalPlaceResult += OnPlaceResult;
        }

        private void OnDestroy()
        {
            // Static events would otherwise keep calling into this destroyed component.
            PlacedFurniture.LocalEditResult -= OnEditResult;
            PlayerAvatar.LocalPlaceResult -= OnPlaceResult;
            // Keeps the static flag from staying true after the editor is gone.
            IsEditing = false;
            if (grid != null)
            {
                // The grid mesh and material are created in code, so they are destroyed
                // explicitly. Destroying the GameObject alone does not free a runtime mesh or
                // material.
                MeshFilter filter = grid.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    Destroy(filter.sharedMesh);
                }
                Destroy(grid);
            }

            if (gridMaterial != null)
            {
                Destroy(gridMaterial);
            }
        }

        // ========== Panel ==========

        public void Toggle()
        {
            // Bound to the hotkey or button that opens and closes the editor.
            if (Active)
            {
                Hide();
                return;
            }

            Show();
        }

        public void Show()
        {
            // Only the home owner may open the editor. Anyone else gets a toast and the panel
            // stays closed.
            PlayerAvatar avatar = PlayerAvatar.Local;
            if (avatar == null || !avatar.IsHomeOwner.Value)
            {
                if (toast != null)
                {
                    toast.Show(DenyReasons.ToRussian("not_owner"), 3f);
                }
                return;
            }

            panel.SetActive(true);
            IsEditing = true;
            // Clears any wait left over from a previous session.
            waitingReply = false;
            // Must run before the camera rig and the grid use floorBounds. The grid is built once
            // from these bounds and then reused.
            ReadFloor();

            ThirdPersonCamera rig = FindCameraRig();
            if (rig != null)
            {
                rig.EnterEditView(floorBounds);
            }

            // Restores the player's last grid choice; Hide always hides the overlay.
            SetGridVisible(gridOn);

            if (statusText != null)
            {
                statusText.gameObject.SetActive(true);
            }
            // Every opening fetches a fresh list from the server.
            RefreshInventory();
        }

        public void Hide()
        {
            // Drops any ghost and re-enables the carried piece's renderers before the panel
            // closes.
            CancelCarry();
            if (panel != null)
            {
                panel.SetActive(false);
            }
            IsEditing = false;
            // A reply arriving after this still runs the result handlers, but they refresh the
            // inventory only while Active.
            waitingReply = false;

            ThirdPersonCamera rig = FindCameraRig();
            if (rig != null)
            {
                rig.ExitEditView();
            }

            SetGridVisible(false);

            if (statusText != null)
            {
                statusText.text = string.Empty;
                statusText.gameObject.SetActive(false);
            }
        }

        private ThirdPersonCamera FindCameraRig()
        {
            // Cached after the first successful lookup. Returns null while there is no main camera
            // or it lacks the rig component.
            if (cameraRig != null)
            {
                return cameraRig;
            }

            Camera main = Camera.main;
            if (main != null)
            {
                cameraRig = main.GetComponent<ThirdPersonCamera>();
            }
            return cameraRig;
        }

        // ========== Floor and walls ==========

        private void ReadFloor()
        {
            // Floor bounds drive the camera framing, the grid extent and the room bounds.
            if (!PlacedFurniture.TryGetSceneFloorBounds(out Bounds floor))
            {
                // No floor object in this scene — fall back to a default room size.
                floor = new Bounds(new Vector3(0f, 0f, 0.5f), new Vector3(5.2f, 0.02f, 4.9f));
            }

            // The fallback gives a 5.2 × 4.9 m floor centred at z = 0.5, spanning x -2.6 to 2.6
            // and z -1.95 to 2.95.
            floorBounds = floor;
            roomBounds = PlacedFurniture.RoomBoundsFromFloor(floor);
        }

        // ========== Inventory ==========

        public void RefreshInventory()
        {
            // Incrementing first and capturing the result in the closure lets the callback tell
            // whether it is still the newest request.
            int request = ++inventoryRequest;
            inventoryGroups.Clear();
            // With no configured backend or no token, no request is made and a message is shown in
            // place of the list.
            if (backend == null || !backend.IsConfigured || !backend.HasToken)
            {
                inventoryMessage = "Инвентарь доступен с бэкендом.";
                RenderInventory();
                return;
            }

            inventoryMessage = "Загрузка…";
            RenderInventory();
            backend.GetInventory(r =>
            {
                // Also drops the reply if the panel closed while the request was in flight.
                if (!Active || request != inventoryRequest)
                {
                    return;
                }

                // GroupInventory appends, so the list has to be empty before it runs.
                inventoryGroups.Clear();
                inventoryMessage = null;
                if (!r.Ok)
                {
                    // On failure, the server's user-facing message replaces the list.
                    inventoryMessage = r.UserMessage;
                }
                else if (r.Data != null && r.Data.Items != null)
                {
                    GroupInventory(r.Data.Items);
                }

                RenderInventory();
            });
        }

        private void GroupInventory(List<InventoryItemDto> items)
        {
            // Builds one group per catalog id in first-seen order, then sorts. Items that are null
            // or have an empty catalog id are skipped. For example, three instances of one id and
            // one of another give two groups with counts 3 and 1.
            Dictionary<string, InventoryGroup> byId = new Dictionary<string, InventoryGroup>();
            foreach (InventoryItemDto item in items)
            {
                if (item == null || string.IsNullOrEmpty(item.CatalogId))
                {
                    continue;
                }

                if (!byId.TryGetValue(item.CatalogId, out InventoryGroup group))
                {
                    group = new InventoryGroup
                    {
                        CatalogId = item.CatalogId,
                        Room = FurnitureCatalog.Room(item.CatalogId),
                        Name = FurnitureCatalog.Name(item.CatalogId)
                    };
                    byId.Add(item.CatalogId, group);
                    inventoryGroups.Add(group);
                }
                group.Items.Add(item);
            }

            // Sorts by tab index first, so unlisted rooms (-1) come first. Then by name,
            // case-insensitive in the current culture, and finally by ordinal catalog id. Ids are
            // unique per group, so ties are fully resolved even though List.Sort is unstable.
            inventoryGroups.Sort((a, b) =>
            {
                // Tab order, then name, then catalog id.
                int ra = Array.IndexOf(TabRooms, a.Room);
                int rb = Array.IndexOf(TabRooms, b.Room);
                if (ra != rb)
                {
                    return ra.CompareTo(rb);
                }

                int byName = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                return byName != 0 ? byName : string.CompareOrdinal(a.CatalogId, b.CatalogId);
            });
        }

        private void SelectTab(int index)
        {
            // Out-of-range indexes are ignored. Switching tabs goes back to the first page;
            // clicking the selected tab keeps the page.
            if (index < 0 || index >= TabRooms.Length)
            {
                return;
            }

            if (tabIndex != index)
            {
                page = 0;
            }
            tabIndex = index;
            RenderInventory();
        }

        private void ChangePage(int delta)
        {
            // No bounds check here: RenderInventory clamps page into the valid range.
            page += delta;
            RenderInventory();
        }

        private void RenderInventory()
        {
            if (listRoot == null)
            {
                return;
            }

            // listButtons holds both item buttons and AddLabel texts, so every row from the
            // previous render is removed.
            foreach (GameObject button in listButtons)
            {
                if (button != null)
                {
                    Destroy(button);
                }
            }
            listButtons.Clear();

            string room = TabRooms[tabIndex];
            visibleGroups.Clear();
            int totalItems = 0;
            int filteredItems = 0;
            // totalItems counts every item across all groups; filteredItems counts only the
            // current tab's.
            foreach (InventoryGroup group in inventoryGroups)
            {
                totalItems += group.Items.Count;
                if (room != null && group.Room != room)
                {
                    continue;
                }

                visibleGroups.Add(group);
                filteredItems += group.Items.Count;
            }

            UpdateTabs(room);
            if (inventoryTitle != null)
            {
                // While a message is shown, the title is plain. The "all" tab shows the total, and
                // a room tab shows "filtered of total".
                inventoryTitle.text = inventoryMessage != null ? "Инвентарь"
                    : room == null ? "Инвентарь: " + totalItems + " шт."
                    : "Инвентарь · " + FurnitureCatalog.RoomName(room) + ": "
                        + filteredItems + " из " + totalItems;
            }
            // Ceiling division: 15 groups give (15 + 6) / 7 = 3 pages. Zero groups still give 1
            // page.
            int pages = Mathf.Max(1, (visibleGroups.Count + RowsPerPage - 1) / RowsPerPage);
            // This clamp bounds ChangePage and also pulls the page back when a refresh shrinks the
            // list.
            page = Mathf.Clamp(page, 0, pages - 1);
            // A message counts as a single page, so the pager stays hidden.
            UpdatePager(inventoryMessage != null ? 1 : pages);

            if (inventoryMessage != null)
            {
                AddLabel(inventoryMessage);
                return;
            }

            // Checked before visibleGroups, because an empty inventory also has no visible groups
            // but needs its own text.
            if (inventoryGroups.Count == 0)
            {
                AddLabel("Всё уже расставлено.");
                return;
            }
            if (visibleGroups.Count == 0)
            {
                AddLabel("Здесь всё расставлено — загляните в другие вкладки.");
                return;
            }

            // Page 2 starts at group 14. The loop stops early on a short last page.
            int first = page * RowsPerPage;
            for (int row = 0; row < RowsPerPage && first + row < visibleGroups.Count; row++)
            {
                InventoryGroup group = visibleGroups[first + row];
                // The first instance of the stack is the one sent to StartPlacing. The local is
                // fresh each iteration, so each button's lambda keeps its own item.
                InventoryItemDto item = group.Items[0];
                // The ×N stack count sits in its own right-aligned text on the button.
                Button button = UiFactory.CreateButton("Item_" + group.CatalogId, listRoot,
                    group.Name, () => StartPlacing(item));
                UiFactory.Place(button.transform as RectTransform, new Vector2(0.5f, 1f),
                    new Vector2(0f, -row * RowStep), new Vector2(320f, 38f));
                Text label = button.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.fontSize = 22;
                    label.alignment = TextAnchor.MiddleLeft;
                    label.horizontalOverflow = HorizontalWrapMode.Overflow;
                    label.rectTransform.offsetMin = new Vector2(12f, 0f);
                    // The 58 px right inset leaves room for the ×N count text.
                    label.rectTransform.offsetMax = new Vector2(-58f, 0f);
                }
                Text count = UiFactory.CreateText("Count", button.transform,
                    "×" + group.Items.Count, 22, UiFactory.TextDark,
                    alignment: TextAnchor.MiddleRight);
                // The count fills the whole button, right-aligned with a 12 px inset, in the space
                // the label leaves free.
                UiFactory.Stretch(count.rectTransform);
                count.rectTransform.offsetMax = new Vector2(-12f, 0f);
                count.fontStyle = FontStyle.Bold;
                listButtons.Add(button.gameObject);
            }
        }

        private void UpdateTabs(string room)
        {
            // Recounts items per tab by scanning every group; the null "all" tab counts
            // everything.
            for (int i = 0; i < TabRooms.Length; i++)
            {
                if (tabImages[i] == null)
                {
                    continue;
                }

                int count = 0;
                foreach (InventoryGroup group in inventoryGroups)
                {
                    if (TabRooms[i] == null || group.Room == TabRooms[i])
                    {
                        count += group.Items.Count;
                    }
                }

                // Matches by room string, so null selects the "all" tab.
                bool selected = TabRooms[i] == room;
                // Unselected tabs use the idle colour when they hold items or a message is shown,
                // so they do not look empty while loading. Otherwise they use the darker empty
                // colour.
                tabImages[i].color = selected ? UiFactory.ButtonColor
                    : count > 0 || inventoryMessage != null ? TabIdleColor : TabEmptyColor;
                if (tabLabels[i] != null)
                {
                    string name = TabRooms[i] == null ? "Все" : FurnitureCatalog.RoomName(TabRooms[i]);
                    // The count is appended only when positive, for example a label plus " 3".
                    tabLabels[i].text = count > 0 ? name + " " + count : name;
                    tabLabels[i].color = selected ? UiFactory.TextDark : UiFactory.TextLight;
                    tabLabels[i].fontStyle = selected ? FontStyle.Bold : FontStyle.Normal;
                }
            }
        }

        private void UpdatePager(int pages)
        {
            // Page controls appear only when there is more than one page. Prev and next are
            // disabled at the first and last page, and the text is 1-based.
            bool hasPages = pages > 1;
            if (pageText != null)
            {
                pageText.gameObject.SetActive(hasPages);
                pageText.text = (page + 1) + " / " + pages;
            }
            if (prevPageButton != null)
            {
                prevPageButton.gameObject.SetActive(hasPages);
                prevPageButton.interactable = page > 0;
            }
            if (nextPageButton != null)
            {
                nextPageButton.gameObject.SetActive(hasPages);
                nextPageButton.interactable = page < pages - 1;
            }
        }

        private void AddLabel(string text)
        {
            // Added to listButtons so the next RenderInventory removes it along with the rows.
            Text label = UiFactory.CreateText("Info", listRoot, text, 20,
                UiFactory.TextLight, alignment: TextAnchor.UpperLeft);
            UiFactory.Place(label.rectTransform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(320f, 60f));
            listButtons.Add(label.gameObject);
        }

        // ========== Grid ==========

        public void ToggleGrid()
        {
            // The preference flips even while the panel is closed; the overlay only appears while
            // Active. Flipping also changes SnapStep for the next aim.
            gridOn = !gridOn;
            UpdateGridLabel();
            SetGridVisible(gridOn && Active);
        }

        private void UpdateGridLabel()
        {
            if (gridButtonLabel != null)
            {
                gridButtonLabel.text = gridOn ? "Сетка 25 см: вкл (G)" : "Сетка 25 см: выкл (G)";
            }
        }

        private void SetGridVisible(bool visible)
        {
            // Builds the grid lazily on first need. If BuildGrid returned null for lack of a
            // material, a later call tries again.
            if (visible && grid == null)
            {
                grid = BuildGrid();
            }
            if (grid != null)
            {
                grid.SetActive(visible);
            }
        }

        /// <summary>
        /// 0.25 m with the grid on, 0.05 m with it off.
        /// </summary>
        private float SnapStep => gridOn ? GridStep : FineSnap;

        private GameObject BuildGrid()
        {
            GameObject go = new GameObject("FurnitureGrid");

            // ONE mesh with one draw call instead of a couple of hundred line objects.
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();

            // Lines sit GridHeight above the floor's top face.
            float y = floorBounds.max.y + GridHeight;
            float halfWidth = GridLineWidth * 0.5f;

            // Starts at the first multiple of GridStep at or above min.x, so lines fall on the
            // same world positions the snap uses. For min.x = -2.6: ceil(-10.4) = -10 gives -2.5,
            // then lines run to 2.5. The 0.0001 tolerance keeps an edge line lost to float
            // accumulation.
            for (float x = Mathf.Ceil(floorBounds.min.x / GridStep) * GridStep;
                 x <= floorBounds.max.x + 0.0001f; x += GridStep)
            {
                // Each line along x is a thin strip spanning the full floor depth; the z loop
                // below does the same across the width.
                AddQuad(vertices, colors, triangles,
                    new Vector3(x - halfWidth, y, floorBounds.min.z),
                    new Vector3(x + halfWidth, y, floorBounds.max.z));
            }

            for (float z = Mathf.Ceil(floorBounds.min.z / GridStep) * GridStep;
                 z <= floorBounds.max.z + 0.0001f; z += GridStep)
            {
                AddQuad(vertices, colors, triangles,
                    new Vector3(floorBounds.min.x, y, z - halfWidth),
                    new Vector3(floorBounds.max.x, y, z + halfWidth));
            }

            // With the default 5.2 × 4.9 floor there are 21 x-lines and 19 z-lines, which is 160
            // vertices in one mesh.
            Mesh mesh = new Mesh();
            mesh.name = "FurnitureGridMesh";
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();

            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // If no material can be had, the whole object is discarded so no invisible grid stays
            // in the scene.
            Material material = GetGridMaterial();
            if (material == null)
            {
                // Never leave a half-built hollow object in the scene.
                Destroy(go);
                Destroy(mesh);
                return null;
            }

            renderer.sharedMaterial = material;
            return go;
        }

        private static void AddQuad(List<Vector3> vertices, List<Color> colors,
                                    List<int> triangles, Vector3 min, Vector3 max)
        {
            // Base index of this quad's four vertices within the shared list.
            int index = vertices.Count;

            // Corners lie in the horizontal plane at min.y, going min-z, max-z, then back along
            // max.x. Triangles (0,1,2) and (0,2,3) wind clockwise seen from above, which Unity
            // treats as front-facing.
            vertices.Add(new Vector3(min.x, min.y, min.z));
            vertices.Add(new Vector3(min.x, min.y, max.z));
            vertices.Add(new Vector3(max.x, min.y, max.z));
            vertices.Add(new Vector3(max.x, min.y, min.z));

            for (int i = 0; i < 4; i++)
            {
                colors.Add(Color.white);
            }

            triangles.Add(index);
            triangles.Add(index + 1);
            triangles.Add(index + 2);

            triangles.Add(index);
            triangles.Add(index + 2);
            triangles.Add(index + 3);
        }

        private static readonly Color GridColor = new Color(1f, 0.95f, 0.85f, 0.35f);

        private Material GetGridMaterial()
        {
            // Falls back from URP Unlit to Sprites/Default to a copy of the floor object's
            // material. Returns null only when all three fail; the first success is cached.
            if (gridMaterial != null)
            {
                return gridMaterial;
            }

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                // "Sprites/Default" is always present in a Unity build and draws unlit vertex
                // color — a perfectly good fallback if URP Unlit were ever stripped.
                shader = Shader.Find("Sprites/Default");
            }
            if (shader != null)
            {
                gridMaterial = new Material(shader);
            }
            else
            {
                // Last resort: clone the floor's material and clear its base texture, so only the
                // GridColor tint shows.
                GameObject floor = GameObject.Find("CP_Room_Floor");
                Renderer floorRenderer = floor != null ? floor.GetComponent<Renderer>() : null;
                if (floorRenderer != null && floorRenderer.sharedMaterial != null)
                {
                    gridMaterial = new Material(floorRenderer.sharedMaterial);
                    if (gridMaterial.HasProperty("_BaseMap"))
                    {
                        gridMaterial.SetTexture("_BaseMap", null);
                    }
                }
                else
                {
                    return null;
                }
            }

            gridMaterial.name = "FurnitureGrid";

            // The colour is set under both common property names; whichever one the shader has
            // takes effect.
            if (gridMaterial.HasProperty("_BaseColor"))
            {
                gridMaterial.SetColor("_BaseColor", GridColor);
            }
            if (gridMaterial.HasProperty("_Color"))
            {
                gridMaterial.SetColor("_Color", GridColor);
            }

            return gridMaterial;
        }

        // ========== Carrying ==========

        private void StartCarry(PlacedFurniture item)
        {
            // Clears any earlier ghost so only one exists. Yaw, position, footprint, scale and
            // flatness are copied from the live piece so LocalCheck tests the same shape the
            // server will.
            CancelCarry();

            CozySound.Play("furniture_pickup", item.transform.position);
            carrying = item;
            ghostYaw = item.transform.eulerAngles.y;
            ghostPos = item.transform.position;
            // Prefers the footprint child, falling back to the piece's own BoxCollider; either may
            // be null.
            ghostBox = item.footprint != null ? item.footprint : item.GetComponent<BoxCollider>();
            ghostScale = item.transform.localScale;
            ghostFlat = item.isFlat;

            // The copy is made before the originals are hidden, and PrepareGhostRenderers switches
            // every ghost renderer on.
            ghost = MakeGhost(item.gameObject);
            hiddenRenderers = item.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in hiddenRenderers)
            {
                renderer.enabled = false;
            }
            PrepareGhostRenderers();
        }

        private void StartPlacing(InventoryItemDto item)
        {
            // On a missing prefab the toast is shown and any current ghost is kept, since
            // CancelCarry runs only after this check.
            GameObject prefab = Resources.Load<GameObject>(PrefabFolder + "Furniture_" + item.CatalogId);
            if (prefab == null)
            {
                toast.Show("Нет модели для «" + FurnitureCatalog.Name(item.CatalogId) + "»", 3f);
                return;
            }

            CancelCarry();
            placing = item;
            ghostYaw = 0f;
            // Starts at the floor centre at height 0. Update moves it to the snapped cursor point
            // as soon as the pointer hits the floor plane.
            ghostPos = new Vector3(floorBounds.center.x, 0f, floorBounds.center.z);
            PlacedFurniture placed = prefab.GetComponent<PlacedFurniture>();
            // Same footprint rule as StartCarry, read from the prefab asset.
            ghostBox = placed != null && placed.footprint != null ? placed.footprint : prefab.GetComponent<BoxCollider>();
            ghostScale = prefab.transform.localScale;
            ghostFlat = placed != null && placed.isFlat;

            ghost = MakeGhost(prefab);
            PrepareGhostRenderers();
        }

        private void CancelCarry()
        {
            // Restores the carried piece's renderers, skipping any that were destroyed. With
            // nothing carried, every step here does nothing.
            if (hiddenRenderers != null)
            {
                foreach (Renderer renderer in hiddenRenderers)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                }
            }
            hiddenRenderers = null;

            if (ghost != null)
            {
                Destroy(ghost);
            }
            ghost = null;
            ghostRenderers = null;
            ghostBox = null;
            ghostReason = null;
            // Reset so the next ghost gets a fresh tint.
            ghostTintState = -1;
            carrying = null;
            placing = null;
        }

        /// <summary>
        /// A visual copy of the furniture: meshes only. Not a NetworkObject, no colliders, and the
        /// components that would fight the player are stripped so the ghost sits still.
        ///
        /// It could not be a child of the piece — the piece is hidden while being moved.
        /// </summary>
        public static GameObject MakeGhost(GameObject source)
        {
            // Instantiating under an inactive holder leaves the copy inactive in the hierarchy, so
            // its scripts get no Awake or OnEnable before being stripped.
            GameObject holder = new GameObject("GhostHolder");
            holder.SetActive(false);

            GameObject copy = Instantiate(source, holder.transform);

            // Network scripts go first, then components whose type name starts with
            // NetworkTransform, then the NetworkObject. Colliders are removed last, which also
            // keeps PickFurniture's raycast from hitting the ghost.
            foreach (NetworkBehaviour behaviour in copy.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                DestroyImmediate(behaviour);
            }
            foreach (Component component in copy.GetComponentsInChildren<Component>(true))
            {
                if (component != null && component.GetType().Name.StartsWith("NetworkTransform"))
                {
                    DestroyImmediate(component);
                }
            }
            foreach (NetworkObject obj in copy.GetComponentsInChildren<NetworkObject>(true))
            {
                DestroyImmediate(obj);
            }
            foreach (Collider col in copy.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(col);
            }
            // Lights are switched off but kept.
            foreach (Light light in copy.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }

            copy.name = "Ghost_" + source.name;
            // Moved to the scene root before the holder is destroyed, because destroying the
            // holder would take its children with it.
            copy.transform.SetParent(null, false);
            Destroy(holder);

            copy.SetActive(true);
            return copy;
        }

        private void PrepareGhostRenderers()
        {
            // Includes inactive children.
            ghostRenderers = ghost != null ? ghost.GetComponentsInChildren<Renderer>(true) : null;
            if (ghostRenderers != null)
            {
                foreach (Renderer renderer in ghostRenderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    renderer.enabled = true;
                    // The ghost casts no shadows.
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            ghostTintState = -1;
        }

        private static readonly Color ValidTint = new Color(0.45f, 1f, 0.5f, 1f);
        private static readonly Color InvalidTint = new Color(1f, 0.35f, 0.32f, 1f);
        private static readonly Color WaitTint = new Color(1f, 0.9f, 0.45f, 1f);

        private void ApplyGhostTint(int state)
        {
            // Repaints only when the state changes, so the per-slot work does not run every frame.
            if (state == ghostTintState || ghostRenderers == null)
            {
                return;
            }
            ghostTintState = state;

            // States: 1 red for invalid, 0 green for valid, anything else yellow for pending.
            Color tint = state == 1 ? InvalidTint : state == 0 ? ValidTint : WaitTint;
            if (tintBlock == null)
            {
                tintBlock = new MaterialPropertyBlock();
            }

            foreach (Renderer renderer in ghostRenderers)
            {
                if (renderer == null)
                {
                    continue;
                }
                // Read only. The tint goes through a per-slot property block, so the shared
                // material assets are left unchanged.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    // Computed PER SLOT, not read from slot 0 — a multi-slot renderer must not
                    // bleed its first slot's colour over every other slot.
                    Color original = Color.white;
                    if (material != null && material.HasProperty("_BaseColor"))
                    {
                        original = material.GetColor("_BaseColor");
                    }
                    else if (material != null && material.HasProperty("_Color"))
                    {
                        original = material.GetColor("_Color");
                    }

                    // Tint toward the hint colour, keep the piece's own detail visible.
                    Color mix = Color.Lerp(original, tint, 0.65f);
                    mix.a = original.a;

                    // Cleared between slots because the same block is reused.
                    tintBlock.Clear();
                    tintBlock.SetColor("_BaseColor", mix);
                    tintBlock.SetColor("_Color", mix);
                    renderer.SetPropertyBlock(tintBlock, i);
                }
            }
        }

        /// <summary>
        /// Instant local advice that mirrors the server closely enough not to argue with it.
        /// The server re-runs its own check and is authoritative.
        /// </summary>
        private string LocalCheck()
        {
            // Returns a reason code or null; codes are shown through DenyReasons.ToRussian. The
            // carried piece is passed in, or null when placing from inventory.
            string reason = PlacedFurniture.ValidatePlacement(ghostBox, ghostScale, ghostPos, ghostYaw,
                carrying, ghostFlat, roomBounds);
            if (reason != null)
            {
                return reason;
            }

            // A taken seat is a placement problem, not a "can this float" problem.
            if (carrying != null)
            {
                // Only a carried, already-placed piece can have occupied seats.
                foreach (SeatAnchor seat in carrying.GetComponentsInChildren<SeatAnchor>())
                {
                    if (seat.Occupied.Value)
                    {
                        return "seat_taken";
                    }
                }
            }

            return null;
        }

        // ========== Per-frame ==========

        private void Update()
        {
            if (!Active)
            {
                return;
            }

            PlayerAvatar local = PlayerAvatar.Local;
            // Losing ownership while the editor is open closes it.
            if (local == null || !local.IsHomeOwner.Value)
            {
                Hide();
                return;
            }

            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            Camera cam = Camera.main;
            if (mouse == null || cam == null)
            {
                return;
            }

            // While the player is typing in an input field, rotate / nudge / cancel must not
            // move furniture.
            if (keyboard != null && UiFactory.IsTyping()) keyboard = null;
            // Computed once and reused for picking, aiming and clicking.
            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            Ray screenRay = cam.ScreenPointToRay(mouse.position.ReadValue());

            // Uses unscaled time, so a changed time scale does not stretch the timeout. A late
            // reply after this still runs its handler.
            if (waitingReply && Time.unscaledTime - waitStarted > ReplyTimeoutSeconds)
            {
                // The reply was lost. Recover the carry instead of staying wedged forever.
                waitingReply = false;
            }

            // G works whether or not a ghost exists.
            if (keyboard != null && keyboard.gKey.wasPressedThisFrame)
            {
                ToggleGrid();
            }

            // The carried piece may have despawned between frames — drop the stale carry so the
            // code below starts clean.
            if (ghost != null && placing == null && (carrying == null || !carrying.IsSpawned))
            {
                CancelCarry();
            }

            // Without a ghost, Esc closes the whole editor; with a ghost it only cancels the carry
            // further down.
            if (ghost == null)
            {
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                {
                    Hide();
                    return;
                }

                // Picking an existing piece up. World furniture only — never over the panel or
                // mid-request.
                if (mouse.leftButton.wasPressedThisFrame && !overUi && !waitingReply)
                {
                    // Returns the nearest spawned placed piece under the cursor, or null.
                    PlacedFurniture hit = PickFurniture(screenRay);
                    if (hit != null)
                    {
                        StartCarry(hit);
                    }
                }

                UpdateStatus();
                return;
            }

            // ----- Aiming -----
            Plane ground = new Plane(Vector3.up, Vector3.zero);
            // While the pointer is over UI or the right button orbits the camera, the ghost stays
            // where it is.
            if (!overUi && !mouse.rightButton.isPressed && ground.Raycast(screenRay, out float enter))
            {
                Vector3 hit = screenRay.GetPoint(enter);
                float step = SnapStep;
                ghostPos = new Vector3(Mathf.Round(hit.x / step) * step, 0f,
                    Mathf.Round(hit.z / step) * step);
            }

            // ----- Rotation -----
            // Q/E are camera turns everywhere else in the game, but while an item is on the
            // cursor Q/E steps ±90° and the camera holds still. R turns 15°;
            // Shift+R the other way. The camera stays on ПКМ.
            if (keyboard != null)
            {
                bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                if (keyboard.rKey.wasPressedThisFrame)
                {
                    // Mathf.Repeat wraps into [0, 360), so 0 - 15 gives 345.
                    ghostYaw = Mathf.Repeat(ghostYaw + (shift ? -FineYawStep : FineYawStep), 360f);
                }
                if (keyboard.qKey.wasPressedThisFrame)
                {
                    ghostYaw = Mathf.Repeat(ghostYaw - CoarseYawStep, 360f);
                }
                if (keyboard.eKey.wasPressedThisFrame)
                {
                    ghostYaw = Mathf.Repeat(ghostYaw + CoarseYawStep, 360f);
                }
                if (keyboard.rKey.wasPressedThisFrame || keyboard.qKey.wasPressedThisFrame ||
                    keyboard.eKey.wasPressedThisFrame)
                {
                    CozySound.Play("furniture_rotate", ghostPos);
                }
            }

            // The ghost is positioned every frame from the current aim and yaw.
            ghost.transform.SetPositionAndRotation(ghostPos, Quaternion.Euler(0f, ghostYaw, 0f));

            ghostReason = LocalCheck();
            // Pending overrides red and green. ApplyGhostTint does nothing unless the state
            // changed.
            ApplyGhostTint(waitingReply ? 2 : (ghostReason != null ? 1 : 0));

            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                CancelCarry();
                UpdateStatus();
                return;
            }

            // Delete or X sends the carried piece back; this does not apply to an inventory item
            // being placed.
            if (keyboard != null && carrying != null && !waitingReply)
            {
                if (keyboard.deleteKey.wasPressedThisFrame || keyboard.xKey.wasPressedThisFrame)
                {
                    // The ghost stays until the result event decides whether the carry ends.
                    carrying.RequestRemoveRpc();
                    BeginWait();
                    UpdateStatus();
                    return;
                }
            }

            // ----- Click to put down -----
            if (mouse.leftButton.wasPressedThisFrame && !overUi && !waitingReply)
            {
                // A local failure sends nothing and only shows the reason. A locally valid spot
                // can still be refused by the server.
                if (ghostReason != null)
                {
                    if (toast != null)
                    {
                        toast.Show(DenyReasons.ToRussian(ghostReason), 2.5f);
                    }
                }
                else if (carrying != null)
                {
                    carrying.RequestMoveRpc(ghostPos, ghostYaw);
                    BeginWait();
                }
                else if (placing != null)
                {
                    // The ids are packed into fixed-size strings for the RPC, which goes through
                    // the local avatar because the piece does not exist yet.
                    local.RequestPlaceFurnitureRpc(
                        new FixedString64Bytes(placing.ItemInstanceId),
                        new FixedString64Bytes(placing.CatalogId),
                        ghostPos, ghostYaw);
                    BeginWait();
                }
            }

            UpdateStatus();
        }

        private static PlacedFurniture PickFurniture(Ray ray)
        {
            // RaycastAll up to 60 m, ignoring triggers. Its hits are unordered, so distances are
            // compared to find the nearest.
            RaycastHit[] hits = Physics.RaycastAll(ray, 60f, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            PlacedFurniture best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < hits.Length; i++)
            {
                // Non-furniture hits are skipped without updating bestDistance, so walls or floor
                // in front do not hide furniture behind them.
                if (hits[i].collider == null || hits[i].distance >= bestDistance)
                {
                    continue;
                }
                PlacedFurniture piece = hits[i].collider.GetComponentInParent<PlacedFurniture>();
                if (piece != null && piece.IsSpawned)
                {
                    best = piece;
                    bestDistance = hits[i].distance;
                }
            }

            return best;
        }

        private void BeginWait()
        {
            // Tints yellow right away instead of waiting for the next Update.
            waitingReply = true;
            waitStarted = Time.unscaledTime;
            ApplyGhostTint(2);
        }

        private void UpdateStatus()
        {
            if (statusText == null)
            {
                return;
            }

            // Three cases: waiting, idle, and carrying with a green or red rich-text verdict.
            string step = gridOn ? "сетка 25 см" : "шаг 5 см";
            string hint;
            if (waitingReply)
            {
                hint = "Ждём ответа сервера…";
            }
            else if (ghost == null)
            {
                hint = "ЛКМ по мебели — взять · предмет из инвентаря слева — поставить\n" +
                       "Камера: колесо — зум, ПКМ — поворот, WASD — сдвиг · G — сетка · Esc / «Готово» — выйти";
            }
            else
            {
                string name = carrying != null ? FurnitureCatalog.Name(carrying.CatalogIdText)
                    : placing != null ? FurnitureCatalog.Name(placing.CatalogId)
                    : string.Empty;

                string verdict = ghostReason == null
                    ? "<color=#8CFF95>" + name + ": здесь можно — ЛКМ поставить</color>"
                    : "<color=#FF7A70>" + name + ": сюда нельзя — " + DenyReasons.ToRussian(ghostReason) + "</color>";

                hint = verdict +
                       "\nR / Shift+R — ±15°, Q / E — ±90° (" +
                       Mathf.RoundToInt(ghostYaw) + "°) · " +
                       step + " · Esc — отмена" +
                       (carrying != null ? " · Delete — в инвентарь" : string.Empty);
            }

            // The text is assigned only when it changed, so the UI text is not rebuilt every
            // frame.
            if (statusText.text != hint)
            {
                statusText.text = hint;
            }
        }

        // ========== Server replies ==========

        private void OnEditResult(PlacedFurniture item, bool ok, string reason)
        {
            // Clears the wait and forces a retint for whichever move or remove request this
            // answers.
            waitingReply = false;
            ghostTintState = -1;

            if (!ok && toast != null)
            {
                toast.Show(DenyReasons.ToRussian(reason), 3f);
            }

            if (ok)
            {
                CozySound.Play("furniture_place", item != null ? item.transform.position : ghostPos);
            }

            // A stale-version conflict already came with the server's truth — re-read, don't argue.
            if (carrying == item || carrying == null)
            {
                if (ok || reason == "version_conflict")
                {
                    CancelCarry();
                }
            }

            // On success the list is refreshed while the panel is open.
            if (ok && Active)
            {
                RefreshInventory();
            }
        }

        private void OnPlaceResult(bool ok, string reason, string itemInstanceId)
        {
            // On failure the placing ghost stays so the player can try elsewhere.
            waitingReply = false;
            ghostTintState = -1;

            if (!ok)
            {
                if (toast != null)
                {
                    toast.Show(DenyReasons.ToRussian(reason), 3f);
                }
                return;
            }

            // The sound plays at the last aimed ghost position.
            CozySound.Play("furniture_place", ghostPos);
            // Placing ends only if the confirmed instance id matches the item on the cursor.
            if (placing != null && placing.ItemInstanceId == itemInstanceId)
            {
                CancelCarry();
            }
            if (Active)
            {
                RefreshInventory();
            }
        }

        /// <summary>
        /// One list row. Items holds every instance with this catalog id, and its Count is the ×N
        /// shown on the button.
        /// </summary>
        private sealed class InventoryGroup
        {
            public string CatalogId;
            public string Room;
            public string Name;
            public readonly List<InventoryItemDto> Items = new List<InventoryItemDto>();
        }
    }
}
