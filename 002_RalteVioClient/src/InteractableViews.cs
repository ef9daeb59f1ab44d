/*
 * Attaches a client-side view to each bound interactable according to its action: a door leaf
 * animator, a water stream, a switch model or a click sound. After the first scene loads, Init
 * subscribes to Interactable.Bound and creates one hidden, persistent InteractTracker object that
 * drives InteractableTargeting.Track every frame. It then replays every interactable already
 * bound.
 */
using System.Collections.Generic;
using RalteVio.Net.Interactables;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Интерактивные предметы: каждому привязанному предмету вешается вид
    /// по его действию (дверь, струя воды, выключатель, смыв).
    /// Регистрация — после загрузки сцены, чтобы подхватить и уже
    /// привязанные предметы.
    /// </summary>
    public static class InteractableViews
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Batch-mode runs get no views and no tracker.
            if (UnityEngine.Application.isBatchMode)
                return;
            // Unsubscribing first avoids a second handler if Init runs again.
            Interactable.Bound -= OnBound;
            Interactable.Bound += OnBound;
            if (UnityEngine.Object.FindAnyObjectByType<InteractTracker>() == null)
            {
                GameObject holder = new GameObject("CozyInteractTracker")
                    { hideFlags = HideFlags.HideInHierarchy };
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.AddComponent<InteractTracker>();
            }
            // Interactables bound before the subscription existed are handled here. The
            // existing-component checks in OnBound keep a repeated call from stacking a second
            // view.
            IReadOnlyList<Interactable> all = Interactable.All;
            for (int i = 0; i < all.Count; i++)
                OnBound(all[i]);
        }

        private static void OnBound(Interactable it)
        {
            if (it == null)
                return;
            switch (it.action)
            {
                case InteractAction.Door:
                {
                    DoorInteractable door = it.GetComponent<DoorInteractable>();
                    // A door view is added only when a DoorInteractable is present and no
                    // DoorLeafView exists yet.
                    if (door != null && it.GetComponent<DoorLeafView>() == null)
                        it.gameObject.AddComponent<DoorLeafView>().Init(door);
                    break;
                }
                case InteractAction.Water:
                    if (it.GetComponent<WaterStreamView>() == null)
                        it.gameObject.AddComponent<WaterStreamView>().Init(it);
                    break;
                case InteractAction.Light:
                    // Lights with a LightSwitchMarker get a modeled switch. Other lights only get
                    // a click sound, played on both on and off.
                    if (it.GetComponent<LightSwitchMarker>() != null)
                    {
                        if (it.GetComponent<SwitchView>() == null)
                            it.gameObject.AddComponent<SwitchView>().Init(it);
                    }
                    else if (it.GetComponent<InteractClickView>() == null)
                    {
                        it.gameObject.AddComponent<InteractClickView>()
                          .Init(it, "light_switch", true);
                    }
                    break;
                case InteractAction.Flush:
                    // Flush uses onAndOff false, so its sound plays only when the state turns on.
                    if (it.GetComponent<InteractClickView>() == null)
                        it.gameObject.AddComponent<InteractClickView>()
                          .Init(it, "toilet_flush", false);
                    break;
            }
        }
    }

    /// <summary>Каждый кадр вызывает <c>InteractableTargeting.Track</c>.</summary>
    public sealed class InteractTracker : MonoBehaviour
    {
        private void Update()
        {
            InteractableTargeting.Track();
        }
    }
}
