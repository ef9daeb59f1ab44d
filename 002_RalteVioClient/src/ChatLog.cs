using System;
using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;
namespace RalteVio.Client
{
    /// <summary>Local gameplay chat log. Networking and UI consumers hook here once; ChatSettings owns prefs.</summary>
    public static class ChatLog
    {
        public const int MaxLines = 120;
        private static readonly List<ChatLine> lines = new List<ChatLine>();
        private static bool hooked;

        /// <summary>All lines received this session, oldest first (capped at MaxLines).</summary>
        public static IReadOnlyList<ChatLine> Lines { get { return lines; } }
        /// <summary>Bumped on every add/clear so a reader panel knows to refresh.</summary>
        public static int Revision { get; private set; }
        public static event Action<ChatLine> Added;
        public static event Action Cleared;

        /// <summary>
        /// Statics survive play-mode restarts when domain reload is off, so they are cleared at
        /// subsystem registration.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        { lines.Clear(); Revision = 0; hooked = false; Added = null; Cleared = null; }

        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // Handlers are unsubscribed before subscribing so that a re-hook after ResetStatics
            // cannot double-subscribe.
            PlayerAvatar.ChatLineReceived -= Add; PlayerAvatar.ChatHistoryReset -= Clear; PlayerAvatar.ChatDenied -= OnDenied;
            PlayerAvatar.ChatLineReceived += Add;
            PlayerAvatar.ChatHistoryReset += Clear;
            PlayerAvatar.ChatDenied += OnDenied;
        }

        private static void OnDenied(string code, string text)
        { AddLocal(string.IsNullOrEmpty(text) ? ChatRules.DenyText(code) : text); }

        public static void Add(ChatLine line)
        {
            if (line == null) return;
            lines.Add(line);
            // The oldest lines are trimmed so the count never exceeds MaxLines. The 121st add
            // drops index 0.
            if (lines.Count > MaxLines) lines.RemoveRange(0, lines.Count - MaxLines);
            // Revision is bumped even when trimming keeps the count unchanged, so readers still
            // refresh.
            Revision++;
            if (Added != null) Added(line);
        }

        /// <summary>Client-local system line (e.g. a denial notice) — not on the wire.</summary>
        public static void AddLocal(string text)
        { Add(new ChatLine { Kind = ChatLineKind.Local, Text = text ?? string.Empty, UnixMs = ChatLine.NowUnixMs() }); }

        public static void Clear()
        { lines.Clear(); Revision++; if (Cleared != null) Cleared(); }

        /// <summary>Newest player line with exactly this text and the given history flag, or null.</summary>
        public static ChatLine FindPlayerLine(string text, bool fromHistory)
        {
            // The search runs newest first, so the most recent match is returned when texts
            // repeat.
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                var line = lines[i];
                if (line.Kind == ChatLineKind.Player && line.FromHistory == fromHistory && line.Text == text) return line;
            }
            return null;
        }
    }

    /// <summary>Client chat preferences (persisted in GameSettings like the other toggles).</summary>
    public static class ChatSettings
    {
        public static bool Bubbles { get { return GameSettings.Current.ChatBubbles; } }
        public static bool Filter { get { return GameSettings.Current.ChatFilter; } }
        private static readonly int[] FontSizes = { 20, 24, 30 };
        public static readonly string[] FontSizeNames = { "Мелкий", "Средний", "Крупный" };
        /// <summary>
        /// A stored value out of range is clamped, so a bad or old preference still picks a valid
        /// size.
        /// </summary>
        public static int FontSizeIndex { get { return Mathf.Clamp(GameSettings.Current.ChatFontSize, 0, FontSizes.Length - 1); } }
        public static int FontSize { get { return FontSizes[FontSizeIndex]; } }

        /// <summary>Chat rows for the settings page: caption at captionY, then selectors for bubbles, filter and font size that edit the draft settings.</summary>
        public static void AddRows(Transform page, float captionY, Func<SettingsData> draft, Action<string, Func<string>, Action<int>> selector)
        {
            UiFactory.Place(UiKit.Text("ChatTitle", page, "Чат", 28, UiKit.Cream, TextAnchor.MiddleLeft).rectTransform, new Vector2(0f, 1f), new Vector2(0f, captionY), new Vector2(400f, 40f));
            // The step argument is ignored; any step flips the toggle.
            selector("Облачка над головой", () => draft().ChatBubbles ? "Показывать" : "Не показывать", d => { draft().ChatBubbles = !draft().ChatBubbles; });
            selector("Фильтр чата", () => draft().ChatFilter ? "Вкл (брань — звёздочками)" : "Выкл", d => { draft().ChatFilter = !draft().ChatFilter; });
            // The value steps by d and wraps both ways. The double modulo keeps negative steps
            // positive; for example, 0 - 1 gives (-1 % 3 + 3) % 3 = 2.
            selector("Шрифт чата", () => FontSizeNames[Mathf.Clamp(draft().ChatFontSize, 0, FontSizeNames.Length - 1)], d => { var size = FontSizeNames.Length; draft().ChatFontSize = ((Mathf.Clamp(draft().ChatFontSize, 0, size - 1) + d) % size + size) % size; });
        }
    }
}
