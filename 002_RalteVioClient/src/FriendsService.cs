/*
 * Keeps a client-side copy of the player's friends, incoming and outgoing friend requests and home
 * invites by polling a backend from Unity's per-frame Update, and offers actions to send, accept,
 * decline, remove and invite. Update runs up to three independent polls, each guarded by a busy
 * flag and a next-due time in unscaled seconds: the player's own profile until its friend code is
 * known, a combined presence-or-notifications call, and the friends list. Replies overwrite the
 * local lists and raise Changed, while requests and invites seen for the first time also raise
 * RequestArrived or InviteArrived once each. A reply with status 401 or 0 pauses all polling for
 * 15 seconds. Accepting an invite leaves the current server, waits for the network layer to shut
 * down, then connects with the returned ticket. FriendsText turns backend error codes and friend
 * status into Russian UI strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Friends and home visits over the backend.
    /// </summary>
    public sealed class FriendsService : MonoBehaviour
    {
        /// <summary>
        /// All periods are seconds on Time.unscaledTime, so pausing or slowing game time does not
        /// slow polling.
        /// </summary>
        public const float NotificationsPeriod = 5f;
        public const float PresencePeriod = 20f;
        public const float FriendsPeriodOpen = 5f;
        public const float FriendsPeriodIdle = 15f;
        /// <summary>
        /// Besides gating repeat invites, this is also the retry delay for the profile fetch in
        /// FetchMe.
        /// </summary>
        public const float InviteCooldown = 10f;

        BackendClient backend;
        ClientConnection connection;
        ConnectScreen screen;

        readonly List<FriendDto> friends = new List<FriendDto>();
        readonly List<FriendRequestDto> incoming = new List<FriendRequestDto>();
        readonly List<FriendRequestDto> outgoing = new List<FriendRequestDto>();
        readonly List<HomeInviteDto> invites = new List<HomeInviteDto>();
        /// <summary>
        /// Deadline per invite id on the local unscaled clock, filled when an invite first appears;
        /// an invite with no entry here is never dropped by DropExpiredInvites.
        /// </summary>
        readonly Dictionary<string, float> inviteExpireAt = new Dictionary<string, float>();
        /// <summary>
        /// These two sets are never cleared, so each request or invite id raises its arrival event
        /// at most once for the life of this component, even if it leaves and returns.
        /// </summary>
        readonly HashSet<string> seenRequests = new HashSet<string>();
        readonly HashSet<string> seenInvites = new HashSet<string>();
        /// <summary>
        /// User id to the unscaled time of the last invite sent to them, read by InviteCoolingDown.
        /// </summary>
        readonly Dictionary<string, float> invitedAt = new Dictionary<string, float>();

        float nextNotifications;
        float nextPresence;
        float nextFriends;
        float nextMe;
        /// <summary>
        /// While now is before this time, Update returns at once and nothing is polled.
        /// </summary>
        float backoffUntil;
        bool notificationsBusy;
        bool friendsBusy;
        bool meBusy;
        bool nameBusy;
        bool joining;
        string serverName;
        /// <summary>
        /// Starts as a value that differs from null, so even a client with no home counts as
        /// changed until the first presence reply records what was sent.
        /// </summary>
        string sentPresenceHome = "\u0001";

        /// <summary>
        /// Set from outside; while true the friends list polls every 5 s instead of 15 s and
        /// outgoing requests are refreshed too.
        /// </summary>
        public bool PanelOpen;

        public static FriendsService Instance { get; private set; }

        /// <summary>
        /// False until Build supplies a backend, so Update does nothing before Build is called.
        /// </summary>
        public bool Active => backend != null && backend.IsConfigured && backend.HasToken;
        public string MyFriendCode { get; private set; }
        public string MyUserId => backend != null ? backend.Profile.Data.UserId : null;
        public int OnlineCount
        {
            get
            {
                int n = 0;
                foreach (FriendDto f in friends)
                {
                    if (f.Online) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// These expose the live lists, which are cleared and refilled in place by the poll
        /// callbacks.
        /// </summary>
        public IList<FriendDto> Friends => friends;
        public IList<FriendRequestDto> Incoming => incoming;
        public IList<FriendRequestDto> Outgoing => outgoing;
        public IList<HomeInviteDto> Invites => invites;
        public bool FriendsLoaded { get; private set; }
        public string PresenceStatus { get; private set; }

        public event Action Changed;
        public event Action<FriendRequestDto> RequestArrived;
        public event Action<HomeInviteDto> InviteArrived;

        /// <summary>
        /// Must run once before polling can start; it also registers this component as Instance,
        /// replacing any earlier one.
        /// </summary>
        public void Build(BackendClient backendClient, ClientConnection clientConnection, ConnectScreen connectScreen)
        {
            backend = backendClient;
            connection = clientConnection;
            screen = connectScreen;
            Instance = this;
        }

        void OnDestroy()
        {
            // Only clears Instance if no later Build has already replaced it with another
            // component.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Makes the notifications and friends polls due on the next Update; a poll already in
        /// flight still blocks a new one through its busy flag.
        /// </summary>
        public void RefreshNow()
        {
            nextNotifications = 0f;
            nextFriends = 0f;
        }

        void Update()
        {
            if (!Active) return;
            float now = Time.unscaledTime;
            if (now < backoffUntil) return;

            DropExpiredInvites(now);

            // The profile is fetched only until MyFriendCode is known, retried no sooner than
            // nextMe after a failure.
            if (MyFriendCode == null && !meBusy && now >= nextMe) FetchMe();
            SyncNameIfNeeded();

            string home = CurrentHomeId;
            // Presence is posted on its 20 s period or as soon as the home reported by
            // CurrentHomeId differs from the last one sent, e.g. after entering a home or
            // disconnecting.
            bool presenceDue = now >= nextPresence || home != sentPresenceHome;

            // One shared busy flag covers both calls: when presence is due the presence post
            // replaces the notifications fetch, and its reply is handled as notifications too, so
            // both timers restart.
            if (!notificationsBusy && (presenceDue || now >= nextNotifications))
            {
                notificationsBusy = true;
                nextNotifications = now + NotificationsPeriod;
                if (presenceDue)
                {
                    nextPresence = now + PresencePeriod;
                    // The callback records the local home, the one that was actually sent, not
                    // whatever is current when the reply lands.
                    // The callback clears notificationsBusy and sets sentPresenceHome, so no
                    // second presence post starts while this one is in flight.
                    backend.PostPresence(home, result =>
                    {
                        notificationsBusy = false;
                        sentPresenceHome = home;
                        if (result.Ok) PresenceStatus = result.Data.Status;
                        else nextPresence = Time.unscaledTime + NotificationsPeriod;
                        HandleNotifications(result);
                    });
                    // A changed home is worth showing to friends right away.
                    if (home != sentPresenceHome) nextFriends = Mathf.Min(nextFriends, now + 1f);
                }
                else
                {
                    backend.GetNotifications(result =>
                    {
                        notificationsBusy = false;
                        HandleNotifications(result);
                    });
                }
            }

            if (!friendsBusy && now >= nextFriends)
            {
                friendsBusy = true;
                // The next poll is scheduled before the request so a failure does not cause a
                // request every frame; the period depends on PanelOpen at send time.
                nextFriends = now + (PanelOpen ? FriendsPeriodOpen : FriendsPeriodIdle);
                backend.GetFriends(result =>
                {
                    friendsBusy = false;
                    if (!result.Ok)
                    {
                        Backoff(result.Status);
                        return;
                    }
                    // The whole list is replaced, so friends removed on the server disappear here
                    // on the next successful poll.
                    friends.Clear();
                    friends.AddRange(result.Data.Friends);
                    FriendsLoaded = true;
                    RaiseChanged();
                });
                // Outgoing requests are only fetched while the panel is open, on the same schedule
                // as the friends list.
                if (PanelOpen) RefreshOutgoing();
            }
        }

        void Backoff(long status)
        {
            // Only 401 and 0 pause polling; any other failing status leaves the normal schedule in
            // place.
            if (status == 401 || status == 0) backoffUntil = Time.unscaledTime + FriendsPeriodIdle;
        }

        void FetchMe()
        {
            meBusy = true;
            backend.GetMe(result =>
            {
                meBusy = false;
                // Set on success as well, though a success fills MyFriendCode and stops further
                // fetches.
                nextMe = Time.unscaledTime + InviteCooldown;
                if (!result.Ok)
                {
                    Backoff(result.Status);
                    return;
                }
                // Setting serverName is what lets SyncNameIfNeeded start comparing names on later
                // frames.
                MyFriendCode = result.Data.FriendCode;
                serverName = result.Data.DisplayName;
                RaiseChanged();
            });
        }

        void SyncNameIfNeeded()
        {
            if (serverName == null || nameBusy) return;
            // The local profile name is sanitized before comparing, so a local name that differs
            // only in what sanitizing removes causes no rename request.
            string wanted = LaunchOptions.SanitizeDisplayName(backend.Profile.Data.DisplayName);
            if (wanted == null || wanted == serverName) return;
            nameBusy = true;
            // On failure serverName is still set to the wanted name, so a failed rename is not
            // retried every frame.
            backend.PatchDisplayName(wanted, result =>
            {
                nameBusy = false;
                serverName = result.Ok ? result.Data.DisplayName : wanted;
                if (result.Ok) Debug.Log("[Cozy] friends: display name synced");
            });
        }

        void HandleNotifications(BackendResult<NotificationsResponse> r)
        {
            if (!r.Ok)
            {
                Backoff(r.Status);
                return;
            }
            bool changed = false;
            List<FriendRequestDto> newRequests = new List<FriendRequestDto>();
            // SameIds is order-sensitive, so a reordered list from the server also counts as a
            // change.
            if (!SameIds(incoming, r.Data.FriendRequests))
                changed = true;
            incoming.Clear();

            // Requests answered from another window or device must disappear here too.
            foreach (FriendRequestDto request in r.Data.FriendRequests)
            {
                incoming.Add(request);
                // HashSet.Add returns false for an id already seen, so only first sightings go to
                // newRequests.
                if (seenRequests.Add(request.Id)) newRequests.Add(request);
            }

            List<HomeInviteDto> newInvites = new List<HomeInviteDto>();
            HashSet<string> liveInviteIds = new HashSet<string>();
            foreach (HomeInviteDto invite in r.Data.HomeInvites)
            {
                liveInviteIds.Add(invite.Id);
                // Invites already held keep their first deadline; later replies do not extend or
                // shorten it.
                if (FindInvite(invite.Id) == null)
                {
                    invites.Add(invite);
                    // With no parsable expiry the invite gets 120 s; an expiry already past gives
                    // 0 s, so DropExpiredInvites removes it on the next Update.
                    inviteExpireAt[invite.Id] = Time.unscaledTime + SecondsLeft(invite.ExpiresAt, 120f);
                    changed = true;
                }
                if (seenInvites.Add(invite.Id)) newInvites.Add(invite);
            }
            // Any held invite absent from this reply is dropped, which covers invites accepted,
            // declined or expired on the server; iterating backwards keeps RemoveAt from skipping
            // items.
            for (int i = invites.Count - 1; i >= 0; i--)
            {
                if (liveInviteIds.Contains(invites[i].Id)) continue;
                inviteExpireAt.Remove(invites[i].Id);
                invites.RemoveAt(i);
                changed = true;
            }

            // A new request may mean someone just accepted ours, so the friends list is made due
            // on the next Update.
            if (newRequests.Count > 0) nextFriends = 0f;
            if (changed) RaiseChanged();

            // Arrival events fire after Changed, so handlers see the updated lists.
            foreach (FriendRequestDto request in newRequests)
            {
                Debug.Log("[Cozy] friends: request from " + request.DisplayName);
                if (RequestArrived != null) RequestArrived(request);
            }
            foreach (HomeInviteDto invite in newInvites)
            {
                Debug.Log("[Cozy] friends: home invite from " + invite.DisplayName);
                if (InviteArrived != null) InviteArrived(invite);
            }
        }

        /// <summary>
        /// Compares ids position by position; lists with the same ids in a different order are not
        /// equal.
        /// </summary>
        static bool SameIds(List<FriendRequestDto> a, List<FriendRequestDto> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Id != b[i].Id) return false;
            }
            return true;
        }

        /// <summary>
        /// Parses an ISO timestamp as UTC and returns the seconds left, clamped to 0–600; e.g. 90 s
        /// ahead gives 90, 15 minutes ahead gives 600, a past time gives 0, and null, empty or
        /// unparsable input gives the fallback.
        /// </summary>
        public static float SecondsLeft(string isoUtc, float fallback)
        {
            if (!string.IsNullOrEmpty(isoUtc) && DateTime.TryParse(isoUtc,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime at))
                return Mathf.Clamp((float)(at - DateTime.UtcNow).TotalSeconds, 0f, 600f);
            return fallback;
        }

        public float InviteSecondsLeft(string inviteId)
        {
            // Unknown ids report 0 rather than failing.
            return inviteExpireAt.TryGetValue(inviteId, out float at) ? Mathf.Max(0f, at - Time.unscaledTime) : 0f;
        }

        void DropExpiredInvites(float now)
        {
            bool changed = false;
            for (int i = invites.Count - 1; i >= 0; i--)
            {
                // Deadlines equal to now count as expired; iteration runs backwards so RemoveAt is
                // safe.
                if (!inviteExpireAt.TryGetValue(invites[i].Id, out float at) || at > now) continue;
                inviteExpireAt.Remove(invites[i].Id);
                invites.RemoveAt(i);
                changed = true;
            }
            if (changed) RaiseChanged();
        }

        public HomeInviteDto FindInvite(string id)
        {
            foreach (HomeInviteDto invite in invites)
            {
                if (invite.Id == id) return invite;
            }
            return null;
        }

        public FriendRequestDto FindIncoming(string id)
        {
            foreach (FriendRequestDto request in incoming)
            {
                if (request.Id == id) return request;
            }
            return null;
        }

        public FriendDto FindFriend(string userId)
        {
            foreach (FriendDto friend in friends)
            {
                if (friend.UserId == userId) return friend;
            }
            return null;
        }

        void RefreshOutgoing()
        {
            // Failures are ignored here, without backoff, and leave the previous outgoing list in
            // place.
            backend.GetFriendRequests(result =>
            {
                if (!result.Ok) return;
                outgoing.Clear();
                outgoing.AddRange(result.Data.Outgoing);
                RaiseChanged();
            });
        }

        void RaiseChanged()
        {
            if (Changed != null) Changed();
        }

        public void SendRequest(string code, Action<bool, string> done)
        {
            // Format is checked locally before any request; done is invoked without a null check,
            // so callers must pass one.
            if (!FriendCode.IsValid(code))
            {
                done(false, "ID друга — 6 символов, например #K7M-X4R.");
                return;
            }
            // The self-check only works once the profile has loaded; before that the backend's
            // cannot_add_self error is the guard.
            if (MyFriendCode != null && FriendCode.Normalize(code) == MyFriendCode)
            {
                done(false, "Это твой собственный ID.");
                return;
            }
            backend.SendFriendRequest(code, result =>
            {
                if (!result.Ok)
                {
                    done(false, FriendsText.Error(result));
                    return;
                }
                // Forces a friends poll on the next Update, since an accepted request adds a
                // friend immediately.
                nextFriends = 0f;
                if (PanelOpen) RefreshOutgoing();
                // A reply status of "accepted" reports a new friend; any other status reports a
                // pending request.
                done(true,
                    result.Data.Status == "accepted"
                        ? result.Data.DisplayName + " теперь в друзьях!"
                        : "Запрос отправлен: " + result.Data.DisplayName + ".");
            });
        }

        public void AcceptRequest(string requestId, Action<bool, string> done)
        {
            backend.AcceptFriendRequest(requestId, result =>
            {
                // The request is dropped locally even when the call fails, and the next
                // notifications reply restores it if it still exists.
                RemoveIncoming(requestId);
                nextFriends = 0f;
                if (done != null) done(result.Ok, result.Ok ? result.Data.DisplayName + " теперь в друзьях!" : FriendsText.Error(result));
            });
        }

        public void DeclineRequest(string requestId, Action<bool, string> done)
        {
            backend.DeclineFriendRequest(requestId, result =>
            {
                RemoveIncoming(requestId);
                // The same id is also removed from outgoing, so this method serves cancelling
                // one's own request as well.
                for (int i = outgoing.Count - 1; i >= 0; i--)
                {
                    if (outgoing[i].Id == requestId) outgoing.RemoveAt(i);
                }
                RaiseChanged();
                // A 404 counts as success because the request is already gone; on success the
                // message is null.
                if (done != null) done(result.Ok || result.Status == 404, result.Ok || result.Status == 404 ? null : FriendsText.Error(result));
            });
        }

        void RemoveIncoming(string requestId)
        {
            for (int i = incoming.Count - 1; i >= 0; i--)
            {
                if (incoming[i].Id == requestId) incoming.RemoveAt(i);
            }
            RaiseChanged();
        }

        public void RemoveFriend(string userId, Action<bool, string> done)
        {
            backend.RemoveFriend(userId, result =>
            {
                // As with declining, a 404 means the friendship is already gone, so the local
                // entry is removed too.
                if (result.Ok || result.Status == 404)
                {
                    for (int i = friends.Count - 1; i >= 0; i--)
                    {
                        if (friends[i].UserId == userId) friends.RemoveAt(i);
                    }
                    RaiseChanged();
                }
                if (done != null) done(result.Ok || result.Status == 404, result.Ok || result.Status == 404 ? "Удалён из друзей." : FriendsText.Error(result));
            });
        }

        public bool InviteCoolingDown(string userId)
        {
            // True for 10 s after the last invite to this user; users never invited are not
            // cooling down.
            return invitedAt.TryGetValue(userId, out float at) && Time.unscaledTime - at < InviteCooldown;
        }

        public bool CanInvite
        {
            get
            {
                PlayerAvatar avatar = PlayerAvatar.Local;
                // Inviting requires a live connection, a spawned local avatar that owns the home,
                // and being in the profile's own home rather than visiting another.
                return Active &&
                       connection != null &&
                       connection.State == ClientConnectionState.Connected &&
                       avatar != null && avatar.IsSpawned && avatar.IsHomeOwner.Value &&
                       !string.IsNullOrEmpty(screen.CurrentHomeId) &&
                       screen.CurrentHomeId == backend.Profile.Data.HomeId;
            }
        }

        /// <summary>The home this client is actually standing in, on its own server.</summary>
        public string CurrentHomeId
        {
            get
            {
                // Null unless connected with a local avatar; an empty id from the screen is also
                // reported as null.
                if (connection == null || connection.State != ClientConnectionState.Connected || PlayerAvatar.Local == null) return null;
                return !string.IsNullOrEmpty(screen.CurrentHomeId) ? screen.CurrentHomeId : null;
            }
        }

        public void InviteFriend(string userId, Action<bool, string> done)
        {
            if (!CanInvite)
            {
                done(false, "Звать в гости можно из своей квартиры.");
                return;
            }
            // The time is recorded before the request so repeated clicks are blocked while it is
            // in flight.
            invitedAt[userId] = Time.unscaledTime;
            backend.InviteFriend(backend.Profile.Data.HomeId, userId, result =>
            {
                FriendDto friend = FindFriend(userId);
                string name = friend != null ? friend.DisplayName : "Друг";
                // A failure other than rate_limited clears the cooldown so the player can retry;
                // rate_limited keeps it.
                if (!result.Ok && result.ErrorCode != "rate_limited") invitedAt.Remove(userId);
                done(result.Ok, result.Ok ? "Приглашение отправлено: " + name + "." : FriendsText.Error(result));
            });
        }

        public void DeclineInvite(string inviteId, Action<bool, string> done)
        {
            // The invite disappears locally before the call, and done always reports success
            // whatever the server replies.
            RemoveInvite(inviteId);
            backend.DeclineFriendInvite(inviteId, result =>
            {
                if (done != null) done(true, null);
            });
        }

        void RemoveInvite(string inviteId)
        {
            for (int i = invites.Count - 1; i >= 0; i--)
            {
                if (invites[i].Id == inviteId) invites.RemoveAt(i);
            }
            inviteExpireAt.Remove(inviteId);
            RaiseChanged();
        }

        public bool Joining => joining;

        public void AcceptInvite(string inviteId, Action<bool, string> done)
        {
            // Only one join may run at a time; joining stays true until JoinAfterLeave connects or
            // the accept call fails.
            if (joining)
            {
                if (done != null) done(false, "Уже переходим…");
                return;
            }
            if (connection.State == ClientConnectionState.Connecting)
            {
                if (done != null) done(false, "Подожди: идёт подключение.");
                return;
            }
            HomeInviteDto invite = FindInvite(inviteId);
            // The host name is read before the invite is removed from the list in the callback.
            string host = invite != null ? invite.DisplayName : "друг";
            joining = true;
            backend.AcceptFriendInvite(inviteId, result =>
            {
                RemoveInvite(inviteId);
                if (!result.Ok)
                {
                    joining = false;
                    // Here home_not_open means the host's home closed, so it gets its own message
                    // instead of the generic inviter-side text.
                    string message = result.ErrorCode == "home_not_open"
                        ? host + " уже вышел из квартиры."
                        : FriendsText.Error(result);
                    if (done != null) done(false, message);
                    return;
                }
                // A visit is one home at a time: the current home is left first, and
                // the handshake must not race the disconnect over the same socket.
                StartCoroutine(JoinAfterLeave(result.Data, host, done));
            });
        }

        IEnumerator JoinAfterLeave(InviteJoinResponse join, string host, Action<bool, string> done)
        {
            // A player already on a server leaves it first; a disconnected client skips straight
            // to connecting.
            if (connection.State != ClientConnectionState.Disconnected)
            {
                Debug.Log("[Cozy] friends: leaving current home to visit " + host);
                connection.Leave();
            }
            // Waits at most 5 s of unscaled time for Netcode to stop listening and finish shutting
            // down, then proceeds regardless.
            for (float waited = 0f; waited < 5f; waited += Time.unscaledDeltaTime)
            {
                Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null || (!nm.IsListening && !nm.ShutdownInProgress)) break;
                yield return null;
            }
            // One more frame after shutdown before connecting again.
            yield return null;
            // Cleared before ConnectWithTicket, so AcceptInvite's Connecting check guards against
            // a second join from here on.
            joining = false;
            Debug.Log("[Cozy] friends: joining home of " + host);
            screen.ConnectWithTicket(join.HomeId, join.Address, join.Port, join.Ticket,
                "Идём в гости к " + host + "…");
            if (done != null) done(true, null);
        }
    }

    public static class FriendsText
    {
        /// <summary>
        /// Maps backend error codes to player-facing messages; unknown codes are shown raw after a
        /// prefix, and a missing code gives a bare error text.
        /// </summary>
        public static string Error<T>(BackendResult<T> r)
        {
            switch (r.ErrorCode)
            {
                case "friend_code_not_found": return "Игрок с таким ID не найден.";
                case "cannot_add_self": return "Это твой собственный ID.";
                case "already_friends": return "Вы уже друзья.";
                case "already_requested": return "Запрос уже отправлен — ждём ответа.";
                case "friends_limit": return "Слишком много друзей.";
                case "requests_limit": return "Слишком много неотвеченных запросов. Отмени лишние.";
                case "rate_limited": return "Слишком часто. Попробуй чуть позже.";
                case "friend_request_not_found": return "Запрос уже не действует.";
                case "not_friends": return "Вы больше не друзья.";
                case "friend_offline": return "Друг не в сети.";
                case "already_in_home": return "Друг уже у тебя в гостях.";
                case "home_not_open": return "Сначала открой свою квартиру.";
                case "not_home_owner": return "Звать в гости может только хозяин квартиры.";
                case "friend_invite_not_found": return "Приглашение уже не действует.";
                case "no_server": return "Нет свободного игрового сервера. Попробуй позже.";
                case "network_error": return "Нет связи с сервером.";
                case "unauthorized": return "Нужно войти заново.";
                default:
                    return !string.IsNullOrEmpty(r.ErrorCode) ? "Ошибка: " + r.ErrorCode : "Ошибка.";
            }
        }

        /// <summary>"at home" / "visiting a friend" / "online" for a friend row.</summary>
        public static string Where(FriendDto f, string myUserId)
        {
            // Offline friends and null get the same text; status only matters when the friend is
            // online.
            if (f == null || !f.Online) return "не в сети";
            switch (f.Status)
            {
                case "home": return "у себя дома";
                case "visiting":
                    // A friend visiting this player's home gets a distinct text; otherwise the
                    // host's name is shown when present.
                    if (!string.IsNullOrEmpty(myUserId) && f.HostUserId == myUserId) return "у тебя в гостях";
                    return !string.IsNullOrEmpty(f.HostDisplayName)
                        ? "в гостях у " + f.HostDisplayName
                        : "в гостях";
                // Any other or missing status is shown as online in the menu.
                default: return "в сети · в меню";
            }
        }
    }
}
