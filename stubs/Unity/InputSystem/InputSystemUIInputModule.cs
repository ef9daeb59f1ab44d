// Stand-in for Unity's Input System UI module: each frame (through EventSystem.Update) it raycasts the UI under the
// Mouse device and sends pointer enter/exit, down and click to the handlers found there.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : BaseInputModule
    {
        IPointerClickHandler pressedClick;

        public override void Process()
        {
            var mouse = Mouse.current;
            var es = eventSystem;
            if (mouse == null || es == null) return;
            var pos = mouse.position.ReadValue();
            var data = new PointerEventData(es) { position = pos };
            var hits = es.RaycastAll(pos);
            var hit = hits.Count > 0 ? hits[0].gameObject : null;
            HandlePointerExitAndEnter(data, hit);

            if (mouse.leftButton.wasPressedThisFrame)
            {
                pressedClick = hit ? EventSystem.Handler<IPointerClickHandler>(hit) : null;
                var down = hit ? EventSystem.Handler<IPointerDownHandler>(hit) : null;
                if (down != null) down.OnPointerDown(data); else es.SetSelectedGameObject(null);
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                var click = hit ? EventSystem.Handler<IPointerClickHandler>(hit) : null;
                if (click != null && click == pressedClick) click.OnPointerClick(data);
                pressedClick = null;
            }
        }
    }
}
