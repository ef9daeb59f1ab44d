/*
 * Makes a door opening interactive. Setup places the object at the opening's middle and measures
 * the leaf's closed pose. It then builds a box collider that blocks the opening while closed, adds
 * an Interactable keyed by the door index, and registers the opening as a wall with
 * ApartmentRuntime. Each change in the Interactable's state turns the blocker on or off. Turning
 * it on after a close is delayed, and Update retries it while any player avatar stands in the
 * opening. The server-side check refuses closing while any avatar is inside the door zone.
 */
using System;
using RalteVio.Net.Apartment;
using UnityEngine;

namespace RalteVio.Net.Interactables
{
    [DisallowMultipleComponent]
    public sealed class DoorInteractable : MonoBehaviour
    {
        public int DoorIndex { get; private set; }
        public InteractPlan.DoorSpec Spec { get; private set; }
        public Interactable Interactable { get; private set; }
        public Transform VisualLeaf { get; private set; }
        public float OpenSign { get; private set; }
        public float OpenAngle { get; private set; }
        public Quaternion ClosedLeafRotation { get; private set; }
        public BoxCollider Blocker { get; private set; }
        public bool BlockerEnabled => Blocker != null && Blocker.enabled;

        Transform wall;
        /// <summary>
        /// Time at which the blocker should turn on; -1 means nothing is pending.
        /// </summary>
        float enableBlockerAt = -1f;

        public void Setup(InteractPlan.DoorSpec spec, Transform wallTransform, Transform leaf, float openAngle)
        {
            Spec = spec;
            DoorIndex = spec.Index;
            wall = wallTransform;
            VisualLeaf = leaf;
            // Values of 1 or less fall back to 95°, then the result is clamped to 20–170°. So 0
            // gives 95, 10 gives 20, and 200 gives 170.
            OpenAngle = Mathf.Clamp(openAngle > 1f ? openAngle : 95f, 20f, 170f);

            // The leaf's local X axis is flattened onto the horizontal plane and its yaw from +X
            // is measured. A yaw beyond 1° sets OpenSign to that yaw's sign; otherwise it stays
            // -1.
            OpenSign = -1f;
            ClosedLeafRotation = Quaternion.identity;
            if (leaf != null)
            {
                var angle = 0f;
                var fw = leaf.localRotation * Vector3.right;
                fw.y = 0f;
                if (fw.sqrMagnitude > 0.0001f)
                {
                    angle = Vector3.SignedAngle(Vector3.right, fw, Vector3.up);
                    if (Mathf.Abs(angle) > 1f) OpenSign = Mathf.Sign(angle);
                }

                // Taking that yaw off the leaf's rotation gives its closed pose. For example, a
                // leaf yawed 90° yields angle 90, OpenSign +1 and a rest rotation without the 90°.
                ClosedLeafRotation = Quaternion.AngleAxis(-angle, Vector3.up) * leaf.localRotation;
            }

            transform.localPosition = new Vector3(spec.Mid, 0f, 0f);
            transform.localRotation = Quaternion.identity;

            var bo = new GameObject("DoorBlocker");
            bo.transform.SetParent(transform, false);
            Blocker = bo.AddComponent<BoxCollider>();
            Blocker.center = new Vector3(0f, spec.Height * 0.5f, 0f);
            // Width spans U0 to U1, and depth is twice Half capped at 0.05 m: Half 0.1 gives 0.05,
            // and Half 0.01 gives 0.02.
            Blocker.size = new Vector3(spec.U1 - spec.U0, spec.Height, Mathf.Min(0.05f, spec.Half * 2f));

            var pt = new GameObject("DoorPoint");
            pt.transform.SetParent(transform, false);
            pt.transform.localPosition = new Vector3(0f, 1f, 0f);

            Interactable = gameObject.AddComponent<Interactable>();
            Interactable.action = InteractAction.Door;
            Interactable.point = pt.transform;
            Interactable.ownerRoot = transform;
            // ValidateOnServer is the check that can turn down a close while the doorway is
            // occupied.
            Interactable.ServerValidate = ValidateOnServer;
            Interactable.Changed += OnChanged;
            Interactable.Bind(InteractKey.Door(spec.Index));
            // Sets the blocker to match the current value without the closing delay.
            ApplyBlocker(true);

            ApartmentRuntime.AddWall(new ApartmentWallInfo
            {
                Center = transform.TransformPoint(new Vector3(0f, spec.Height * 0.5f, 0f)),
                Normal = wall != null ? wall.forward : transform.forward,
                Length = spec.U1 - spec.U0,
                Renderers = leaf != null ? leaf.GetComponentsInChildren<Renderer>(true) : new Renderer[0],
            }, new Collider[] { Blocker });
        }

        void OnDestroy()
        {
            if (Interactable != null) Interactable.Changed -= OnChanged;
        }

        void OnChanged(Interactable it, bool initial)
        {
            ApplyBlocker(initial);
        }

        void ApplyBlocker(bool instant)
        {
            if (Blocker == null || Interactable == null) return;
            if (Interactable.IsOn)
            {
                Blocker.enabled = false;
                enableBlockerAt = -1f;
                return;
            }

            // After a close the blocker waits 0.6 s, giving a player still in the opening time to
            // leave. The initial or instant case tries at once.
            enableBlockerAt = instant ? Time.time : Time.time + 0.6f;
            if (enableBlockerAt >= 0f && Time.time >= enableBlockerAt) TryEnableBlocker();
        }

        void Update()
        {
            if (enableBlockerAt < 0f || Time.time < enableBlockerAt) return;
            TryEnableBlocker();
        }

        void TryEnableBlocker()
        {
            if (Interactable == null || Blocker == null || Interactable.IsOn)
            {
                enableBlockerAt = -1f;
                return;
            }

            // The collider is never switched on around an avatar; the check repeats every 0.1 s
            // until the opening is clear.
            if (SomeoneInOpening())
            {
                enableBlockerAt = Time.time + 0.1f;
                return;
            }

            enableBlockerAt = -1f;
            Blocker.enabled = true;
        }

        /// <summary>
        /// Tests each avatar's position, converted into the wall's local space, with
        /// InteractRules.InDoorOpening over U0..U1. The margin is the controller radius plus 0.05
        /// m, or 0.3 m when the avatar has no controller.
        /// </summary>
        public bool SomeoneInOpening()
        {
            if (wall == null || Spec == null) return false;
            var pool = PlayerAvatar.All;
            for (var i = 0; i < pool.Count; i++)
            {
                var a = pool[i];
                if (a == null) continue;
                var r = 0.3f;
                var cc = a.Controller;
                if (cc != null) r = cc.radius + 0.05f;
                if (InteractRules.InDoorOpening(wall.InverseTransformPoint(a.transform.position), Spec.U0, Spec.U1, r))
                    return true;
            }

            return false;
        }

        string ValidateOnServer(ulong sender, byte next)
        {
            // Open requests always return null. A close returns "door_blocked" while someone is in
            // the doorway zone.
            if (next != 0) return null;
            if (!SomeoneInDoorway()) return null;
            return "door_blocked";
        }

        /// <summary>
        /// Uses InteractRules.InDoorZone, which also takes the door's Half depth and Swing. Its
        /// margin is radius plus 0.08 m, larger than the one that delays the blocker.
        /// </summary>
        public bool SomeoneInDoorway()
        {
            if (wall == null || Spec == null) return false;
            var pool = PlayerAvatar.All;
            for (var i = 0; i < pool.Count; i++)
            {
                var a = pool[i];
                if (a == null) continue;
                var r = 0.3f;
                var cc = a.Controller;
                if (cc != null) r = cc.radius + 0.08f;
                if (InteractRules.InDoorZone(
                    wall.InverseTransformPoint(a.transform.position),
                    Spec.U0, Spec.U1, Spec.Half, Spec.Swing, r))
                    return true;
            }

            return false;
        }
    }
}
