using RalteVio.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Отклик кнопки на курсор: заливка меняет цвет, кнопка чуть растёт, подпись может сдвинуться.
    /// Заменяет встроенный переход Button (его выключают). Недоступная кнопка — приглушённого цвета.
    /// </summary>
    public sealed class UiHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>How far the hover state moves per second (0 → 1 in about 0.12 s).</summary>
        private const float Speed = 8f;

        /// <summary>Scale of the whole button while hovered.</summary>
        public float hoverScale = 1f;

        private Button button;
        private Image image;
        private Color normal = Color.white;
        private Color hover = Color.white;
        private RectTransform content;
        private Vector2 contentRest;
        private float contentShift;
        private bool over;
        private float amount;

        public void Setup(Button target, Image fill, Color normalColor, Color hoverColor)
        {
            button = target;
            image = fill;
            SetColors(normalColor, hoverColor);
        }

        /// <summary>New colours apply at once, without waiting for the pointer to move.</summary>
        public void SetColors(Color normalColor, Color hoverColor)
        {
            normal = normalColor;
            hover = hoverColor;
            Apply();
        }

        /// <summary>The content (a label) slides right by px while hovered.</summary>
        public void ShiftContent(RectTransform target, float px)
        {
            content = target;
            contentRest = target != null ? target.anchoredPosition : Vector2.zero;
            contentShift = px;
        }

        private bool Interactable => button == null || button.IsInteractable();

        public void OnPointerEnter(PointerEventData eventData)
        {
            over = true;
            if (Interactable) CozySound.PlayUi(CozySound.UiHover, 0.5f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            over = false;
        }

        private void OnDisable()
        {
            // A button hidden under the pointer comes back in its resting state.
            over = false;
            amount = 0f;
            Apply();
        }

        private void Update()
        {
            float target = over && Interactable ? 1f : 0f;
            if (Mathf.Approximately(amount, target) && image != null && image.color == Current()) return;
            amount = Mathf.MoveTowards(amount, target, Time.unscaledDeltaTime * Speed);
            Apply();
        }

        private Color Current() => Interactable ? Color.Lerp(normal, hover, amount) : UiKit.Disabled;

        private void Apply()
        {
            if (image != null) image.color = Current();
            float k = Ease.OutCubic(amount);
            transform.localScale = Vector3.one * Mathf.Lerp(1f, hoverScale, k);
            if (content != null) content.anchoredPosition = contentRest + new Vector2(contentShift * k, 0f);
        }
    }
}
