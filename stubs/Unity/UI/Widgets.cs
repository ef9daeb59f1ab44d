// Stand-in for Unity's uGUI widgets the client (002) builds: InputField, Slider, Toggle, ScrollRect, RawImage,
// CanvasGroup, Shadow/Outline, RectMask2D, the vertical layout group with its fitter and elements, and
// RectTransformUtility. They keep their state and raise their events; nothing is drawn.
//   InputField: focused while it is the EventSystem's selection (a click, also on the field still selected after its
//   edit ended, or ActivateInputField); while focused it takes the characters typed on Keyboard.current (Keyboard.Type;
//   '\b' deletes), Enter ends the edit (onEndEdit; not the Enter of the frame it took the keyboard in), and so does
//   losing the selection (also while it was inactive).
//   Slider: a pointer press sets the value from where it lands along the handle area; fill and handle follow.
//   VerticalLayoutGroup / ContentSizeFitter lay their children out once a frame (LateUpdate), as a canvas rebuild would.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;

        /// <summary>Whether the groups above a graphic let it be hit by raycasts.</summary>
        internal static bool Blocks(Component c)
        {
            foreach (var g in c.GetComponentsInParent<CanvasGroup>()) if (g.enabled && !g.blocksRaycasts) return false;
            return true;
        }

        internal static bool Allows(Component c)
        {
            foreach (var g in c.GetComponentsInParent<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>Whether a screen point (pixels, origin bottom-left) falls in the rect; cam null for overlay canvases.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            if (cam != null) for (int i = 0; i < 4; i++) corners[i] = cam.WorldToScreenPoint(corners[i]);
            // Only the box spanned by corners 0 and 2 is tested, so a rotated rect counts as those
            // two corners' axis-aligned bounds; Unity instead tests the point against the rect on
            // its own plane.
            float minX = Mathf.Min(corners[0].x, corners[2].x), maxX = Mathf.Max(corners[0].x, corners[2].x);
            float minY = Mathf.Min(corners[0].y, corners[2].y), maxY = Mathf.Max(corners[0].y, corners[2].y);
            return screenPoint.x >= minX && screenPoint.x <= maxX && screenPoint.y >= minY && screenPoint.y <= maxY;
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed partial class Sprite
    {
        /// <summary>
        /// extrude, meshType and border are dropped here, unlike in Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }
}

namespace UnityEngine.UI
{
    public partial class Selectable
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        public Transition transition { get; set; } = Transition.ColorTint;

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public partial class Text
    {
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
    }

    public partial class Image
    {
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public partial class InputField : Selectable
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public partial class SubmitEvent : UnityEvent<string> { }

        string value = "";
        bool focused, wasSelected;
        int focusFrame = -1;
        Keyboard listening;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public LineType lineType { get; set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused => focused;

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == this.value) return;
                this.value = v;
                Show();
            }
        }

        void Show()
        {
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            wasSelected = true;
            Focus(true);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            ActivateInputField();
        }

        public void DeactivateInputField()
        {
            if (!focused) return;
            Focus(false);
            onEndEdit.Invoke(value);
        }

        void Focus(bool on)
        {
            focused = on;
            if (on) focusFrame = Time.frameCount;
            if (listening != null) { listening.onTextInput -= Typed; listening = null; }
            if (on && Keyboard.current != null) { listening = Keyboard.current; listening.onTextInput += Typed; }
        }

        void Typed(char c)
        {
            if (!focused || !IsInteractable()) return;
            if (c == '\b') { if (value.Length > 0) text = value.Substring(0, value.Length - 1); return; }
            // Newlines are dropped in every line type, so MultiLineNewline never gets a line break
            // here, while Unity's field inserts one on Enter.
            if (c == '\n' || c == '\r' || char.IsControl(c)) return;
            if (characterLimit > 0 && value.Length >= characterLimit) return;
            text = value + c;
        }

        // Selected anew (a click, Select) it takes the keyboard; losing the selection or Enter ends the edit.
        void Update()
        {
            var es = EventSystem.current;
            bool selected = es != null && es.currentSelectedGameObject == gameObject;
            if (selected && !wasSelected && !focused && IsInteractable()) Focus(true);
            else if (focused && !selected) DeactivateInputField();
            wasSelected = selected;
            var kb = Keyboard.current;
            if (focused && kb != null && lineType != LineType.MultiLineNewline && focusFrame != Time.frameCount && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                DeactivateInputField();
        }

        void OnDisable() { wasSelected = false; if (focused) DeactivateInputField(); }
    }

    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public partial class SliderEvent : UnityEvent<float> { }

        float current;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == current) { Layout(); return; }
                current = v;
                Layout();
                onValueChanged.Invoke(v);
            }
        }

        void Layout()
        {
            float normalizedValue = Mathf.InverseLerp(minValue, maxValue, current);
            float n = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - normalizedValue : normalizedValue;
            bool horizontal = direction == Direction.LeftToRight || direction == Direction.RightToLeft;
            // For a reversed direction this moves anchorMax to one minus the normalized value and
            // leaves anchorMin alone, whereas Unity moves anchorMin there and keeps anchorMax at
            // the far end.
            if (fillRect != null) fillRect.anchorMax = horizontal ? new Vector2(n, fillRect.anchorMax.y) : new Vector2(fillRect.anchorMax.x, n);
            if (handleRect != null)
            {
                handleRect.anchorMin = horizontal ? new Vector2(n, handleRect.anchorMin.y) : new Vector2(handleRect.anchorMin.x, n);
                handleRect.anchorMax = horizontal ? new Vector2(n, handleRect.anchorMax.y) : new Vector2(handleRect.anchorMax.x, n);
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (!IsActive() || !IsInteractable()) return;
            var area = handleRect != null && handleRect.parent is RectTransform p ? p : (RectTransform)transform;
            var corners = new Vector3[4];
            area.GetWorldCorners(corners);
            bool horizontal = direction == Direction.LeftToRight || direction == Direction.RightToLeft;
            float t = horizontal ? Mathf.InverseLerp(corners[0].x, corners[2].x, eventData.position.x) : Mathf.InverseLerp(corners[0].y, corners[2].y, eventData.position.y);
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) t = 1f - t;
            value = Mathf.Lerp(minValue, maxValue, t);
        }
    }

    public partial class Toggle : Selectable { }

    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        // The mouse wheel over the viewport moves the content, clamped to the content's height.
        void Update()
        {
            var mouse = Mouse.current;
            if (!vertical || content == null || mouse == null) return;
            float dy = mouse.scroll.ReadValue().y;
            var view = viewport != null ? viewport : (RectTransform)transform;
            if (dy == 0f || !RectTransformUtility.RectangleContainsScreenPoint(view, mouse.position.ReadValue(), null)) return;
            float max = Mathf.Max(0f, content.rect.height - view.rect.height);
            var p = content.anchoredPosition;
            // The position is clamped for every movementType and horizontal scrolling is not
            // handled; Unity lets Elastic and Unrestricted content move past its bounds.
            content.anchoredPosition = new Vector2(p.x, Mathf.Clamp(p.y - dy * scrollSensitivity, 0f, max));
        }
    }

    public partial class RectMask2D : UIBehaviour { }

    public partial class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public partial class Outline : Shadow { }

    public partial class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    /// <summary>Stacks the active children from the top, each as high as its LayoutElement asks, with spacing.</summary>
    public partial class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;

        internal static float HeightOf(RectTransform child)
        {
            var le = child.GetComponent<LayoutElement>();
            if (le != null && le.enabled) return Mathf.Max(le.minHeight, le.preferredHeight, 0f);
            // Without an enabled LayoutElement the child's own sizeDelta height is used, whereas
            // Unity asks its layout components, such as a Text, for a preferred height.
            return child.sizeDelta.y;
        }

        internal float PreferredHeight()
        {
            float h = 0f; int n = 0;
            foreach (Transform c in transform) if (c.gameObject.activeSelf && c is RectTransform rt) { h += HeightOf(rt); n++; }
            return h + spacing * Mathf.Max(0, n - 1);
        }

        void LateUpdate()
        {
            float y = 0f;
            foreach (Transform c in transform)
            {
                if (!c.gameObject.activeSelf || !(c is RectTransform rt)) continue;
                // childForceExpandHeight is never read, so children do not stretch to fill spare
                // height as they can in Unity, and padding and child alignment are not applied.
                float h = childControlHeight ? HeightOf(rt) : rt.sizeDelta.y;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(childControlWidth && childForceExpandWidth ? 1f : 0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(childControlWidth && childForceExpandWidth ? 0f : rt.sizeDelta.x, h);
                rt.anchoredPosition = new Vector2(0f, -y);
                y += h + spacing;
            }
        }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode verticalFit { get; set; }

        void LateUpdate()
        {
            var group = GetComponent<VerticalLayoutGroup>();
            if (verticalFit == FitMode.Unconstrained || group == null) return;
            var rt = (RectTransform)transform;
            // MinSize and PreferredSize both give the group's summed height, whereas Unity's
            // MinSize uses the children's minimum heights; the fit also only works with a
            // VerticalLayoutGroup on the same object.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, group.PreferredHeight());
        }
    }
}
