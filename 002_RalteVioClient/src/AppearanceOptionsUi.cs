/*
 * Builds a tabbed appearance editor. Static factories describe each tab as sections of option ids
 * paired with getter and setter delegates over an AppearanceDto, and Build turns a tab list into a
 * grid of tab buttons plus one hidden page per tab. Clicking an option runs Pick, which edits the
 * draft returned by the supplied callback, then Refresh recolours every option from that draft and
 * the change callback fires. No page is visible until Select is called after Build. The flat
 * option and section view lists are filled during Build and read by Refresh and PickByTitle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>Вкладки с подвкладками вариантов — общая оболочка создания персонажа и гардероба в игре.</summary>
    public sealed class AppearanceOptionsUi
    {
        /// <summary>
        /// Decides both layout and selection rule: Chips and Swatches hold a single value read and
        /// written through Get and Set, while Toggles edit the dto's Accessories list.
        /// </summary>
        public enum Kind
        {
            Chips,
            Swatches,
            Toggles
        }

        /// <summary>
        /// One titled group of options. Get and Set are used only for Chips and Swatches; the
        /// Toggles section built by Accessories leaves them null, and Pick and Refresh use
        /// dto.Accessories instead.
        /// </summary>
        public sealed class Section
        {
            public string Title;
            public Kind Kind;
            public string[] Options;
            /// <summary>
            /// Used for chips and toggles; swatch sections ignore it and put every option in a
            /// single row.
            /// </summary>
            public int Columns = 3;
            public Func<AppearanceDto, string> Get;
            public Action<AppearanceDto, string> Set;
            /// <summary>
            /// Maps an option id to its fill colour; when null, BuildSwatch fills with white.
            /// </summary>
            public Func<string, Color> SwatchColor;

            public static Section Chips(string title, string[] options, Func<AppearanceDto, string> get, Action<AppearanceDto, string> set)
            {
                return new Section { Title = title, Kind = Kind.Chips, Options = options, Get = get, Set = set };
            }

            public static Section Swatches(string title, string[] options, Func<string, Color> color, Func<AppearanceDto, string> get, Action<AppearanceDto, string> set)
            {
                return new Section { Title = title, Kind = Kind.Swatches, Options = options, Get = get, Set = set, SwatchColor = color };
            }

            public static Section Accessories()
            {
                // No Get or Set here, because Pick and Refresh treat Toggles sections as the
                // Accessories list; the title shows the limit that Pick enforces.
                return new Section { Title = "Аксессуары (до " + AppearanceCatalog.MaxAccessories + ")", Kind = Kind.Toggles, Options = AppearanceCatalog.Accessories, Columns = 2 };
            }
        }

        public sealed class Tab
        {
            public string Title;
            /// <summary>Камера приближается к лицу, когда открыта вкладка.</summary>
            public bool FaceFocus;
            public Section[] Sections;
        }

        /// <summary>Создание персонажа — полный образ.</summary>
        public static Tab[] CreatorTabs()
        {
            // Each call creates new Section instances, so two editors never share section objects.
            return new Tab[]
            {
                new Tab { Title = "Тело", Sections = new Section[]
                {
                    Section.Chips("База", AppearanceCatalog.Body, d => d.Body, (d, v) => d.Body = v),
                    Section.Chips("Форма лица", AppearanceCatalog.Head, d => d.Head, (d, v) => d.Head = v)
                } },
                new Tab { Title = "Кожа", Sections = new Section[]
                {
                    Section.Swatches("Тон кожи", AppearanceCatalog.Skin, SkinColor, d => d.Skin, (d, v) => d.Skin = v)
                } },
                new Tab { Title = "Лицо", FaceFocus = true, Sections = new Section[]
                {
                    Section.Chips("Выражение", AppearanceCatalog.Face, d => d.Face, (d, v) => d.Face = v),
                    Section.Chips("Глаза", AppearanceCatalog.Eyes, d => d.Eyes, (d, v) => d.Eyes = v)
                } },
                new Tab { Title = "Волосы", FaceFocus = true, Sections = new Section[]
                {
                    Section.Chips("Причёска", AppearanceCatalog.Hair, d => d.Hair, (d, v) => d.Hair = v),
                    Section.Swatches("Цвет волос", AppearanceCatalog.HairColor, HairSwatch, d => d.HairColor, (d, v) => d.HairColor = v)
                } },
                new Tab { Title = "Одежда", Sections = new Section[]
                {
                    TopSection(), TopColorSection(),
                    BottomSection(), BottomColorSection(),
                    ShoesSection(), ShoesColorSection()
                } },
                new Tab { Title = "Аксессуары", FaceFocus = true, Sections = new Section[]
                {
                    Section.Accessories()
                } }
            };
        }

        /// <summary>Гардероб в игре — только одежда и аксессуары.</summary>
        public static Tab[] WardrobeTabs()
        {
            // Reuses the same clothing section factories as the creator's clothes tab, so both
            // screens offer identical options.
            return new Tab[]
            {
                new Tab { Title = "Верх", Sections = new Section[] { TopSection(), TopColorSection() } },
                new Tab { Title = "Низ", Sections = new Section[] { BottomSection(), BottomColorSection() } },
                new Tab { Title = "Обувь", Sections = new Section[] { ShoesSection(), ShoesColorSection() } },
                new Tab { Title = "Аксессуары", FaceFocus = true, Sections = new Section[] { Section.Accessories() } }
            };
        }

        public static Section TopSection()
        {
            return Section.Chips("Верх", AppearanceCatalog.Top, d => d.Top, (d, v) => d.Top = v);
        }

        public static Section BottomSection()
        {
            return Section.Chips("Низ", AppearanceCatalog.Bottom, d => d.Bottom, (d, v) => d.Bottom = v);
        }

        public static Section ShoesSection()
        {
            return Section.Chips("Обувь", AppearanceCatalog.Shoes, d => d.Shoes, (d, v) => d.Shoes = v);
        }

        /// <summary>
        /// The three colour sections share the ClothColor palette and ClothSwatch, so the same ids
        /// appear in several sections; only the section title tells them apart.
        /// </summary>
        public static Section TopColorSection()
        {
            return Section.Swatches("Цвет верха", AppearanceCatalog.ClothColor, ClothSwatch, d => d.TopColor, (d, v) => d.TopColor = v);
        }

        public static Section BottomColorSection()
        {
            return Section.Swatches("Цвет низа", AppearanceCatalog.ClothColor, ClothSwatch, d => d.BottomColor, (d, v) => d.BottomColor = v);
        }

        public static Section ShoesColorSection()
        {
            return Section.Swatches("Цвет обуви", AppearanceCatalog.ClothColor, ClothSwatch, d => d.ShoesColor, (d, v) => d.ShoesColor = v);
        }

        /// <summary>
        /// Called on every Pick and Refresh instead of being cached, so the caller can replace the
        /// draft object; a null result makes both methods return without doing anything.
        /// </summary>
        private Func<AppearanceDto> draft;
        private Action changed;
        private Action<string> message;
        /// <summary>
        /// tabs, pages, tabHovers and tabLabels are parallel lists indexed by tab number.
        /// </summary>
        private readonly List<Tab> tabs = new List<Tab>();
        private readonly List<GameObject> pages = new List<GameObject>();
        private readonly List<UiHover> tabHovers = new List<UiHover>();
        private readonly List<Text> tabLabels = new List<Text>();
        /// <summary>
        /// Every option from every page in one list, so Refresh and PickByTitle can work without
        /// knowing which page an option is on.
        /// </summary>
        private readonly List<OptionView> options = new List<OptionView>();
        private readonly List<SectionView> sections = new List<SectionView>();
        /// <summary>
        /// Stays -1 until Select succeeds, so Current returns null before then.
        /// </summary>
        private int current = -1;

        private static readonly Color ChipNormal = new Color(1f, 0.95f, 0.88f, 0.94f);
        private static readonly Color ChipHover = new Color(1f, 1f, 1f, 1f);
        private static readonly Color ChipOn = UiKit.Accent;
        private static readonly Color ChipOnHover = UiKit.AccentHover;
        private static readonly Color TabNormal = new Color(1f, 1f, 1f, 0.12f);
        private static readonly Color TabHover = new Color(1f, 1f, 1f, 0.22f);

        public int CurrentTab
        {
            get { return current; }
        }

        public Tab Current
        {
            // Guards the -1 start value and any index beyond the built tabs.
            get { return current >= 0 && current < tabs.Count ? tabs[current] : null; }
        }

        public event Action<int> TabChanged;

        /// <summary>
        /// tabColumns is the number of tab buttons per row. Tabs are appended to the existing list,
        /// and all pages are built up front and left hidden.
        /// </summary>
        public void Build(RectTransform area, Tab[] tabList, int tabColumns, Func<AppearanceDto> getDraft, Action onChanged, Action<string> onMessage)
        {
            draft = getDraft;
            changed = onChanged;
            message = onMessage;
            tabs.AddRange(tabList);

            // Пока рамка не разложена, rect пустой — тогда ширину берём из sizeDelta.
            float width = area.rect.width > 1f ? area.rect.width : area.sizeDelta.x;

            // For example, 6 creator tabs in 3 columns give 2 rows; 4 wardrobe tabs in 3 columns
            // also give 2, since ceil(1.33) is 2.
            int rows = Mathf.CeilToInt(tabs.Count / (float)tabColumns);
            const float gap = 10f;
            const float tabHeight = 54f;
            // With a width of 600 and 3 columns: (600 - 2 × 10) / 3 ≈ 193.3 per tab.
            float tabWidth = (width - gap * (tabColumns - 1)) / tabColumns;

            for (int i = 0; i < tabs.Count; i++)
            {
                // Each lambda needs its own copy. Capturing i would leave every button holding
                // tabs.Count, which Select rejects.
                int index = i;
                Button button = UiKit.Button("Tab_" + i, area, tabs[i].Title, false, () => Select(index, true));
                // Anchored at the top left: x is column × (tabWidth + gap), y is -row × 64. Tab 4
                // with 3 columns lands in column 1, row 1, so at (203.3, -64) for a width of 600.
                UiFactory.Place(button.transform as RectTransform, new Vector2(0f, 1f), new Vector2((i % tabColumns) * (tabWidth + gap), -(i / tabColumns) * (tabHeight + gap)), new Vector2(tabWidth, tabHeight));
                Text label = button.GetComponentInChildren<Text>();
                label.fontSize = 24;
                label.color = UiKit.Cream;
                UiHover hover = button.GetComponent<UiHover>();
                hover.hoverScale = 1.02f;
                hover.SetColors(TabNormal, TabHover);
                tabHovers.Add(hover);
                tabLabels.Add(label);
            }

            // Two tab rows give 2 × 64 + 14 = 142; each page stretches over the area below that.
            float pageTop = rows * (tabHeight + gap) + 14f;
            for (int p = 0; p < tabs.Count; p++)
            {
                RectTransform page = UiFactory.CreateRect("Page_" + p, area);
                page.anchorMin = new Vector2(0f, 0f);
                page.anchorMax = new Vector2(1f, 1f);
                page.offsetMin = Vector2.zero;
                page.offsetMax = new Vector2(0f, -pageTop);
                BuildPage(page, tabs[p], width);
                // Every page starts hidden, so the caller must call Select to show one.
                page.gameObject.SetActive(false);
                pages.Add(page.gameObject);
            }
        }

        /// <summary>
        /// Stacks sections downward from the page top. top grows by each section's title height
        /// plus its rows of options.
        /// </summary>
        private void BuildPage(RectTransform page, Tab tab, float width)
        {
            float top = 0f;
            foreach (Section section in tab.Sections)
            {
                Text title = UiKit.Text("Title", page, section.Title, 26, UiKit.Cream, TextAnchor.MiddleLeft);
                UiFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(4f, -top), new Vector2(width - 8f, 36f));
                // Kept so Refresh can append the current choice to swatch section titles.
                sections.Add(new SectionView { Section = section, Title = title });
                top += 44f;

                bool swatches = section.Kind == Kind.Swatches;
                // Swatches use one column per option, so the whole palette sits in one row.
                int columns = swatches ? section.Options.Length : section.Columns;
                float gap = swatches ? 8f : 10f;
                float cellWidth = (width - gap * (columns - 1)) / columns;
                // Swatches are square with a side of at most 64. For example, a width of 600 with
                // 8 colours gives (600 - 56) / 8 = 68, capped to 64, and cellWidth becomes 64 so
                // the squares sit 72 apart.
                float rowHeight = swatches ? Mathf.Min(64f, cellWidth) : 54f;
                if (swatches)
                {
                    cellWidth = rowHeight;
                }

                for (int i = 0; i < section.Options.Length; i++)
                {
                    string id = section.Options[i];
                    OptionView view = new OptionView { Section = section, Id = id };
                    // Fills left to right, then wraps. With 3 columns, option 4 sits in column 1
                    // of row 1.
                    Vector2 pos = new Vector2((i % columns) * (cellWidth + gap), -top - (i / columns) * (rowHeight + gap));
                    if (section.Kind == Kind.Swatches)
                    {
                        BuildSwatch(page, view, pos, new Vector2(rowHeight, rowHeight));
                    }
                    else
                    {
                        BuildChip(page, view, pos, new Vector2(cellWidth, rowHeight));
                    }

                    options.Add(view);
                }

                // For example, 7 chips in 3 columns take 3 rows: 3 × 64 + 14 = 206 added to top.
                top += Mathf.CeilToInt(section.Options.Length / (float)columns) * (rowHeight + gap) + 14f;
            }
        }

        private void BuildChip(RectTransform page, OptionView view, Vector2 pos, Vector2 size)
        {
            // The click lambda captures this view, so Pick receives the option's section and id.
            Button button = UiKit.Button("Opt_" + view.Id, page, AppearanceCatalog.Label(view.Id), false, () => Pick(view));
            UiFactory.Place(button.transform as RectTransform, new Vector2(0f, 1f), pos, size);
            button.GetComponentInChildren<Text>().fontSize = 24;
            view.Button = button;
            view.Hover = button.GetComponent<UiHover>();
            view.Hover.hoverScale = 1.03f;
        }

        private void BuildSwatch(RectTransform page, OptionView view, Vector2 pos, Vector2 size)
        {
            // A swatch is a cream ring panel behind a coloured button inset by 5 units. Refresh
            // enables the ring only for the chosen colour, which shows it as a border.
            RectTransform root = UiFactory.CreateRect("Swatch_" + view.Id, page);
            UiFactory.Place(root, new Vector2(0f, 1f), pos, size);

            Image ring = UiKit.Panel("Ring", root, UiKit.Cream);
            UiFactory.Stretch(ring.rectTransform);
            // Raycasts are turned off so clicks pass through the ring to the button above it.
            ring.raycastTarget = false;
            view.Ring = ring;

            Button button = UiFactory.CreateButton("Button", root, string.Empty, () => Pick(view));
            Image image = (Image)button.targetGraphic;
            image.sprite = UiKit.Rounded;
            image.type = Image.Type.Sliced;
            // The built-in transition is turned off because UiHover drives the colours and the
            // scale.
            button.transition = Selectable.Transition.None;
            // After stretching, the 5-unit insets leave a strip of ring visible around the fill.
            UiFactory.Stretch(button.transform as RectTransform);
            (button.transform as RectTransform).offsetMin = new Vector2(5f, 5f);
            (button.transform as RectTransform).offsetMax = new Vector2(-5f, -5f);
            Color fill = view.Section.SwatchColor != null ? view.Section.SwatchColor(view.Id) : Color.white;
            UiHover hover = button.gameObject.AddComponent<UiHover>();
            // The hover colour is the fill moved 25% toward white.
            hover.Setup(button, image, fill, Color.Lerp(fill, Color.white, 0.25f));
            hover.hoverScale = 1.08f;
            // Only the option with this id gets a small text mark over its fill.
            if (view.Id == "cloth_color_default_01")
            {
                Text mark = UiKit.Text("Mark", button.transform, "исх.", 18, UiKit.Ink, TextAnchor.MiddleCenter);
                UiFactory.Stretch(mark.rectTransform);
            }

            view.Button = button;
            view.Hover = hover;
        }

        /// <summary>
        /// Applies one click to the draft, then refreshes all option visuals and notifies the
        /// caller. Nothing happens without a draft.
        /// </summary>
        private void Pick(OptionView view)
        {
            AppearanceDto dto = draft != null ? draft() : null;
            if (dto == null)
            {
                return;
            }

            if (view.Section.Kind == Kind.Toggles)
            {
                if (dto.Accessories == null)
                {
                    dto.Accessories = new List<string>();
                }

                // Toggles remove an accessory that is already worn and add one while under the
                // limit. At the limit, only the message is sent: no sound, no Refresh and no
                // changed callback.
                if (dto.Accessories.Contains(view.Id))
                {
                    dto.Accessories.Remove(view.Id);
                }
                else if (dto.Accessories.Count < AppearanceCatalog.MaxAccessories)
                {
                    dto.Accessories.Add(view.Id);
                }
                else
                {
                    if (message != null)
                    {
                        message("Не больше " + AppearanceCatalog.MaxAccessories + " аксессуаров");
                    }

                    return;
                }
            }
            else
            {
                // Clicking the current value returns early, so no sound plays and the changed
                // callback does not fire.
                if (view.Section.Get(dto) == view.Id)
                {
                    return;
                }

                view.Section.Set(dto, view.Id);
            }

            CozySound.PlayUi("ui_click");
            Refresh();
            if (changed != null)
            {
                changed();
            }
        }

        /// <summary>
        /// Lets code pick an option without a click. The title prefix tells apart sections that
        /// share ids, such as the three cloth colour sections. Matching ignores case and stops at
        /// the first match. The result is true whenever a match is found, even if Pick then changes
        /// nothing.
        /// </summary>
        public bool PickByTitle(string titleStart, string id)
        {
            foreach (OptionView view in options)
            {
                if (view.Id == id && view.Section.Title.StartsWith(titleStart, StringComparison.OrdinalIgnoreCase))
                {
                    Pick(view);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An out-of-range index is ignored and current keeps its value. Otherwise the matching
        /// page is shown and all the others are hidden.
        /// </summary>
        public void Select(int index, bool sound = false)
        {
            if (index < 0 || index >= tabs.Count)
            {
                return;
            }

            current = index;
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].SetActive(i == index);
            }

            for (int t = 0; t < tabHovers.Count; t++)
            {
                bool on = t == index;
                // The selected tab takes the accent colours with ink text; the others go back to
                // the translucent colours with cream text.
                tabHovers[t].SetColors(on ? UiKit.Accent : TabNormal, on ? UiKit.AccentHover : TabHover);
                tabLabels[t].color = on ? UiKit.Ink : UiKit.Cream;
            }

            if (sound)
            {
                CozySound.PlayUi("ui_click");
            }

            // Raised even when index is already the current tab.
            if (TabChanged != null)
            {
                TabChanged(index);
            }
        }

        /// <summary>
        /// Must be called after Build and whenever the draft changes outside Pick, because options
        /// only show the state of the last Refresh. Chips and toggles recolour through their hover;
        /// swatches show or hide their ring.
        /// </summary>
        public void Refresh()
        {
            AppearanceDto dto = draft != null ? draft() : null;
            if (dto == null)
            {
                return;
            }

            foreach (OptionView view in options)
            {
                // Toggles count as chosen when their id is in Accessories; other kinds compare Get
                // with the option id.
                bool chosen = view.Section.Kind == Kind.Toggles ? dto.Accessories != null && dto.Accessories.Contains(view.Id) : view.Section.Get(dto) == view.Id;
                if (view.Section.Kind == Kind.Swatches)
                {
                    if (view.Ring != null)
                    {
                        view.Ring.enabled = chosen;
                    }
                }
                else if (view.Hover != null)
                {
                    view.Hover.SetColors(chosen ? ChipOn : ChipNormal, chosen ? ChipOnHover : ChipHover);
                }
            }

            foreach (SectionView view in sections)
            {
                if (view.Section.Kind == Kind.Swatches)
                {
                    // The label is rebuilt from the unchanged Section.Title each time, so repeated
                    // refreshes never stack suffixes.
                    view.Title.text = view.Section.Title + ": " + AppearanceCatalog.Label(view.Section.Get(dto));
                }
            }
        }

        /// <summary>
        /// Returns a fixed colour for each known skin id and white for any other id.
        /// </summary>
        public static Color SkinColor(string id)
        {
            switch (id)
            {
                case "skin_light_01": return new Color(0.98f, 0.86f, 0.77f);
                case "skin_medium_01": return new Color(0.93f, 0.74f, 0.58f);
                case "skin_tan_01": return new Color(0.78f, 0.56f, 0.40f);
                case "skin_dark_01": return new Color(0.46f, 0.31f, 0.23f);
                default: return Color.white;
            }
        }

        public static Color HairSwatch(string id)
        {
            float[] rgb;
            // Catalogue entries are read as three floats for red, green and blue. A null id is
            // checked before the lookup and falls back to white.
            return id != null && AppearanceCatalog.HairColors.TryGetValue(id, out rgb) ? new Color(rgb[0], rgb[1], rgb[2]) : Color.white;
        }

        public static Color ClothSwatch(string id)
        {
            float[] rgb;
            // Unknown or null ids fall back to a near-white rather than pure white.
            return id != null && AppearanceCatalog.ClothColors.TryGetValue(id, out rgb) ? new Color(rgb[0], rgb[1], rgb[2]) : new Color(0.98f, 0.97f, 0.95f);
        }

        /// <summary>
        /// Ring is set only for swatches, while Button and Hover are set for every option.
        /// </summary>
        private sealed class OptionView
        {
            public Section Section;
            public string Id;
            public Button Button;
            public UiHover Hover;
            public Image Ring;
        }

        private sealed class SectionView
        {
            public Section Section;
            public Text Title;
        }
    }

}
