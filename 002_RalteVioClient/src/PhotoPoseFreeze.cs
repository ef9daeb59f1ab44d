using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Photo mode: freeze the local character's pose. Every Animator under the avatar
    /// gets speed 0, which stops the state machines and their root motion together — the figure
    /// holds the exact pose it had on the frame the button was pressed.
    ///
    /// DefaultExecutionOrder(10000) makes Update run after the default scripts, so Animator.Update
    /// (default order) has already happened and only the NEXT frame is suppressed. The figure stays
    /// where it was standing.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class PhotoPoseFreeze : MonoBehaviour
    {
        private readonly List<Animator> animators = new List<Animator>();
        private bool frozen;
        private PlayerAvatar target;

        public bool Frozen => frozen;

        /// <summary>Read-only view of the animators currently held.</summary>
        public IReadOnlyList<Animator> Animators => animators;

        public void SetFrozen(bool on)
        {
            // Repeated calls with the same state do nothing, so unfreezing twice never touches
            // animators a second time.
            if (frozen == on) return;
            frozen = on;
            if (on)
            {
                Collect();
                Apply();
            }
            else
            {
                // Unfreeze always writes speed 1, not whatever speed each animator had before
                // freezing; entries destroyed meanwhile are skipped.
                foreach (Animator animator in animators)
                    if (animator != null) animator.speed = 1f;
                animators.Clear();
                target = null;
            }
            Debug.Log($"[Cozy] photo: pose {(on ? "frozen" : "unfrozen")}");
        }

        private void Collect()
        {
            animators.Clear();
            // Remembering the avatar lets Update notice when PlayerAvatar.Local changes and
            // collect again.
            target = PlayerAvatar.Local;
            // With no local avatar the list stays empty and the freeze holds nothing until an
            // avatar appears.
            if (target == null) return;
            // Every Animator under the avatar, inactive ones included.
            target.GetComponentsInChildren(true, animators);
        }

        private void Update()
        {
            if (!frozen) return;
            // The local avatar despawns (spectator) and respawns: the new one gets held too.
            if (target != PlayerAvatar.Local) Collect();
            // Speed is rewritten every frame, so anything else that sets an animator's speed is
            // overridden while frozen.
            Apply();
        }

        private void Apply()
        {
            for (int i = 0; i < animators.Count; i++)
                if (animators[i] != null) animators[i].speed = 0f;
        }

        /// <summary>
        /// Disabling the component always releases the pose, so a disabled freezer cannot leave the
        /// avatar stuck.
        /// </summary>
        private void OnDisable() => SetFrozen(false);
    }
}
