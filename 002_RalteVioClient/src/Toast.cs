using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Короткое сообщение поверх HUD: одна плашка вверху по центру, исчезает через заданное время.
    /// Новое сообщение заменяет текущее и начинает отсчёт заново.
    /// </summary>
    public sealed class Toast : MonoBehaviour
    {
        public const float DefaultSeconds = 3f;

        private Image back;
        private Text text;
        private float until;

        public void Build(Transform canvas)
        {
            back = UiKit.Panel("Toast", canvas, new Color(0.10f, 0.07f, 0.06f, 0.88f));
            UiFactory.Place(back.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -120f), new Vector2(900f, 60f));
            // The toast ignores raycasts, so it never blocks clicks on what lies beneath it.
            back.raycastTarget = false;
            text = UiKit.Text("Text", back.transform, string.Empty, 26, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Stretch(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(18f, 0f);
            text.rectTransform.offsetMax = new Vector2(-18f, 0f);
            back.gameObject.SetActive(false);
        }

        /// <summary>Shows the message for the given seconds of unscaled time; an empty message changes nothing.</summary>
        public void Show(string message, float seconds = DefaultSeconds)
        {
            if (back == null || string.IsNullOrEmpty(message)) return;
            text.text = message;
            // Drawn after everything else on its canvas.
            back.transform.SetAsLastSibling();
            back.gameObject.SetActive(true);
            until = Time.unscaledTime + seconds;
            Debug.Log("[Cozy] toast: " + message);
        }

        private void Update()
        {
            if (back != null && back.gameObject.activeSelf && Time.unscaledTime >= until)
                back.gameObject.SetActive(false);
        }
    }
}
