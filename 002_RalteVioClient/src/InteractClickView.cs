/*
 * Plays a fixed sound at the interactable's point when its state changes. Depending on the flag,
 * it plays on every toggle or only on turning on, and never for the initial state.
 */
using RalteVio.Net.Interactables;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Звук при изменении <c>State</c>: на каждое переключение или только
    /// при включении. Начальное состояние звука не даёт.
    /// </summary>
    public sealed class InteractClickView : MonoBehaviour
    {
        private Interactable target;
        private string sound;
        private bool bothWays;

        public void Init(Interactable it, string soundId, bool onAndOff)
        {
            target = it;
            sound = soundId;
            bothWays = onAndOff;
            it.Changed += OnChanged;
        }

        private void OnDestroy()
        {
            if (target != null)
                target.Changed -= OnChanged;
        }

        private void OnChanged(Interactable it, bool initial)
        {
            // With onAndOff false, a switch-off returns here, so the sound plays only when the
            // state turns on.
            if (initial || (!bothWays && !it.IsOn))
                return;
            CozySound.Play(sound, it.Point, 1f);
        }
    }
}
