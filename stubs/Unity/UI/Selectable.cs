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
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }

        public virtual bool IsInteractable() => interactable && CanvasGroup.Allows(this);

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // The pointer button is not checked, so any button clicks; Unity's Button responds
            // only to the left button.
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
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled || !CanvasGroup.Blocks(g) || !Canvas.Shows(g)) continue;
                g.rectTransform.GetWorldCorners(corners);
                var cam = canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.rootCanvas.worldCamera;
                for (int i = 0; i < 4; i++) if (cam != null) corners[i] = cam.WorldToScreenPoint(corners[i]);
                if (!InQuad(eventData.position, corners)) continue;
                // Only gameObject and sortingOrder are filled in, whereas Unity's raycaster also
                // sets module, depth, distance and screen position.
                hits.Add(new RaycastResult { gameObject = g.gameObject, sortingOrder = canvas.sortingOrder });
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
