using System;
using UnityEngine;

namespace RalteVio.Client.Cards
{
    /// <summary>
    /// A single playing card in world space, with its own mesh, trigger collider and glow.
    ///
    /// It rests at a home transform and can fly there on its own clock, with an optional
    /// delay and arc, which is what deal and take animations are built from.
    /// </summary>
    public sealed class CardView : MonoBehaviour
    {
        /// <summary>
        /// Layer 2 is Unity's built-in Ignore Raycast, so picking must use this mask explicitly.
        /// </summary>
        public const int PickLayer = 2;                 // "Ignore Raycast"
        public const int PickMask = 1 << PickLayer;

        private MeshFilter filter;
        private MeshRenderer meshRenderer;
        private BoxCollider box;
        private MeshRenderer glowRenderer;
        private MaterialPropertyBlock block;
        private MaterialPropertyBlock glowBlock;
        private Color tint = Color.white;
        private Color glowColor = Color.clear;

        public string Id { get; private set; }
        public int Tag;                                 // per-animation scratch value
        public float Since;                             // Time.unscaledTime when last set up

        public bool IsKnown => CardAtlas.IsValid(Id);
        public bool Flying => flying;
        public bool Waiting => flying && delay > 0;
        public Vector3 HomePosition => homePos;
        public Quaternion HomeRotation => homeRot;

        // ---------------- where it rests ----------------
        private Vector3 homePos;
        private Quaternion homeRot = Quaternion.identity;
        private bool hasHome;

        // ---------------- an animation in flight ----------------
        private bool flying;
        private Vector3 fromPos;
        private Quaternion fromRot;
        private float flyT;
        private float flyDuration;
        private float flyArc;
        private float delay;
        private Action<CardView> arrived;

        /// <summary>Rate of the exponential follow toward home when not flying.</summary>
        public float FollowSpeed = 16f;

        // ------------------------------------------------------------- construction

        public static CardView Create(string id, Transform parent, string name)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            // The card sits on PickLayer, but its glow child is moved back to layer 0 so it cannot
            // be picked.
            go.layer = PickLayer;
            var v = go.AddComponent<CardView>();
            v.Init();
            v.SetId(id);
            return v;
        }

        private void Init()
        {
            filter = gameObject.AddComponent<MeshFilter>();
            meshRenderer = gameObject.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = CardMaterials.Cards;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            meshRenderer.receiveShadows = true;

            box = gameObject.AddComponent<BoxCollider>();
            // A trigger collider can be hit by raycasts but does not push against physics bodies.
            box.isTrigger = true;
            box.size = new Vector3(CardAtlas.Size.x, CardAtlas.Size.y, 0.004f);

            block = new MaterialPropertyBlock();
            glowBlock = new MaterialPropertyBlock();

            // The glow: a slightly larger back mesh just behind the card, hidden until tinted.
            var glow = new GameObject("Glow");
            glow.layer = 0;
            glow.transform.SetParent(transform, false);
            // The glow is offset 1.3 mm toward -Z, behind the 0.35 mm back face.
            glow.transform.localPosition = new Vector3(0, 0, -0.0013f);
            glow.transform.localScale = new Vector3(1.14f, 1.10f, 1f);
            glow.AddComponent<MeshFilter>().sharedMesh = CardMeshFactory.Get("BACK");
            glowRenderer = glow.AddComponent<MeshRenderer>();
            glowRenderer.sharedMaterial = CardMaterials.Glow;
            glowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glowRenderer.receiveShadows = false;
            glowRenderer.enabled = false;

            Since = Time.unscaledTime;
        }

        public void SetId(string id)
        {
            // Invalid ids are stored as null, so IsKnown is false and the back mesh is shown.
            Id = CardAtlas.IsValid(id) ? id : null;
            if (filter != null) filter.sharedMesh = CardMeshFactory.Get(Id);
            name = "Card_" + (Id ?? "back");
        }

        public void SetShadows(bool on)
        {
            if (meshRenderer != null)
                meshRenderer.shadowCastingMode = on
                    ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public void SetPickable(bool on)
        {
            if (box != null) box.enabled = on;
        }

        public void SetTint(Color c)
        {
            // An unchanged color returns early, which avoids a property-block round-trip each
            // frame.
            if (c == tint) return;
            tint = c;
            CardMaterials.Tint(meshRenderer, block, c);
        }

        public void SetGlow(Color c)
        {
            if (c == glowColor) return;
            glowColor = c;
            bool on = c.a > 0.01f;
            if (glowRenderer == null) return;
            // The glow never shows while the card mesh itself is hidden, as it is during a delayed
            // wait.
            glowRenderer.enabled = on && meshRenderer.enabled;
            if (on) CardMaterials.Tint(glowRenderer, glowBlock, c);
        }

        public void SetHome(Vector3 position, Quaternion rotation)
        {
            homePos = position;
            homeRot = rotation;
            // Only the first home snaps the transform; later homes are reached by flying or
            // following.
            if (!hasHome)
            {
                hasHome = true;
                if (!flying)
                    transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>Jump straight to home and show the card.</summary>
        public void Snap()
        {
            flying = false;
            delay = 0;
            Show(true);
            transform.SetPositionAndRotation(homePos, homeRot);
        }

        // ------------------------------------------------------------- animations

        /// <summary>Fly from wherever the card is now to its home. The mesh can be hidden
        ///        while it waits out its delay.</summary>
        public void Fly(float duration, float arc, float delaySeconds, bool hideWhileWaiting,
                        Action<CardView> onArrived)
        {
            Fly(transform.position, transform.rotation, duration, arc, delaySeconds, hideWhileWaiting, onArrived);
        }

        public void Fly(Vector3 from, Quaternion fromRotation, float duration, float arc,
                        float delaySeconds, bool hideWhileWaiting, Action<CardView> onArrived)
        {
            fromPos = from;
            fromRot = fromRotation;
            transform.SetPositionAndRotation(from, fromRotation);
            flyT = 0;
            // The minimum of 0.02 s keeps the dt / flyDuration division away from zero.
            flyDuration = Mathf.Max(0.02f, duration);
            flyArc = arc;
            delay = Mathf.Max(0f, delaySeconds);
            flying = true;
            arrived = onArrived;
            Since = Time.unscaledTime;
            // A card waiting to be dealt can stay invisible at its start point until its delay
            // ends.
            if (delay > 0 && hideWhileWaiting) Show(false); else Show(true);
        }

        /// <summary>Finish the current flight at once.</summary>
        public void Complete()
        {
            if (!flying) return;
            delay = 0;
            Show(true);
            flyT = 1;
            // Step(0) with flyT at 1 lands exactly on home and fires the arrival callback.
            Step(0);
        }

        private void Show(bool on)
        {
            if (meshRenderer != null && meshRenderer.enabled != on) meshRenderer.enabled = on;
            if (glowRenderer != null) glowRenderer.enabled = on && glowColor.a > 0.01f;
        }

        public bool Visible => meshRenderer != null && meshRenderer.enabled;

        // --------------------------------------------------------------- the clock

        /// <summary>
        /// Advance the card one frame. The card has no Update() of its own; its owner
        /// drives it.
        /// </summary>
        public void Step(float dt)
        {
            if (flying)
            {
                if (delay > 0)
                {
                    delay -= dt;
                    if (delay > 0) return;
                    Show(true);
                    // After a delay, the flight starts from where the card is now, not from the
                    // from arguments.
                    fromPos = transform.position;   // start from wherever it already is
                    fromRot = transform.rotation;
                }

                // flyT can go past 1, so it is clamped before easing.
                flyT += dt / flyDuration;
                float t = Mathf.Clamp01(flyT);
                float e = SmoothStep(t);
                Vector3 pos = Vector3.Lerp(fromPos, homePos, e);
                // The arc is 0 at both ends and flyArc at t = 0.5, since 4 × 0.5 × 0.5 = 1.
                pos += Vector3.up * (flyArc * 4f * t * (1f - t));   // parabolic throw
                transform.SetPositionAndRotation(pos, Quaternion.Slerp(fromRot, homeRot, e));

                if (t >= 1f)
                {
                    flying = false;
                    // Clear the callback before invoking it, so it may start a new flight.
                    var done = arrived;
                    arrived = null;
                    // The card is already not flying, so the callback sees a finished state.
                    done?.Invoke(this);
                }
                return;
            }

            if (!hasHome) return;
            // This follow does not depend on frame rate: at FollowSpeed 16 and dt 0.016, k ≈ 0.23.
            float k = 1f - Mathf.Exp(-FollowSpeed * dt);
            transform.SetPositionAndRotation(
                Vector3.Lerp(transform.position, homePos, k),
                Quaternion.Slerp(transform.rotation, homeRot, k));
        }

        private static float SmoothStep(float t) => t * t * (3f - 2f * t);
    }
}
