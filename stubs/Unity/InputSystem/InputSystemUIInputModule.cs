// Stand-in for Unity's Input System UI module: each frame (through EventSystem.Update) it raycasts the UI under the
// Mouse device and sends pointer enter/exit, down/up and click to the handlers found there.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : BaseInputModule
    {
        GameObject hovered, pressed;
        IPointerClickHandler pressedClick;

        public override void Process()
        {
            var mouse = Mouse.current;
            var es = eventSystem;
            if (mouse == null || es == null) return;
            var pos = mouse.position.ReadValue();
            var data = new PointerEventData(es) { position = pos, delta = mouse.delta.ReadValue() };
            var hits = es.RaycastAll(pos);
            var hit = hits.Count > 0 ? hits[0].gameObject : null;
            if (hits.Count > 0) data.pointerCurrentRaycast = hits[0];

            if (hit != hovered)
            {
                if (hovered) EventSystem.Handler<IPointerExitHandler>(hovered)?.OnPointerExit(data);
                hovered = hit;
                if (hit) EventSystem.Handler<IPointerEnterHandler>(hit)?.OnPointerEnter(data);
            }
            data.pointerEnter = hovered;

            if (mouse.leftButton.wasPressedThisFrame)
            {
                pressed = hit;
                pressedClick = hit ? EventSystem.Handler<IPointerClickHandler>(hit) : null;
                data.pointerPress = pressed;
                var down = hit ? EventSystem.Handler<IPointerDownHandler>(hit) : null;
                if (down != null) down.OnPointerDown(data); else es.SetSelectedGameObject(null);
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                data.pointerPress = pressed;
                if (pressed) EventSystem.Handler<IPointerUpHandler>(pressed)?.OnPointerUp(data);
                var click = hit ? EventSystem.Handler<IPointerClickHandler>(hit) : null;
                if (click != null && click == pressedClick) { data.clickCount = 1; click.OnPointerClick(data); }
                pressed = null; pressedClick = null;
            }
        }
    }
}
