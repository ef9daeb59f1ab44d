using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Низкоуровневая сборка интерфейса в коде: холсты, прямоугольники, панели, тексты, кнопки, поля ввода.
    /// Плюс общее состояние HUD: открытые модальные окна, ввод текста и Esc, занятый за кадр.
    /// Объекты получают имена, с которыми их создали, — по ним их ищут вызывающие.
    /// </summary>
    public static class UiFactory
    {
        /// <summary>The canvases are laid out for this screen; the scaler fits it to the real one.</summary>
        public static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);

        public static readonly Color TextLight = new Color(1.00f, 0.96f, 0.90f, 1f);
        public static readonly Color TextDark = new Color(0.22f, 0.16f, 0.13f, 1f);
        public static readonly Color PanelColor = new Color(0.12f, 0.09f, 0.08f, 0.86f);
        public static readonly Color ButtonColor = new Color(1.00f, 0.93f, 0.84f, 0.95f);

        static readonly HashSet<object> modalOwners = new HashSet<object>();
        static int escapeFrame = -1;
        static Font defaultFont;

        /// <summary>Statics outlive a play session when domain reload is off, so they are cleared here.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        { modalOwners.Clear(); escapeFrame = -1; defaultFont = null; }

        /// <summary>The engine's built-in UI font.</summary>
        public static Font DefaultFont
        {
            get
            {
                if (defaultFont == null) defaultFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return defaultFont;
            }
        }

        // ------------------------------------------------------------------ modal windows, typing, Esc

        /// <summary>True while at least one window has declared itself modal.</summary>
        public static bool ModalOpen
        {
            get
            {
                // An owner destroyed without closing (scene teardown) no longer holds the HUD.
                modalOwners.RemoveWhere(o => o is Object unityObject && unityObject == null);
                return modalOwners.Count > 0;
            }
        }

        /// <summary>Each owner opens and closes its own entry; repeated calls with the same state change nothing.</summary>
        public static void SetModal(object owner, bool open)
        {
            if (owner == null) return;
            if (open) modalOwners.Add(owner);
            else modalOwners.Remove(owner);
        }

        /// <summary>True while a focused input field holds the keyboard, so hotkeys stay quiet.</summary>
        public static bool IsTyping()
        {
            EventSystem system = EventSystem.current;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            InputField field = selected != null ? selected.GetComponent<InputField>() : null;
            return field != null && field.isFocused;
        }

        /// <summary>Marks this frame's Esc press as handled, so later handlers (the pause menu) leave it alone.</summary>
        public static void ConsumeEscape()
        {
            escapeFrame = Time.frameCount;
        }

        /// <summary>True only during the frame in which ConsumeEscape was called.</summary>
        public static bool EscapeConsumed => escapeFrame == Time.frameCount;

        // ------------------------------------------------------------------ canvases and layout

        public static void EnsureEventSystem()
        {
            if (Object.FindAnyObjectByType<EventSystem>() != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
        }

        /// <summary>A root overlay canvas, scaled with the screen from 1920×1080, with a raycaster for clicks.</summary>
        public static Canvas CreateCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform CreateRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            var rect = (RectTransform)go.transform;
            if (parent != null) rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>Fills the parent: anchors 0..1, no offsets.</summary>
        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Pins the rect to one point of its parent: anchor and pivot are the same point, so pos is measured from
        /// that corner or edge to the same point of the rect (top-left (0,1) with pos (16,-16) sits 16 px in).
        /// </summary>
        public static void Place(RectTransform rect, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.sizeDelta = size;
            rect.anchoredPosition = pos;
        }

        // ------------------------------------------------------------------ widgets

        public static Image CreatePanel(string name, Transform parent, Color color)
        {
            var image = CreateRect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>A label in the default font; labels never catch clicks, what lies under them does.</summary>
        public static Text CreateText(string name, Transform parent, string text, int size, Color color, TextAnchor alignment)
        {
            var label = CreateRect(name, parent).gameObject.AddComponent<Text>();
            label.font = DefaultFont;
            label.text = text ?? string.Empty;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A button: an Image that takes the clicks (its targetGraphic) and a stretched "Text" label.</summary>
        public static Button CreateButton(string name, Transform parent, string label, UnityAction onClick)
        {
            var image = CreatePanel(name, parent, ButtonColor);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var text = CreateText("Text", image.transform, label, 26, TextDark, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform);
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>A single-line input field: an Image background, a "Placeholder" hint and the "Text" it edits.</summary>
        public static InputField CreateInput(string name, Transform parent, string placeholder, string value)
        {
            var image = CreatePanel(name, parent, Color.white);
            var input = image.gameObject.AddComponent<InputField>();
            input.targetGraphic = image;
            input.lineType = InputField.LineType.SingleLine;

            var hint = CreateText("Placeholder", image.transform, placeholder, 26, new Color(TextDark.r, TextDark.g, TextDark.b, 0.45f), TextAnchor.MiddleLeft);
            hint.fontStyle = FontStyle.Italic;
            Inset(hint.rectTransform);
            var text = CreateText("Text", image.transform, string.Empty, 26, TextDark, TextAnchor.MiddleLeft);
            text.supportRichText = false;
            Inset(text.rectTransform);

            input.placeholder = hint;
            input.textComponent = text;
            input.text = value ?? string.Empty;
            return input;
        }

        static void Inset(RectTransform rect)
        {
            Stretch(rect);
            rect.offsetMin = new Vector2(16f, 6f);
            rect.offsetMax = new Vector2(-16f, -6f);
        }
    }
}
