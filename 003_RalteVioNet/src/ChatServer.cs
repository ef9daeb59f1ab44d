/*
 * Runs the server side of chat from static state. A hidden runner calls Tick every frame; Tick
 * clears all state once the server stops listening, and it announces each avatar once its session
 * is applied or a timeout passes. The avatar despawn event produces leave notices and drops that
 * client's per-client records. Player messages go through validation, a per-client rate limiter
 * and the profanity filter. Broadcast then adds them to a bounded history and sends each one once
 * per client, and history requests replay that list under a per-client cooldown.
 */
using System.Collections.Generic;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Net
{
    // Серверная часть чата. Приход и уход игроков объявляются наблюдением за аватарами:
    // уход — через ServerAvatarDespawned (один путь для любой причины отключения).
    // Объявление о приходе откладывается, пока сессия аватара не применена
    // (ServerSessionApplied), но не дольше JoinAnnounceTimeout.
    public static class ChatServer
    {
        public const float JoinAnnounceTimeout = 2f;
        /// <summary>
        /// A player who rejoins under the same display name within this many seconds of leaving is
        /// announced as returning.
        /// </summary>
        public const float ReturnWindowSeconds = 120f;
        /// <summary>
        /// Minimum seconds between history replays for one client; earlier requests are ignored.
        /// </summary>
        public const double HistoryRequestCooldown = 5d;
        /// <summary>
        /// Minimum seconds between deny notices to one client; denials inside this gap are dropped
        /// without a reply.
        /// </summary>
        public const double DenyNoticeCooldown = 0.5;

        private static readonly List<ChatLine> history = new List<ChatLine>();
        /// <summary>
        /// limiters, historyRequests and denyNotices are keyed by OwnerClientId, while announced
        /// and firstSeen are keyed by NetworkObjectId.
        /// </summary>
        private static readonly Dictionary<ulong, ChatRateLimiter> limiters = new Dictionary<ulong, ChatRateLimiter>();
        private static readonly Dictionary<ulong, double> historyRequests = new Dictionary<ulong, double>();
        private static readonly Dictionary<ulong, double> denyNotices = new Dictionary<ulong, double>();
        private static readonly HashSet<ulong> announced = new HashSet<ulong>();
        private static readonly Dictionary<ulong, float> firstSeen = new Dictionary<ulong, float>();
        /// <summary>
        /// Keyed by display name, so a return is recognised by name, not by client or object id.
        /// </summary>
        private static readonly Dictionary<string, float> recentlyLeft = new Dictionary<string, float>();
        /// <summary>
        /// Reused by Broadcast to remember which client ids already received the current line.
        /// </summary>
        private static readonly List<ulong> scratch = new List<ulong>();

        private static bool active;
        /// <summary>
        /// Guards the despawn subscription; ResetStatics clears it, ResetState does not.
        /// </summary>
        private static bool hooked;

        public static IReadOnlyList<ChatLine> History
        {
            get { return history; }
        }

        // Статики могут пережить запуск в редакторе без перезагрузки домена;
        // сбрасываем их перед каждым запуском.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ResetState();
            // Clearing hooked here lets Boot subscribe again in the next play session.
            hooked = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!hooked)
            {
                hooked = true;
                // Removing before adding keeps the handler from being registered twice.
                PlayerAvatar.ServerAvatarDespawned -= OnAvatarDespawned;
                PlayerAvatar.ServerAvatarDespawned += OnAvatarDespawned;
            }
            // Only one runner is created; a later Boot finds the existing one and stops.
            if (Object.FindAnyObjectByType<ChatServerRunner>() != null)
            {
                return;
            }
            var host = new GameObject("CozyChatServer");
            // Hidden and kept across scene loads, so Tick keeps running for the whole session.
            host.hideFlags = HideFlags.HideInHierarchy;
            Object.DontDestroyOnLoad(host);
            host.AddComponent<ChatServerRunner>();
        }

        private static bool Serving
        {
            get
            {
                var net = Unity.Netcode.NetworkManager.Singleton;
                // A server that has stopped listening counts as not serving, which makes Tick
                // clear all state.
                return net != null && net.IsServer && net.IsListening;
            }
        }

        private static double Now
        {
            // Rate limits and cooldowns use this double clock, while join and leave timing uses
            // the float realtimeSinceStartup.
            get { return Time.realtimeSinceStartupAsDouble; }
        }

        public static void ResetState()
        {
            history.Clear();
            limiters.Clear();
            historyRequests.Clear();
            denyNotices.Clear();
            announced.Clear();
            firstSeen.Clear();
            recentlyLeft.Clear();
            active = false;
        }

        // Вызывается каждый кадр. Приход аватара объявляется, когда его сессия применена
        // или истёк JoinAnnounceTimeout с момента, когда аватар был впервые замечен.
        internal static void Tick()
        {
            if (!Serving)
            {
                // active makes the reset run once, on the first frame after serving stops, not on
                // every idle frame.
                if (active)
                {
                    ResetState();
                }
                return;
            }
            active = true;
            var now = Time.realtimeSinceStartup;
            var avatars = PlayerAvatar.All;
            for (var i = 0; i < avatars.Count; i++)
            {
                var avatar = avatars[i];
                if (avatar == null || !avatar.IsSpawned)
                {
                    continue;
                }
                var key = avatar.NetworkObjectId;
                if (announced.Contains(key))
                {
                    continue;
                }
                float seen;
                if (!firstSeen.TryGetValue(key, out seen))
                {
                    seen = now;
                    firstSeen[key] = now;
                }
                // Example: an avatar first seen at 10.0 without its session is skipped at 11.5 and
                // announced at 12.0, when the gap reaches 2 seconds.
                if (!avatar.ServerSessionApplied && now - seen < JoinAnnounceTimeout)
                {
                    // Сессия ещё не применена — ждём, но не дольше JoinAnnounceTimeout.
                    continue;
                }
                firstSeen.Remove(key);
                announced.Add(key);
                AnnounceJoin(avatar, now);
            }
            // Pruning runs only above 32 entries and removes names that left more than
            // ReturnWindowSeconds ago. Keys are gathered first because the dictionary cannot
            // change during foreach.
            if (recentlyLeft.Count > 32)
            {
                var stale = new List<string>();
                foreach (var pair in recentlyLeft)
                {
                    if (now - pair.Value > ReturnWindowSeconds)
                    {
                        stale.Add(pair.Key);
                    }
                }
                for (var i = 0; i < stale.Count; i++)
                {
                    recentlyLeft.Remove(stale[i]);
                }
            }
        }

        private static bool IsMale(PlayerAvatar avatar)
        {
            return ChatRules.IsMaleBody(avatar.Appearance.Value.Body.ToString());
        }

        private static void AnnounceJoin(PlayerAvatar avatar, float now)
        {
            var name = avatar.DisplayNameText;
            float at;
            var returned = recentlyLeft.TryGetValue(name, out at) && now - at <= ReturnWindowSeconds;
            // The name is removed whether or not it was inside the window, so one leave counts for
            // at most one return.
            recentlyLeft.Remove(name);
            Broadcast(SystemLine(avatar, ChatRules.JoinText(name, IsMale(avatar), avatar.IsHomeOwner.Value, returned)), null);
        }

        private static void OnAvatarDespawned(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return;
            }
            var key = avatar.NetworkObjectId;
            firstSeen.Remove(key);
            limiters.Remove(avatar.OwnerClientId);
            historyRequests.Remove(avatar.OwnerClientId);
            denyNotices.Remove(avatar.OwnerClientId);
            // A leave is broadcast only for avatars whose join was announced, and only while
            // serving; the per-client records above are dropped in every case.
            if (!announced.Remove(key) || !Serving)
            {
                return;
            }
            var name = avatar.DisplayNameText;
            recentlyLeft[name] = Time.realtimeSinceStartup;
            // Passing the leaving avatar as except keeps its own leave line from being sent to it.
            Broadcast(SystemLine(avatar, ChatRules.LeaveText(name, IsMale(avatar), avatar.IsHomeOwner.Value)), avatar);
        }

        private static ChatLine SystemLine(PlayerAvatar subject, string text)
        {
            return new ChatLine
            {
                Kind = ChatLineKind.System,
                SenderClientId = subject.OwnerClientId,
                Name = subject.DisplayNameText,
                Color = ChatRules.NameColor(subject.DisplayNameText),
                Text = text,
                UnixMs = ChatLine.NowUnixMs()
            };
        }

        public static void HandleMessage(PlayerAvatar avatar, string raw)
        {
            if (avatar == null || !Serving)
            {
                return;
            }
            string body;
            // Validate returns null when the text is accepted and puts the text to send in body;
            // otherwise it returns a reason string.
            string reason = ChatRules.Validate(raw, out body);
            if (reason == null)
            {
                ChatRateLimiter limiter;
                // Limiters are created on first use per client and removed on despawn.
                if (!limiters.TryGetValue(avatar.OwnerClientId, out limiter))
                {
                    limiter = new ChatRateLimiter();
                    limiters[avatar.OwnerClientId] = limiter;
                }
                // Only valid text reaches TryAcquire, so rejected messages do not use up the rate
                // limit.
                reason = limiter.TryAcquire(Now);
            }
            if (reason != null)
            {
                var now = Now;
                double last;
                // Example: denials at 1.0 and 1.3 give one notice, at 1.0; the second is dropped
                // without a reply.
                if (denyNotices.TryGetValue(avatar.OwnerClientId, out last) && now - last < DenyNoticeCooldown)
                {
                    return;
                }
                denyNotices[avatar.OwnerClientId] = now;
                Debug.Log("[CozyServer] chat denied client=" + avatar.OwnerClientId + " reason=" + reason);
                avatar.ServerChatDeny(reason, ChatRules.DenyText(reason));
                return;
            }
            var name = avatar.DisplayNameText;
            // The line keeps the unmasked body in Text and the masked version in Filtered, which
            // is empty when nothing was masked.
            var line = new ChatLine
            {
                Kind = ChatLineKind.Player,
                SenderClientId = avatar.OwnerClientId,
                Name = name,
                Color = ChatRules.NameColor(name),
                Text = body,
                Filtered = ChatFilter.FilteredOrEmpty(body),
                UnixMs = ChatLine.NowUnixMs()
            };
            Debug.Log("[CozyServer] chat client=" + avatar.OwnerClientId + " chars=" + body.Length + (line.Filtered.Length > 0 ? " filtered" : string.Empty));
            Broadcast(line, null);
        }

        public static void HandleHistoryRequest(PlayerAvatar avatar)
        {
            if (avatar == null || !Serving)
            {
                return;
            }
            var now = Now;
            double last;
            if (historyRequests.TryGetValue(avatar.OwnerClientId, out last) && now - last < HistoryRequestCooldown)
            {
                return;
            }
            // The timestamp is stored before sending, so the cooldown counts from this accepted
            // request.
            historyRequests[avatar.OwnerClientId] = now;
            // The client gets a reset first, then every stored line, oldest first, flagged true as
            // history.
            avatar.ServerSendChatHistoryReset();
            for (var i = 0; i < history.Count; i++)
            {
                avatar.ServerSendChatLine(history[i], true);
            }
        }

        public static void Broadcast(ChatLine line, PlayerAvatar except)
        {
            if (line == null)
            {
                return;
            }
            // Lines are stored even when nobody receives them, so later history requests include
            // them.
            history.Add(line);
            if (history.Count > ChatRules.HistorySize)
            {
                // Trims from the oldest end; with one line over ChatRules.HistorySize, only index
                // 0 is removed.
                history.RemoveRange(0, history.Count - ChatRules.HistorySize);
            }
            var avatars = PlayerAvatar.All;
            scratch.Clear();
            for (var i = 0; i < avatars.Count; i++)
            {
                var target = avatars[i];
                // A client owning several spawned avatars gets one copy; except skips only that
                // avatar instance, not other avatars of the same owner.
                if (target == null || target == except || !target.IsSpawned || scratch.Contains(target.OwnerClientId))
                {
                    continue;
                }
                scratch.Add(target.OwnerClientId);
                target.ServerSendChatLine(line, false);
            }
        }
    }

    /// <summary>
    /// The empty menu path keeps this component out of the Add Component menu; Boot adds it in
    /// code.
    /// </summary>
    [AddComponentMenu("")]
    public sealed class ChatServerRunner : MonoBehaviour
    {
        private void Update()
        {
            ChatServer.Tick();
        }
    }
}
