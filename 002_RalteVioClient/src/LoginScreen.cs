/*
 * Builds a hidden login overlay on a canvas: a card with a name field, a main guest button and a
 * grid of buttons for the other auth providers. Build must run before Show, Hide or any click,
 * because it fills the fields that these methods use. Clicking the guest button, or pressing Enter
 * in the name field, copies the typed name into the shared AuthContext, checks it with
 * LaunchOptions.SanitizeDisplayName and calls the guest provider's Login. The other provider
 * buttons do the same without the name check. While a Login callback is pending, a busy flag
 * blocks further attempts, and a successful result is passed to the onFinished callback given to
 * Build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Простое поле имени и список способов входа. Гость входит основной кнопкой,
    /// остальные провайдеры показываются отдельными кнопками ниже.
    /// </summary>
    public sealed class LoginScreen : MonoBehaviour
    {
        private GameObject root;
        private InputField nameField;
        private Button guestButton;
        private Text statusText;
        private List<IAuthProvider> providers;
        private AuthContext context;
        private Action<AuthResult> finished;
        /// <summary>
        /// Set from the start of a Login call until its callback runs. Both click handlers return
        /// early while it is true, which also covers the provider buttons that SetBusy does not
        /// disable.
        /// </summary>
        private bool busy;

        /// <summary>
        /// False before Build has run, since root is still null then.
        /// </summary>
        public bool Visible => root != null && root.activeSelf;

        public void Build(Transform canvas, List<IAuthProvider> authProviders, AuthContext authContext,
            Action<AuthResult> onFinished)
        {
            providers = authProviders;
            context = authContext;
            finished = onFinished;

            var rootImage = UiFactory.CreatePanel("LoginScreen", canvas, new Color(0.08f, 0.05f, 0.04f, 0.28f));
            UiFactory.Stretch(rootImage.rectTransform);
            root = rootImage.gameObject;

            var card = UiKit.Panel("Card", rootImage.transform, UiKit.Card);
            UiFactory.Place(card.rectTransform, new Vector2(0f, 0.5f), new Vector2(120f, 0f), new Vector2(760f, 900f));
            var cardIn = UiKit.Appear(card.gameObject, 0.1f, new Vector2(-40f, 0f), 0.97f, 0.6f);
            cardIn.back = true;
            var c = card.transform;

            var logo = UiKit.Text("Logo", c, "RalteVio", 92, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Place(logo.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(700f, 110f));
            UiKit.Shadow(logo, 3f, 0.45f);
            UiKit.Appear(logo.gameObject, 0.25f, new Vector2(0f, 20f), 0.9f, 0.7f).back = true;

            var tagline = UiKit.Text("Tagline", c, "уютный дом для тебя и друзей", 28, UiKit.Muted,
                TextAnchor.MiddleCenter);
            UiFactory.Place(tagline.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(700f, 40f));
            UiKit.Appear(tagline.gameObject, 0.4f, new Vector2(0f, 10f), 1f, 0.45f);

            var ask = UiKit.Text("Ask", c, "Как тебя зовут?", 36, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(ask.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -230f), new Vector2(620f, 50f));
            UiKit.Appear(ask.gameObject, 0.5f, new Vector2(-20f, 0f), 1f, 0.45f);

            nameField = UiKit.Input("NameField", c, "Имя", string.Empty);
            nameField.characterLimit = 24;
            UiFactory.Place(nameField.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -290f),
                new Vector2(620f, 76f));
            // onEndEdit also fires when focus simply leaves the field, so only an Enter or numpad
            // Enter press in the same frame starts the guest login.
            nameField.onEndEdit.AddListener(_ =>
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                    OnGuest();
            });
            UiKit.Appear(nameField.gameObject, 0.55f, new Vector2(-20f, 0f), 1f, 0.45f);

            // If no provider has the id "guest", the button still shows a fallback title, but
            // OnGuest then does nothing.
            var guest = AuthProviders.Find(providers, "guest");
            guestButton = UiKit.Button("GuestButton", c, guest != null ? guest.Title : "Играть как гость", true,
                OnGuest);
            guestButton.GetComponentInChildren<Text>().fontSize = 34;
            UiKit.Appear(Wrap(guestButton, c, new Vector2(0f, -392f), new Vector2(620f, 84f)).gameObject, 0.65f,
                new Vector2(-30f, 0f), 1f, 0.45f);

            statusText = UiKit.Text("Status", c, string.Empty, 24, new Color(1f, 0.8f, 0.6f, 1f),
                TextAnchor.MiddleCenter);
            UiFactory.Place(statusText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -486f), new Vector2(680f, 60f));

            var soon = UiKit.Text("Soon", c, "Другие способы входа — скоро", 24, UiKit.Muted, TextAnchor.MiddleCenter);
            UiFactory.Place(soon.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -556f), new Vector2(680f, 36f));
            UiKit.Appear(soon.gameObject, 0.75f, new Vector2(0f, -10f), 1f, 0.45f);

            // Кнопки остальных способов входа — отдельно внизу.
            var socials = new List<IAuthProvider>();
            // Null entries and the guest provider are skipped, so the grid holds only the other
            // providers, in list order.
            foreach (var p in providers)
                if (p != null && p.Id != "guest") socials.Add(p);
            for (int i = 0; i < socials.Count; i++)
            {
                var provider = socials[i];
                // Indexes 0 to 2 go in the first row and every later index goes in the second.
                // With five providers, the rows hold three and two buttons.
                int row = i >= 3 ? 1 : 0;
                int inRow = row == 0 ? Mathf.Min(3, socials.Count) : socials.Count - 3;
                int col = row == 0 ? i : i - 3;
                const float w = 200f;
                const float gap = 14f;
                // Centres each row on x = 0 with a 214-unit pitch. For a row of three, columns 0,
                // 1 and 2 land at -214, 0 and 214; for a row of two, they land at -107 and 107.
                float x = (col - (inRow - 1) * 0.5f) * (w + gap);
                var button = UiKit.Button("Auth_" + provider.Id, c, provider.Title, false,
                    () => OnProvider(provider));
                var caption = button.GetComponentInChildren<Text>();
                caption.fontSize = 24;
                // Raises the caption's bottom edge by 18 units, leaving room for the small hint
                // text anchored to the bottom of the button.
                caption.rectTransform.offsetMin = new Vector2(6f, 18f);
                // The hint is empty for available providers and reads "скоро" for the rest.
                var hint = UiKit.Text("Soon", button.transform,
                    provider.IsAvailable ? string.Empty : "скоро", 18, new Color(0.35f, 0.27f, 0.23f, 0.9f),
                    TextAnchor.LowerCenter);
                UiFactory.Stretch(hint.rectTransform);
                hint.rectTransform.offsetMin = new Vector2(0f, 6f);
                // Unavailable providers get a disabled button, though their hint is still shown.
                button.interactable = provider.IsAvailable;
                // The second row sits 84 units below the first, and each button starts appearing
                // 0.06 s after the one before it.
                UiKit.Appear(Wrap(button, c, new Vector2(x, -610f - row * 84f), new Vector2(w, 70f)).gameObject,
                    0.8f + i * 0.06f, new Vector2(0f, -16f), 1f, 0.45f);
            }

            // The screen stays hidden until Show is called.
            root.SetActive(false);
        }

        /// <summary>Оборачивает кнопку в якорную рамку и растягивает её по рамке.</summary>
        private static RectTransform Wrap(Button button, Transform parent, Vector2 pos, Vector2 size)
        {
            // The frame carries the anchored position and size, and the button is stretched to
            // fill it, so callers animate the frame rather than the button.
            var frame = UiFactory.CreateRect(button.name + "Wrap", parent);
            UiFactory.Place(frame, new Vector2(0.5f, 1f), pos, size);
            button.transform.SetParent(frame, false);
            UiFactory.Stretch(button.transform as RectTransform);
            return frame;
        }

        public void Show(string suggestedName)
        {
            root.SetActive(true);
            // Moving the root to the end of its parent's children draws it above its siblings.
            root.transform.SetAsLastSibling();
            nameField.text = suggestedName ?? string.Empty;
            statusText.text = string.Empty;
            // Re-enables the guest button and the name field, whatever state a previous attempt
            // left them in.
            SetBusy(false);
            nameField.Select();
            // Focuses the name field so the player can type and press Enter straight away.
            nameField.ActivateInputField();
            Debug.Log("[Cozy] login screen shown");
        }

        public void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        private void SetBusy(bool value)
        {
            busy = value;
            guestButton.interactable = !value;
            nameField.interactable = !value;
        }

        private void OnGuest()
        {
            if (busy) return;
            var guest = AuthProviders.Find(providers, "guest");
            if (guest == null) return;

            // The raw text is stored in the context before validation, so it is written even when
            // the check below rejects it.
            context.DisplayName = nameField.text;
            // A null result from the sanitizer means the name is rejected, and no login is
            // attempted.
            if (Shared.LaunchOptions.SanitizeDisplayName(context.DisplayName) == null)
            {
                statusText.text = "Напиши, как тебя зовут.";
                return;
            }

            SetBusy(true);
            statusText.text = "Входим…";
            guest.Login(result =>
            {
                // Busy is cleared before the result is checked, so the player can retry after a
                // failure.
                SetBusy(false);
                if (!result.Ok)
                {
                    statusText.text = result.Message ?? "Не получилось войти.";
                    return;
                }
                statusText.text = string.Empty;
                // The status line is cleared only on this guest path; the provider path leaves the
                // status line untouched before finishing.
                finished?.Invoke(result);
            });
        }

        private void OnProvider(IAuthProvider provider)
        {
            if (busy || provider == null) return;
            if (!provider.IsAvailable)
            {
                statusText.text = "Вход через «" + provider.Title + "» появится позже.";
                return;
            }

            // Here the name is passed through without the sanitizer check used by the guest path.
            context.DisplayName = nameField.text;
            SetBusy(true);
            provider.Login(result =>
            {
                SetBusy(false);
                if (!result.Ok)
                {
                    statusText.text = result.Message ?? "Не получилось войти.";
                    return;
                }
                finished?.Invoke(result);
            });
        }
    }
}
