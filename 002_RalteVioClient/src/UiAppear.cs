using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Появление элемента при каждом включении: после задержки он проявляется из прозрачности, съезжает со
    /// смещения на своё место и дорастает от fromScale до 1 (back — с лёгким перелётом).
    /// </summary>
    public sealed class UiAppear : MonoBehaviour
    {
        public float delay;
        /// <summary>Where the element starts, relative to its resting anchored position.</summary>
        public Vector2 offset;
        public float fromScale = 1f;
        public float duration = 0.45f;
        /// <summary>Ease out with an overshoot (Ease.OutBack) instead of a plain slow-down.</summary>
        public bool back;

        private RectTransform rect;
        private CanvasGroup group;
        private Vector2 rest;
        private bool hasRest;
        private bool running;
        private float startTime;

        private void OnEnable()
        {
            Play();
        }

        private void OnDisable()
        {
            // Disabled mid-way, the element is left at rest, so layout code reads its final place.
            if (running) Finish();
        }

        /// <summary>Starts the animation over from its first frame.</summary>
        public void Play()
        {
            if (rect == null) rect = transform as RectTransform;
            if (group == null) group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
            running = true;
            startTime = -1f;
            // The resting place is taken on the first frame the animation runs, so the caller may
            // place the element after adding this component.
            if (hasRest) Apply(0f);
        }

        /// <summary>Jumps to the end: at rest, full size, opaque.</summary>
        public void Finish()
        {
            if (!running) return;
            running = false;
            Apply(1f);
        }

        /// <summary>A new resting place; a finished element moves there at once.</summary>
        public void Rebase(Vector2 restingAnchoredPosition)
        {
            rest = restingAnchoredPosition;
            hasRest = true;
            if (!running) Apply(1f);
        }

        private void LateUpdate()
        {
            if (!running) return;
            if (startTime < 0f) startTime = Time.unscaledTime;
            float t = duration > 0f ? (Time.unscaledTime - startTime - delay) / duration : 1f;
            if (t >= 1f) { Finish(); return; }
            Apply(Mathf.Max(0f, t));
        }

        private void Apply(float t)
        {
            if (rect == null) return;
            if (!hasRest)
            {
                // Nothing has moved the element yet, so where it stands is its resting place.
                rest = rect.anchoredPosition;
                hasRest = true;
            }
            float move = back ? Ease.OutBack(t) : Ease.OutCubic(t);
            rect.anchoredPosition = rest + offset * (1f - move);
            rect.localScale = Vector3.one * (fromScale + (1f - fromScale) * move);
            if (group != null) group.alpha = Ease.OutCubic(t);
        }
    }
}
