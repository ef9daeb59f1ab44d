/*
 * Builds and runs a modal settings window whose four tabbed pages edit a working SettingsData copy
 * held in draft. Build lays out every page once, and each selector or slider row registers a
 * refresher closure. A row change writes into draft and then reruns every refresher, so labels
 * that depend on other values update too. Open must come after Build: it clones the current
 * settings again, reloads the resolution list and the name, and makes the window modal. Apply
 * passes draft to GameSettings, may rename the profile, then clones again; Close hides the window
 * and runs the close callback once.
 */
using System;
using System.Collections.Generic;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Settings window — graphics, controls, sound and profile name.
    /// Changes are made to a working copy of the settings and are applied and saved only on
    /// «Применить»: closing with «Назад» leaves the saved settings as they were. Reset brings
    /// the defaults back into the form without saving them.
    /// </summary>
    public sealed class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Label tables indexed straight by the draft values; Quality and WindowMode are wrapped
        /// into 0–2 before use, so three names each are needed.
        /// </summary>
        static readonly string[] QualityNames = { "Низкое", "Среднее", "Высокое" };
        static readonly string[] WindowNames = { "Окно", "Полный экран", "Без рамки" };
        /// <summary>
        /// Cycle order for the FPS row; 0 is shown as no limit because the label treats any value ≤
        /// 0 that way.
        /// </summary>
        static readonly int[] FpsValues = { 30, 60, 120, 0 };
        /// <summary>
        /// Four tabs; Build creates one page per entry and fills pages 0–3 in this order.
        /// </summary>
        static readonly string[] Tabs = { "Графика", "Управление", "Звук", "Профиль" };

        // Список клавиш для вкладки «Управление».
        public static readonly string[,] KeyList =
        {
            { "W A S D", "ходить" }, { "Shift", "бег" }, { "ПКМ + мышь", "повернуть камеру" },
            { "Колесо мыши", "приблизить / отдалить" }, { "V / колесо до упора", "вид от 1-го / 3-го лица" },
            { "Alt (1-е лицо)", "показать курсор" }, { "E", "сесть / встать" },
            { "Пробел", "прыжок / встать" }, { "1 – 4", "эмоции" }, { "Esc", "пауза / отмена" },
            { "O", "друзья" }, { "P", "фоторежим" }, { "Фото: Пробел, H", "снимок, скрыть панель" },
            { "Enter", "чат (Enter — отправить)" }, { "Обустройство: ЛКМ", "взять / поставить" },
            { "Обустройство: R, Q, E", "повернуть предмет" }, { "Обустройство: G", "сетка" },
            { "Обустройство: Delete, X", "убрать в инвентарь" },
        };

        /// <summary>
        /// pages[i] and tabButtons[i] belong to tab i; SelectTab walks both lists by the same
        /// index.
        /// </summary>
        readonly List<GameObject> pages = new List<GameObject>();
        readonly List<Button> tabButtons = new List<Button>();
        /// <summary>
        /// One closure per selector or slider row, including the chat rows; RefreshAll calls them
        /// in creation order.
        /// </summary>
        readonly List<Action> refreshers = new List<Action>();
        /// <summary>
        /// Reloaded from GameSettings.Resolutions on every Open; an empty list makes the resolution
        /// arrows do nothing.
        /// </summary>
        List<Vector2Int> resolutions = new List<Vector2Int>();

        GameObject root;
        RectTransform card;
        Text statusText;
        InputField nameField;
        int tab;
        /// <summary>
        /// Working copy that all rows read and write; replaced on Open, Apply and Reset, so
        /// closures always read the field rather than a saved reference.
        /// </summary>
        SettingsData draft;
        Func<string> getName;
        Action<string> setName;
        /// <summary>
        /// Set by Open and cleared by Close before it is invoked.
        /// </summary>
        Action closed;

        public bool IsOpen { get { return root != null && root.activeSelf; } }
        public SettingsData Draft { get { return draft; } }
        public int CurrentTab { get { return tab; } }

        /// <param name="nameGetter">Имя аккаунта для поля «Профиль».</param>
        /// <param name="nameSetter">Вызывается при «Применить», если имя заполнено и изменилось.</param>
        public void Build(Transform overlay, Func<string> nameGetter, Action<string> nameSetter)
        {
            getName = nameGetter;
            setName = nameSetter;
            draft = GameSettings.Current.Clone();

            var dim = UiFactory.CreatePanel("SettingsWindow", overlay, new Color(0.06f, 0.04f, 0.04f, 0.55f));
            UiFactory.Stretch(dim.rectTransform);
            root = dim.gameObject;

            var panel = UiKit.Panel("Card", dim.transform, UiKit.Card);
            card = panel.rectTransform;
            UiFactory.Place(card, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1120f, 852f));
            UiKit.Appear(panel.gameObject, 0f, new Vector2(0f, -30f), 0.96f, 0.35f).back = true;

            var title = UiKit.Text("Title", card, "Настройки", 46, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(48f, -26f), new Vector2(500f, 60f));
            UiKit.Shadow(title, 2f, 0.40f);

            for (int i = 0; i < Tabs.Length; i++)
            {
                // Copy of the loop variable so each tab button's lambda selects its own tab rather
                // than the final value of i.
                int index = i;
                var button = UiKit.Button("Tab_" + i, card, Tabs[i], false, () => SelectTab(index));
                // Tabs sit 250 apart: tab 0 at x 48, tab 3 at x 798.
                UiFactory.Place((RectTransform)button.transform, new Vector2(0f, 1f), new Vector2(48f + i * 250f, -104f), new Vector2(236f, 58f));
                button.GetComponentInChildren<Text>().fontSize = 26;
                tabButtons.Add(button);

                var page = UiFactory.CreateRect("Page_" + i, card).gameObject;
                UiFactory.Place((RectTransform)page.transform, new Vector2(0.5f, 1f), new Vector2(0f, -186f), new Vector2(1024f, 552f));
                pages.Add(page);
            }

            // Page order matches Tabs: graphics, controls, sound, profile.
            BuildGraphics(pages[0].transform);
            BuildControls(pages[1].transform);
            BuildSound(pages[2].transform);
            BuildProfile(pages[3].transform);

            var apply = UiKit.Button("Apply", card, "Применить", true, Apply);
            UiFactory.Place((RectTransform)apply.transform, new Vector2(1f, 0f), new Vector2(-48f, 34f), new Vector2(260f, 66f));
            var reset = UiKit.Button("Reset", card, "Сбросить", false, ResetDraft);
            UiFactory.Place((RectTransform)reset.transform, new Vector2(1f, 0f), new Vector2(-326f, 34f), new Vector2(220f, 66f));
            var back = UiKit.Button("Back", card, "Назад", false, Close);
            UiFactory.Place((RectTransform)back.transform, new Vector2(0f, 0f), new Vector2(48f, 34f), new Vector2(220f, 66f));

            statusText = UiKit.Text("Status", card, string.Empty, 24, UiKit.Muted, TextAnchor.MiddleCenter);
            UiFactory.Place(statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(-110f, 110f), new Vector2(640f, 40f));

            // The window stays hidden until Open.
            root.SetActive(false);
        }

        // ------------------------------------------------------------------ вкладки

        void BuildGraphics(Transform p)
        {
            float y = 0f;
            // Each Selector call moves y down 72, stacking rows from the top of the page.
            Selector(p, "Качество графики", ref y, () => QualityNames[draft.Quality],
                d => draft.Quality = Wrap(draft.Quality + d, 3));
            Selector(p, "Разрешение", ref y, () =>
            {
                var res = CurrentResolution();
                return res.x + " × " + res.y;
            }, d =>
            {
                if (resolutions.Count == 0) return;
                var current = CurrentResolution();
                int index = resolutions.IndexOf(current);
                // A resolution not in the list jumps to the last entry in either direction;
                // otherwise it wraps, e.g. index 0 with d = −1 in a 5-item list gives 4.
                index = index < 0 ? resolutions.Count - 1 : Wrap(index + d, resolutions.Count);
                draft.Width = resolutions[index].x;
                draft.Height = resolutions[index].y;
            });
            Selector(p, "Режим окна", ref y, () => WindowNames[CurrentWindowMode()],
                d => draft.WindowMode = Wrap(CurrentWindowMode() + d, 3));
            Selector(p, "Вертикальная синхронизация", ref y, () => draft.VSync ? "Вкл" : "Выкл",
                _ => draft.VSync = !draft.VSync);
            Selector(p, "Лимит FPS", ref y, () =>
            {
                // VSync is only noted in the label; the stored limit is kept either way.
                string label = draft.FpsLimit <= 0 ? "Без лимита" : draft.FpsLimit.ToString();
                return draft.VSync ? label + " (VSync)" : label;
            }, d =>
            {
                int index = Array.IndexOf(FpsValues, draft.FpsLimit);
                // An unlisted limit counts as index 1 (60), so › gives 120 and ‹ gives 30; from 0
                // (no limit), › wraps to 30.
                draft.FpsLimit = FpsValues[Wrap((index < 0 ? 1 : index) + d, FpsValues.Length)];
            });
            // At low quality the label shows Off, but the arrows still flip the stored Mirrors
            // flag.
            Selector(p, "Отражения в зеркалах", ref y, () =>
                draft.Quality == SettingsData.QualityLow ? "Выкл (низкое качество)" : (draft.Mirrors ? "Вкл" : "Выкл"),
                _ => draft.Mirrors = !draft.Mirrors);
            // The row is built only when GameSettings.HasRenderScale is true; otherwise
            // RenderScale is left untouched here.
            if (GameSettings.HasRenderScale)
                SliderRow(p, "Масштаб рендера", ref y, 0.5f, 1f,
                    () => draft.RenderScale,
                    v => draft.RenderScale = Mathf.Round(v * 20f) / 20f,
                    v => Mathf.RoundToInt(v * 100f) + "%");
        }

        void BuildControls(Transform p)
        {
            float y = 0f;
            // Same 0.05 snapping as render scale, shown with two decimals, e.g. "×1.25".
            SliderRow(p, "Чувствительность мыши", ref y, 0.2f, 3f,
                () => draft.MouseSensitivity,
                v => draft.MouseSensitivity = Mathf.Round(v * 20f) / 20f,
                v => "×" + v.ToString("0.00"));
            Selector(p, "Инверсия по вертикали", ref y, () => draft.InvertY ? "Вкл" : "Выкл",
                _ => draft.InvertY = !draft.InvertY);
            Selector(p, "Камера по умолчанию", ref y, () =>
                draft.FirstPersonCamera ? "От первого лица" : "От третьего лица",
                _ => draft.FirstPersonCamera = !draft.FirstPersonCamera);

            var keysTitle = UiKit.Text("KeysTitle", p, "Клавиши", 28, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(keysTitle.rectTransform, new Vector2(0f, 1f), new Vector2(0f, y - 8f), new Vector2(400f, 40f));
            y -= 48f;

            // Две колонки; шаг и кегль сжимаются так, чтобы всё влезло в высоту вкладки.
            int total = KeyList.GetLength(0);
            // Left column takes the first half, rounded up: 18 entries give 9 rows per column.
            int rows = (total + 1) / 2;
            // Row height fills what remains of 494 below y: after three rows and the title, y is
            // −264, so (494 − 264) / 9 ≈ 25.6, capped at 38.
            float rowH = Mathf.Min(38f, (494f + y) / Mathf.Max(1, rows));
            // Short rows use the smaller font; with the trace above rowH is below 34, so 20.
            int keyFont = rowH >= 34f ? 22 : 20;
            for (int i = 0; i < total; i++)
            {
                float x = i < rows ? 0f : 520f;
                // Entries past the first column restart at the top of the right column at x 520.
                float rowY = y - (i < rows ? i : i - rows) * rowH;
                var keyName = UiKit.Text("Key_" + i, p, KeyList[i, 0], keyFont, UiKit.AccentHover, TextAnchor.MiddleLeft);
                UiFactory.Place(keyName.rectTransform, new Vector2(0f, 1f), new Vector2(x, rowY), new Vector2(250f, rowH - 2f));
                var keyWhat = UiKit.Text("KeyWhat_" + i, p, KeyList[i, 1], keyFont, UiKit.Muted, TextAnchor.MiddleLeft);
                UiFactory.Place(keyWhat.rectTransform, new Vector2(0f, 1f), new Vector2(x + 250f, rowY), new Vector2(260f, rowH - 2f));
            }
        }

        void BuildSound(Transform p)
        {
            float y = 0f;
            // Shared formatter for all three volume sliders, e.g. 0.456 → "46%".
            Func<float, string> percent = v => Mathf.RoundToInt(v * 100f) + "%";
            // Volumes are stored unrounded, in the range 0–1 set by the slider.
            SliderRow(p, "Общая громкость", ref y, 0f, 1f, () => draft.MasterVolume, v => draft.MasterVolume = v, percent);
            SliderRow(p, "Музыка", ref y, 0f, 1f, () => draft.MusicVolume, v => draft.MusicVolume = v, percent);
            SliderRow(p, "Эффекты", ref y, 0f, 1f, () => draft.EffectsVolume, v => draft.EffectsVolume = v, percent);
            var note = UiKit.Text("Note", p, "«Музыка» — мелодии меню и квартиры, «Эффекты» — шаги, двери, карты, интерфейс и фон за окном.",
                22, UiKit.Muted, TextAnchor.UpperLeft);
            UiFactory.Place(note.rectTransform, new Vector2(0f, 1f), new Vector2(0f, y - 16f), new Vector2(1000f, 60f));
        }

        void BuildProfile(Transform p)
        {
            var label = UiKit.Text("NameLabel", p, "Имя", 28, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(label.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(380f, 64f));

            nameField = UiKit.Input("NameField", p, "Как тебя зовут?", string.Empty);
            // Input is capped at 24 characters; the text is checked again by SanitizeDisplayName
            // in Apply.
            nameField.characterLimit = 24;
            UiFactory.Place((RectTransform)nameField.transform, new Vector2(0f, 1f), new Vector2(400f, -2f), new Vector2(600f, 60f));

            var note = UiKit.Text("Note", p,
                "Имя сохраняется в профиле на этом компьютере (профиль «" + AppLaunch.Options.Profile +
                "»). Сервер входа пока помнит имя первого входа — друзья увидят новое имя, когда появится смена имени на сервере.",
                22, UiKit.Muted, TextAnchor.UpperLeft);
            UiFactory.Place(note.rectTransform, new Vector2(0f, 1f), new Vector2(0f, -86f), new Vector2(1000f, 90f));

            // Цветовые настройки чата.
            float chatY = -244f;
            // Chat rows get draft through a lambda so they see the current copy after it is
            // replaced; each row added through this callback moves the captured chatY down 72 from
            // −244.
            ChatSettings.AddRows(p, -196f, () => draft,
                (l, v, s) => Selector(p, l, ref chatY, v, s));
        }

        // ------------------------------------------------------------------ строки

        void Selector(Transform p, string label, ref float y, Func<string> value, Action<int> step)
        {
            // The label text is used in child object names, so each row on a page needs a distinct
            // label.
            var labelText = UiKit.Text(label + "Label", p, label, 28, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(labelText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, y), new Vector2(400f, 64f));

            var valueText = UiKit.Text(label + "Value", p, string.Empty, 28, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Place(valueText.rectTransform, new Vector2(0f, 1f), new Vector2(476f, y), new Vector2(448f, 64f));

            // step runs before RefreshAll, so every row, not only this one, shows the new draft.
            var prev = UiKit.Button(label + "Prev", p, "‹", false, () => { step(-1); RefreshAll(); });
            UiFactory.Place((RectTransform)prev.transform, new Vector2(0f, 1f), new Vector2(400f, y - 4f), new Vector2(60f, 56f));
            var next = UiKit.Button(label + "Next", p, "›", false, () => { step(1); RefreshAll(); });
            UiFactory.Place((RectTransform)next.transform, new Vector2(0f, 1f), new Vector2(940f, y - 4f), new Vector2(60f, 56f));

            var box = UiKit.Panel(label + "Bg", p, new Color(1f, 1f, 1f, 0.06f));
            // The background ignores clicks so it does not block the arrow buttons.
            box.raycastTarget = false;
            UiFactory.Place(box.rectTransform, new Vector2(0f, 1f), new Vector2(470f, y - 4f), new Vector2(460f, 56f));
            // Moves the background to the value text's slot so it is drawn behind that text.
            box.transform.SetSiblingIndex(valueText.transform.GetSiblingIndex());

            // The value label stays empty until the first RefreshAll, which Open performs.
            refreshers.Add(() => valueText.text = value());
            y -= 72f;
        }

        void SliderRow(Transform p, string label, ref float y, float min, float max,
            Func<float> get, Action<float> set, Func<float, string> format)
        {
            var labelText = UiKit.Text(label + "Label", p, label, 28, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(labelText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, y), new Vector2(400f, 64f));
            var valueText = UiKit.Text(label + "Value", p, string.Empty, 26, UiKit.Cream, TextAnchor.MiddleRight);
            UiFactory.Place(valueText.rectTransform, new Vector2(0f, 1f), new Vector2(860f, y), new Vector2(140f, 64f));

            // Set while a refresher moves the slider, so the change handler does not write that
            // value back into draft.
            bool refreshing = false;
            Slider slider = null;
            slider = UiKit.Slider(label + "Slider", p, min, max, get(), v =>
            {
                if (refreshing) return;
                set(v);
                // Shows the stored value after set, so any snapping done by set is what the user
                // sees.
                valueText.text = format(get());
            });
            UiFactory.Place((RectTransform)slider.transform, new Vector2(0f, 1f), new Vector2(410f, y - 12f), new Vector2(430f, 40f));

            refreshers.Add(() =>
            {
                refreshing = true;
                // This assignment can trigger the change handler; the flag makes it return early.
                slider.value = get();
                refreshing = false;
                valueText.text = format(get());
            });
            y -= 72f;
        }

        static int Wrap(int i, int n)
        {
            // Modulo that stays in 0..n−1 for negative input: Wrap(−1, 3) = 2, Wrap(3, 3) = 0. n
            // must be positive.
            return ((i % n) + n) % n;
        }

        Vector2Int CurrentResolution()
        {
            // A width or height of zero or less means the current screen size is used for display
            // and lookup.
            if (draft.Width > 0 && draft.Height > 0) return new Vector2Int(draft.Width, draft.Height);
            return new Vector2Int(Screen.width, Screen.height);
        }

        int CurrentWindowMode()
        {
            // A negative WindowMode falls back to the mode the screen is in now.
            return draft.WindowMode < 0 ? GameSettings.FromFullScreenMode(Screen.fullScreenMode) : draft.WindowMode;
        }

        void RefreshAll()
        {
            for (int i = 0; i < refreshers.Count; i++) refreshers[i]();
        }

        // ------------------------------------------------------------------ окно

        public void Open(Action onClosed)
        {
            // Cloning again drops edits left over from an earlier visit that was closed without
            // Apply.
            closed = onClosed;
            draft = GameSettings.Current.Clone();
            resolutions = GameSettings.Resolutions();
            if (nameField != null && getName != null) nameField.text = getName() ?? string.Empty;
            statusText.text = string.Empty;
            root.SetActive(true);
            // Last sibling is drawn on top of the other overlay children.
            root.transform.SetAsLastSibling();
            // Reopens on the last tab used.
            SelectTab(tab);
            RefreshAll();
            UiFactory.SetModal(this, true);
            Debug.Log("[Cozy] settings window open");
        }

        public void Close()
        {
            // A second Close, or one before Open, does nothing and does not run the callback.
            if (!IsOpen) return;
            root.SetActive(false);
            UiFactory.SetModal(this, false);
            var done = closed;
            // Cleared before the call so a Close made from inside the callback cannot run it
            // again.
            closed = null;
            if (done != null) done();
        }

        public void SelectTab(int index)
        {
            // Out-of-range indexes snap to the first or last tab, e.g. 7 → 3.
            tab = Mathf.Clamp(index, 0, pages.Count - 1);
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].SetActive(i == tab);
                var hover = tabButtons[i].GetComponent<UiHover>();
                if (hover != null)
                    hover.SetColors(i == tab ? UiKit.Accent : UiKit.Secondary,
                        i == tab ? UiKit.AccentHover : UiKit.SecondaryHover);
            }
        }

        public void Apply()
        {
            // Applies and saves draft before the name is handled, so settings are stored even when
            // the name is rejected.
            GameSettings.Apply(draft, true);

            string status = "Настройки сохранены.";
            if (nameField != null && setName != null)
            {
                // A null result means the name was rejected; the settings stay saved and the old
                // name stays.
                string name = LaunchOptions.SanitizeDisplayName(nameField.text);
                if (name == null)
                    status = "Имя не может быть пустым — настройки сохранены, имя прежнее.";
                else if (getName == null || name != getName())
                {
                    setName(name);
                    status = "Сохранено. Имя: " + name;
                }
            }
            // A fresh copy of the applied settings, so later edits do not touch what was just
            // applied.
            draft = GameSettings.Current.Clone();
            statusText.text = status;
            RefreshAll();
        }

        public void ResetDraft()
        {
            // Defaults only fill the form; nothing is saved until Apply.
            draft = new SettingsData();
            statusText.text = "Значения по умолчанию — нажмите «Применить».";
            RefreshAll();
        }

        void OnDestroy()
        {
            // Releases the modal state if the window is destroyed while still open.
            UiFactory.SetModal(this, false);
        }
    }
}
