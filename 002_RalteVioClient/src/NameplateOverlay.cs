using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Имена над головами: одна строка с именем над каждым аватаром, а пока он показывает эмоцию — ещё строка
    /// с её подписью. Всё лежит в растянутом прямоугольнике "Nameplates" (фоторежим переносит его на свой
    /// холст); в нём же и пузыри чата, которые встают над строками.
    /// </summary>
    public sealed class NameplateOverlay : MonoBehaviour
    {
        /// <summary>The plate hangs at the same point over the head as the chat bubble.</summary>
        public const float HeadHeight = 2.05f;
        public const int FontSize = 24;
        /// <summary>How long the emote line stays, as long as the bubble's emote lift.</summary>
        public const float EmoteSeconds = 2.5f;

        private sealed class Plate
        {
            public RectTransform Root;
            public Text Name;
            public Text Emote;
            public float EmoteUntil;
        }

        private readonly Dictionary<PlayerAvatar, Plate> plates = new Dictionary<PlayerAvatar, Plate>();
        private readonly List<PlayerAvatar> stale = new List<PlayerAvatar>();
        private RectTransform names;

        public void Build(Transform canvas)
        {
            RectTransform root = UiFactory.CreateRect("Nameplates", canvas);
            UiFactory.Stretch(root);
            // Names first, bubbles after them, so a bubble draws over a name it overlaps.
            names = UiFactory.CreateRect("Names", root);
            UiFactory.Stretch(names);
            gameObject.AddComponent<ChatBubbles>().Build(root);
            PlayerAvatar.EmotePlayed += OnEmote;
        }

        private void OnDestroy()
        {
            PlayerAvatar.EmotePlayed -= OnEmote;
        }

        private void OnEmote(PlayerAvatar avatar, int emoteId)
        {
            if (avatar == null || names == null || !EmoteCatalog.IsValid(emoteId)) return;
            Plate plate = Get(avatar);
            plate.Emote.text = EmoteCatalog.Label(emoteId);
            plate.EmoteUntil = Time.unscaledTime + EmoteSeconds;
        }

        private Plate Get(PlayerAvatar avatar)
        {
            if (plates.TryGetValue(avatar, out Plate existing)) return existing;
            var plate = new Plate();
            plate.Root = UiFactory.CreateRect("Plate", names);
            plate.Root.anchorMin = plate.Root.anchorMax = new Vector2(0.5f, 0.5f);
            // The bottom centre of the plate is the point over the head.
            plate.Root.pivot = new Vector2(0.5f, 0f);
            plate.Root.sizeDelta = new Vector2(ChatBubbles.MaxWidth, ChatBubbles.NameLineHeight + ChatBubbles.EmoteLineHeight);
            plate.Name = UiKit.Text("Name", plate.Root, string.Empty, FontSize, UiKit.Cream, TextAnchor.MiddleCenter);
            UiFactory.Place(plate.Name.rectTransform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(ChatBubbles.MaxWidth, ChatBubbles.NameLineHeight));
            plate.Name.supportRichText = false;
            UiKit.Shadow(plate.Name, 2f, 0.6f);
            plate.Emote = UiKit.Text("Emote", plate.Root, string.Empty, FontSize - 4, UiKit.Muted, TextAnchor.MiddleCenter);
            UiFactory.Place(plate.Emote.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, ChatBubbles.NameLineHeight), new Vector2(ChatBubbles.MaxWidth, ChatBubbles.EmoteLineHeight));
            UiKit.Shadow(plate.Emote, 2f, 0.6f);
            plate.Emote.gameObject.SetActive(false);
            plates[avatar] = plate;
            return plate;
        }

        private void LateUpdate()
        {
            if (names == null) return;
            Camera camera = Camera.main;
            float now = Time.unscaledTime;
            IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar avatar = all[i];
                if (avatar != null && avatar.IsSpawned) Get(avatar);
            }

            stale.Clear();
            foreach (var pair in plates)
            {
                PlayerAvatar avatar = pair.Key;
                Plate plate = pair.Value;
                if (avatar == null || !avatar.IsSpawned) { stale.Add(avatar); continue; }
                bool visible = camera != null;
                Vector3 screen = default(Vector3);
                if (visible)
                {
                    screen = camera.WorldToScreenPoint(avatar.transform.position + Vector3.up * HeadHeight);
                    // Behind the camera the screen x and y mean nothing.
                    visible = screen.z > 0.1f;
                }
                // No name over your own head in first person.
                if (visible && avatar == PlayerAvatar.Local && ThirdPersonCamera.FirstPersonView) visible = false;
                if (plate.Root.gameObject.activeSelf != visible) plate.Root.gameObject.SetActive(visible);
                if (!visible) continue;
                string name = avatar.DisplayNameText;
                if (plate.Name.text != name) plate.Name.text = name;
                bool emoting = now < plate.EmoteUntil;
                if (plate.Emote.gameObject.activeSelf != emoting) plate.Emote.gameObject.SetActive(emoting);
                // The overlay canvas's world space is screen pixels.
                plate.Root.position = new Vector3(screen.x, screen.y, 0f);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                if (plates.TryGetValue(stale[i], out Plate plate) && plate.Root != null) Destroy(plate.Root.gameObject);
                plates.Remove(stale[i]);
            }
        }
    }
}
