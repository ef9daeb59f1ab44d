/*
 * Animates a door leaf between its closed and open pose from the interactable's on/off state, and
 * plays a door sound on each live toggle. Init subscribes to the interactable's Changed event and
 * snaps to the current state. After that, Update moves a 0..1 progress value toward the state, and
 * Apply turns that value into a rotation.
 */
using RalteVio.Net.Interactables;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>Плавный поворот створки <c>DoorInteractable.VisualLeaf</c> по состоянию и звук открытия/закрытия.</summary>
    public sealed class DoorLeafView : MonoBehaviour
    {
        private DoorInteractable door;
        private Interactable it;
        private float open;

        public void Init(DoorInteractable d)
        {
            door = d;
            it = d.Interactable;
            if (it == null)
                return;
            it.Changed += OnChanged;
            // Snaps without animation, so a door that is already open when the view is attached
            // does not swing during its first frames.
            open = it.IsOn ? 1f : 0f;
            Apply();
        }

        private void OnDestroy()
        {
            if (it != null)
                it.Changed -= OnChanged;
        }

        private void OnChanged(Interactable i, bool initial)
        {
            if (initial)
            {
                open = i.IsOn ? 1f : 0f;
                Apply();
                return;
            }
            CozySound.Play(i.IsOn ? "door_open" : "door_close", i.Point, 1f);
        }

        private void Update()
        {
            if (it == null || door == null)
                return;
            float target = it.IsOn ? 1f : 0f;
            if (Mathf.Approximately(open, target))
                return;
            // Progress advances by deltaTime / 0.6 each frame, so a full swing in either direction
            // takes about 0.6 seconds.
            open = Mathf.MoveTowards(open, target, Time.deltaTime / Mathf.Max(0.05f, 0.6f));
            Apply();
        }

        private void Apply()
        {
            if (door == null || door.VisualLeaf == null)
                return;
            // SmoothStep eases both ends. Progress 0.25 gives 0.15625, so with OpenAngle 90 and
            // OpenSign 1 the leaf sits at about 14 degrees from closed.
            float eased = Mathf.SmoothStep(0f, 1f, open);
            float angle = door.OpenSign * door.OpenAngle * eased;
            door.VisualLeaf.localRotation = Quaternion.AngleAxis(angle, Vector3.up) * door.ClosedLeafRotation;
        }
    }
}
