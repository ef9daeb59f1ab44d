// Stand-in for Unity's uGUI: Selectable and Button. A click (from the input module or a driver) on an active,
// interactable button invokes onClick; state colours are kept, not drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.78f, .78f, .78f, .5f), colorMultiplier = 1, fadeDuration = .1f,
        };
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        internal bool isPointerInside, isPointerDown;

        public virtual bool IsInteractable() => interactable;

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            isPointerDown = true;
            if (IsActive() && IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerUp(PointerEventData eventData) => isPointerDown = false;
        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData) => Press();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>Finds the graphics of its canvas under a screen point, topmost first.</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, System.Collections.Generic.List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            var corners = new Vector3[4];
            var hits = new System.Collections.Generic.List<RaycastResult>();
            int depth = 0;
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                depth++;
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                g.rectTransform.GetWorldCorners(corners);
                var cam = canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.rootCanvas.worldCamera;
                for (int i = 0; i < 4; i++) if (cam != null) corners[i] = cam.WorldToScreenPoint(corners[i]);
                if (!InQuad(eventData.position, corners)) continue;
                hits.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = depth, sortingOrder = canvas.sortingOrder, screenPosition = eventData.position });
            }
            hits.Reverse();   // drawn later = on top
            resultAppendList.AddRange(hits);
        }

        static bool InQuad(Vector2 p, Vector3[] c)
        {
            bool pos = false, neg = false;
            for (int i = 0; i < 4; i++)
            {
                var a = c[i]; var b = c[(i + 1) % 4];
                float cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
                if (cross > 0) pos = true; else if (cross < 0) neg = true;
            }
            return !(pos && neg);
        }
    }
}
