// Stand-in for Unity's EventSystems: pointer enter and exit. The input module sends them to the handlers along the
// hovered object's parents as the pointer moves onto or off them (see InputSystemUIInputModule).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public abstract partial class BaseInputModule
    {
        readonly List<GameObject> hovered = new List<GameObject>();

        /// <summary>Exit for the objects the pointer left, enter for those it is now over (the hit and its parents).</summary>
        protected void HandlePointerExitAndEnter(PointerEventData data, GameObject hit)
        {
            var now = new List<GameObject>();
            for (var t = hit != null ? hit.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (var go in hovered.ToArray())
                if (go && !now.Contains(go))
                    foreach (var h in go.GetComponents<IPointerExitHandler>()) if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnPointerExit(data);
            foreach (var go in now)
                if (!hovered.Contains(go))
                    foreach (var h in go.GetComponents<IPointerEnterHandler>()) if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnPointerEnter(data);
            hovered.Clear();
            hovered.AddRange(now);
        }
    }
}
