// Stand-in for Unity's EventSystems: the event system, pointer data, raycast results and the handler interfaces. The
// current input module (InputSystemUIInputModule) turns the Mouse device into down/click events.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public int sortingOrder { get; set; }
    }

    public abstract partial class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public abstract partial class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
    }

    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only stores the object. Unity also sends deselect and select events to the old and new
        /// objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>Whether the mouse pointer is over a raycast-target graphic.</summary>
        public bool IsPointerOverGameObject()
        {
            // Raycasts the mouse position on each call. Unity asks the current input module
            // whether its pointer is over an object.
            var mouse = InputSystem.Mouse.current;
            return mouse != null && RaycastAll(mouse.position.ReadValue()).Count > 0;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in Object.FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.None)) if (r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) => b.sortingOrder.CompareTo(a.sortingOrder));
        }

        internal List<RaycastResult> RaycastAll(Vector2 position)
        {
            var list = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = position }, list);
            return list;
        }

        void OnEnable() { systems.Remove(this); systems.Add(this); }
        void OnDisable() { systems.Remove(this); }

        void Update()
        {
            if (current != this) return;
            GetComponent<BaseInputModule>()?.Process();
        }

        /// <summary>The first component along the object and its parents that handles T.</summary>
        internal static T Handler<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<T>())
                    if (!(c is Behaviour b) || b.isActiveAndEnabled) return c;
            return null;
        }
    }
}
