/*
 * Shows a speech bubble above each avatar whose owner sends a live player chat line, drawn as UI
 * and placed again every frame. Build must run first: it creates the stretched container, finds
 * the canvas, hooks ChatLog and subscribes to chat and emote events, which OnDestroy unsubscribes.
 * OnLine finds the sender's avatar, creates its bubble on first use through Get, sets an expiry
 * time and fills the text. LateUpdate projects each avatar's head to the screen, then hides,
 * lifts, fades or refills each bubble, and prunes bubbles of despawned avatars. Two dictionaries
 * keyed by avatar hold bubbles and emote end times, and the stale list is scratch space shared by
 * both pruning passes.
 */
using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;
using UnityEngine.UI;
namespace RalteVio.Client
{
    /// <summary>Chat bubbles above avatars — UI on the parent canvas: positions come from Camera.main's WorldToScreenPoint, scaled into the canvas via scaleFactor.</summary>
    public sealed class ChatBubbles : MonoBehaviour
    {
        /// <summary>Max bubble width in design pixels, including padding; longer text wraps.</summary>
        public const float MaxWidth = 380f;
        /// <summary>
        /// Padding on each side in design pixels; Fill takes twice this off MaxWidth, so text wraps
        /// at 380 - 32 = 348.
        /// </summary>
        public const float PadX = 16f;
        public const float PadY = 9f;
        /// <summary>Bubble font size in design pixels.</summary>
        public const int FontSize = 22;
        public const float NameLineHeight = 34f;
        /// <summary>Extra lift in design pixels while the avatar is emoting.</summary>
        public const float EmoteLineHeight = 28f;
        /// <summary>
        /// Alpha is (Until - now) / 0.4 clamped to 0..1, so the bubble stays opaque until its last
        /// 0.4 s; with 0.2 s left the alpha is 0.5.
        /// </summary>
        public const float FadeOutSeconds = 0.4f;
        private static readonly Color BackColor = new Color(1f, 0.97f, 0.92f, 0.93f);
        public static ChatBubbles Instance { get; private set; }

        private sealed class Bubble
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public Text Text;
            public ChatLine Line;
            /// <summary>
            /// Filter setting the current text was built with; LateUpdate compares it to the live
            /// setting and refills on change.
            /// </summary>
            public bool Filter;
            /// <summary>
            /// Expiry in unscaled time, so a changed timeScale neither stretches nor freezes the
            /// bubble.
            /// </summary>
            public float Until;
        }

        private readonly Dictionary<PlayerAvatar, Bubble> bubbles = new Dictionary<PlayerAvatar, Bubble>();
        /// <summary>
        /// End time of each avatar's emote lift; entries are pruned on the next emote or when the
        /// avatar despawns.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, float> emoteUntil = new Dictionary<PlayerAvatar, float>();
        private readonly List<PlayerAvatar> stale = new List<PlayerAvatar>();
        private RectTransform root;
        private Canvas canvas;

        public void Build(Transform parent)
        {
            Instance = this;
            root = UiFactory.CreateRect("ChatBubbles", parent);
            UiFactory.Stretch(root);
            canvas = parent.GetComponentInParent<Canvas>();
            ChatLog.Hook();
            ChatLog.Added += OnLine;
            PlayerAvatar.EmotePlayed += OnEmote;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            ChatLog.Added -= OnLine;
            PlayerAvatar.EmotePlayed -= OnEmote;
        }

        /// <summary>
        /// Prunes destroyed or despawned avatars before recording, so the map cannot grow without
        /// bound; the lift lasts 2.5 s.
        /// </summary>
        private void OnEmote(PlayerAvatar avatar, int emoteId)
        {
            if (avatar == null) return;
            stale.Clear();
            foreach (var pair in emoteUntil) if (pair.Key == null || !pair.Key.IsSpawned) stale.Add(pair.Key);
            for (var i = 0; i < stale.Count; i++) emoteUntil.Remove(stale[i]);
            stale.Clear();
            emoteUntil[avatar] = Time.unscaledTime + 2.5f;
        }

        private static PlayerAvatar FindAvatar(ulong clientId)
        {
            var all = PlayerAvatar.All; // IReadOnlyList — for-loop without LINQ.
            for (var i = 0; i < all.Count; i++)
            {
                var avatar = all[i];
                if (avatar != null && avatar.IsSpawned && avatar.OwnerClientId == clientId) return avatar;
            }
            return null;
        }

        private void OnLine(ChatLine line)
        {
            // History replays and non-player lines are ignored, so a history reset followed by a
            // replay does not pop old bubbles.
            if (line == null || line.Kind != ChatLineKind.Player || line.FromHistory) return;
            var avatar = FindAvatar(line.SenderClientId);
            if (avatar == null) return;
            var bubble = Get(avatar);
            bubble.Line = line;
            // A new line from the same avatar replaces the text and restarts the timer on the same
            // bubble.
            bubble.Until = Time.unscaledTime + ChatRules.BubbleSeconds;
            bubble.Root.gameObject.SetActive(true);
            Fill(bubble, ChatSettings.Filter);
        }

        /// <summary>True while the avatar's bubble is active and has not expired.</summary>
        public bool IsShowing(PlayerAvatar avatar)
        { Bubble bubble; return avatar != null && bubbles.TryGetValue(avatar, out bubble) && bubble.Root.gameObject.activeSelf && Time.unscaledTime < bubble.Until; }

        /// <summary>The visible bubble's text, or null when the avatar has no bubble on screen.</summary>
        public string TextOver(PlayerAvatar avatar)
        { Bubble bubble; return avatar != null && bubbles.TryGetValue(avatar, out bubble) && Time.unscaledTime < bubble.Until ? bubble.Text.text : null; }

        /// <summary>
        /// Each avatar gets one bubble, built once and reused; it starts inactive until OnLine
        /// shows it.
        /// </summary>
        private Bubble Get(PlayerAvatar avatar)
        {
            Bubble existing;
            if (bubbles.TryGetValue(avatar, out existing)) return existing;
            var bubble = new Bubble();
            bubble.Root = UiFactory.CreateRect("Bubble", root);
            // Bottom-centre pivot makes the bubble grow upward from the point LateUpdate sets.
            bubble.Root.pivot = new Vector2(0.5f, 0f);
            bubble.Root.anchorMin = bubble.Root.anchorMax = new Vector2(0.5f, 0.5f);
            bubble.Group = bubble.Root.gameObject.AddComponent<CanvasGroup>();
            bubble.Group.blocksRaycasts = false;
            bubble.Group.interactable = false;
            // A 14-pixel square turned 45 degrees at the bottom edge forms the pointer; it is
            // added before Back, so Back draws over its upper half.
            var tail = UiFactory.CreatePanel("Tail", bubble.Root, BackColor);
            tail.raycastTarget = false;
            tail.rectTransform.anchorMin = tail.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            tail.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            tail.rectTransform.sizeDelta = new Vector2(14f, 14f);
            tail.rectTransform.anchoredPosition = new Vector2(0f, 1f);
            tail.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var back = UiKit.Panel("Back", bubble.Root, BackColor);
            back.raycastTarget = false;
            UiFactory.Stretch(back.rectTransform);
            UiKit.Shadow(back, 2f, 0.35f);
            bubble.Text = UiKit.Text("Text", bubble.Root, string.Empty, FontSize, UiKit.Ink, TextAnchor.MiddleCenter);
            // Rich text is off, so tags typed in chat appear as plain characters.
            bubble.Text.supportRichText = false;
            bubble.Text.horizontalOverflow = HorizontalWrapMode.Wrap;
            bubble.Text.verticalOverflow = VerticalWrapMode.Overflow;
            bubble.Text.rectTransform.anchorMin = bubble.Text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            bubble.Text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            bubble.Root.gameObject.SetActive(false);
            bubbles[avatar] = bubble;
            return bubble;
        }

        /// <summary>Sets the text and sizes text and bubble (plus padding) under the design-pixel max width, keeping the text centred.</summary>
        private static void Fill(Bubble bubble, bool filter)
        {
            bubble.Filter = filter;
            bubble.Text.text = bubble.Line != null ? ChatRules.BubbleText(bubble.Line.DisplayText(filter), ChatRules.BubbleMaxChars) : string.Empty;
            // Width is measured first and capped at 348 (+2 pixels slack), and only then is the
            // height read at that width, so it reflects the wrapping; e.g. a preferred width of
            // 120.3 gives 123 and a bubble 155 wide.
            var textWidth = MaxWidth - 2f * PadX;
            var textRect = bubble.Text.rectTransform;
            textRect.sizeDelta = new Vector2(textWidth, 40f);
            var width = Mathf.Min(Mathf.Ceil(bubble.Text.preferredWidth) + 2f, textWidth);
            textRect.sizeDelta = new Vector2(width, 40f);
            var height = Mathf.Ceil(bubble.Text.preferredHeight);
            textRect.sizeDelta = new Vector2(width, height);
            textRect.anchoredPosition = Vector2.zero;
            // Padding is added back around the text, so a full-width bubble is 380 wide and as
            // tall as its text plus 18.
            bubble.Root.sizeDelta = new Vector2(width + 2f * PadX, height + 2f * PadY);
        }

        /// <summary>
        /// Runs after Update, so the bubble follows the avatar's position for this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (root == null) return;
            var camera = Camera.main;
            var now = Time.unscaledTime;
            var show = ChatSettings.Bubbles;
            var filter = ChatSettings.Filter;
            // Lift is in design pixels while screen points are in device pixels, so it is
            // multiplied by scaleFactor.
            var scale = canvas != null ? canvas.scaleFactor : 1f;
            stale.Clear();
            foreach (var pair in bubbles)
            {
                var avatar = pair.Key;
                var bubble = pair.Value;
                if (avatar == null || !avatar.IsSpawned) { stale.Add(avatar); continue; }
                var visible = show && camera != null && now < bubble.Until;
                Vector3 screen = default(Vector3);
                if (visible)
                {
                    screen = camera.WorldToScreenPoint(avatar.transform.position + Vector3.up * NameplateOverlay.HeadHeight);
                    // z is the depth in front of the camera; a point behind it would project
                    // mirrored, so the bubble is hidden.
                    visible = screen.z > 0.1f;
                }
                // No bubble over your own head in first person.
                if (visible && avatar == PlayerAvatar.Local && ThirdPersonCamera.FirstPersonView) visible = false;
                if (bubble.Root.gameObject.activeSelf != visible) bubble.Root.gameObject.SetActive(visible);
                if (!visible) continue;
                // Text is rebuilt only when the filter setting changed since the last Fill.
                if (bubble.Filter != filter) Fill(bubble, filter);
                // Bubble rides above the avatar, a line higher while the avatar is emoting.
                var lift = 42f;
                float emoteAt;
                if (emoteUntil.TryGetValue(avatar, out emoteAt) && now < emoteAt)
                    lift += EmoteLineHeight;
                bubble.Root.position = new Vector3(screen.x, screen.y + lift * scale, 0f);
                bubble.Group.alpha = Mathf.Clamp01((bubble.Until - now) / FadeOutSeconds);
            }
            // Removal waits until the loop ends, because changing a dictionary during its foreach
            // throws.
            for (var i = 0; i < stale.Count; i++) { Bubble bubble; if (bubbles.TryGetValue(stale[i], out bubble) && bubble.Root != null) Object.Destroy(bubble.Root.gameObject); bubbles.Remove(stale[i]); emoteUntil.Remove(stale[i]); }
        }
    }
}
