/*
 * Wraps the game's login backend as typed REST calls whose JSON results come back through
 * callbacks. Configure must run first: it sets the base URL and the ProfileStore that holds the
 * device id, access token, user and home ids. Each public method builds a path and an optional
 * body with a fresh request id, then hands off to Call. Call adds the bearer token, sends the
 * request through a coroutine and turns the HTTP outcome into a BackendResult. EnsureLoggedIn
 * chains GuestLogin and GetMe so that a valid token exists before other calls.
 */
using System;
using System.Collections.Generic;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Outcome of one backend call. Ok is true only when the HTTP call succeeded and a response
    /// object was produced. Status and the error fields are copied from the HTTP layer even on
    /// success.
    /// </summary>
    public sealed class BackendResult<T>
    {
        public bool Ok;
        public T Data;
        public long Status;
        public string ErrorCode;
        public string ErrorMessage;

        /// <summary>
        /// Picks a text for the player in a fixed order. A network error always gets its own
        /// message, even if ErrorMessage is set. Otherwise a server or client ErrorMessage wins,
        /// and only an empty one falls back to DenyReasons translating ErrorCode. On success this
        /// is an empty string.
        /// </summary>
        public string UserMessage
        {
            get
            {
                if (Ok) return string.Empty;
                if (ErrorCode == "network_error") return "Нет связи с сервером входа.";
                if (!string.IsNullOrEmpty(ErrorMessage)) return ErrorMessage;
                return DenyReasons.ToRussian(ErrorCode);
            }
        }
    }

    public sealed class EmptyResponse { }

    public sealed class BackendClient : MonoBehaviour
    {
        private string baseUrl;
        private ProfileStore profile;

        public bool IsConfigured { get { return !string.IsNullOrEmpty(baseUrl); } }
        public bool HasToken { get { return profile != null && !string.IsNullOrEmpty(profile.Data.AccessToken); } }
        public ProfileStore Profile { get { return profile; } }

        /// <summary>
        /// The URL is normalized before the comparison, so spellings that normalize to the same
        /// string do not count as a change. When the stored backend differs, the saved token
        /// belongs to another server, so it is cleared and the profile is saved. An empty
        /// normalized URL leaves the profile untouched.
        /// </summary>
        public void Configure(string backendUrl, ProfileStore store)
        {
            baseUrl = BackendUrl.Normalize(backendUrl);
            profile = store;
            if (IsConfigured && profile.Data.BackendUrl != baseUrl)
            {
                profile.Data.BackendUrl = baseUrl;
                profile.Data.AccessToken = null;
                profile.Save();
            }
        }

        /// <summary>
        /// Sent without an Authorization header (auth false), since this call is what obtains the
        /// token. The profile is updated only when the response carries a non-empty token. done is
        /// called in every case.
        /// </summary>
        public void GuestLogin(string displayName, Action<BackendResult<GuestLoginResponse>> done)
        {
            var payload = new GuestLoginRequest();
            payload.DeviceId = profile.Data.DeviceId;
            payload.DisplayName = displayName;
            payload.RequestId = NewRequestId();
            Call("POST", "/auth/guest", payload, false, delegate(BackendResult<GuestLoginResponse> result)
            {
                if (result.Ok && result.Data != null && !string.IsNullOrEmpty(result.Data.AccessToken))
                {
                    profile.Data.AccessToken = result.Data.AccessToken;
                    profile.Data.UserId = result.Data.UserId;
                    profile.Data.HomeId = result.Data.HomeId;
                    profile.Data.DisplayName = displayName;
                    profile.Save();
                }
                done(result);
            });
        }

        /// <summary>
        /// Besides checking the token, a successful call refreshes the stored UserId and HomeId and
        /// saves the profile.
        /// </summary>
        public void GetMe(Action<BackendResult<MeResponse>> done)
        {
            Call("GET", "/me", null, true, delegate(BackendResult<MeResponse> result)
            {
                if (result.Ok && result.Data != null)
                {
                    profile.Data.UserId = result.Data.UserId;
                    profile.Data.HomeId = result.Data.HomeId;
                    profile.Save();
                }
                done(result);
            });
        }

        // Server-applied rename: PATCH /me.
        public void PatchDisplayName(string displayName, Action<BackendResult<MeResponse>> done)
        {
            var body = new MeUpdateRequest();
            body.DisplayName = displayName;
            body.RequestId = NewRequestId();
            Call("PATCH", "/me", body, true, done);
        }

        // Presence heartbeat; the response carries the queued notifications.
        // An empty homeId is sent as null.
        public void PostPresence(string homeId, Action<BackendResult<NotificationsResponse>> done)
        {
            var body = new PresenceRequest();
            body.HomeId = string.IsNullOrEmpty(homeId) ? null : homeId;
            Call("POST", "/me/presence", body, true, done);
        }

        public void GetNotifications(Action<BackendResult<NotificationsResponse>> done)
        {
            Call("GET", "/me/notifications", null, true, done);
        }

        // Friend graph + invites. Friend codes go in the body, never the URL path.
        public void GetFriends(Action<BackendResult<FriendsResponse>> done)
        {
            Call("GET", "/friends", null, true, done);
        }

        public void GetFriendRequests(Action<BackendResult<FriendRequestsResponse>> done)
        {
            Call("GET", "/friends/requests", null, true, done);
        }

        public void SendFriendRequest(string friendCode, Action<BackendResult<FriendRequestCreateResponse>> done)
        {
            var body = new FriendCodeRequest();
            body.FriendCode = FriendCode.Normalize(friendCode);
            body.RequestId = NewRequestId();
            Call("POST", "/friends/requests", body, true, done);
        }

        /// <summary>
        /// The path carries the friend request's id. The body's RequestId is a separate id
        /// generated fresh for this call.
        /// </summary>
        public void AcceptFriendRequest(string requestId, Action<BackendResult<FriendDto>> done)
        {
            var body = new RequestIdBody();
            body.RequestId = NewRequestId();
            Call("POST", "/friends/requests/" + Esc(requestId) + "/accept", body, true, done);
        }

        /// <summary>
        /// Sent with no body and with emptyOk, so a success with an empty response body still
        /// yields Ok with a new EmptyResponse.
        /// </summary>
        public void DeclineFriendRequest(string requestId, Action<BackendResult<EmptyResponse>> done)
        {
            Call("POST", "/friends/requests/" + Esc(requestId) + "/decline", null, true, done, true);
        }

        public void RemoveFriend(string userId, Action<BackendResult<EmptyResponse>> done)
        {
            Call("DELETE", "/friends/" + Esc(userId), null, true, done, true);
        }

        public void InviteFriend(string homeId, string userId, Action<BackendResult<InviteFriendResponse>> done)
        {
            var body = new InviteFriendRequest();
            body.UserId = userId;
            body.RequestId = NewRequestId();
            Call("POST", "/homes/" + Esc(homeId) + "/invite-friend", body, true, done);
        }

        public void AcceptFriendInvite(string inviteId, Action<BackendResult<InviteJoinResponse>> done)
        {
            var body = new RequestIdBody();
            body.RequestId = NewRequestId();
            Call("POST", "/friend-invites/" + Esc(inviteId) + "/accept", body, true, done);
        }

        public void DeclineFriendInvite(string inviteId, Action<BackendResult<EmptyResponse>> done)
        {
            Call("POST", "/friend-invites/" + Esc(inviteId) + "/decline", null, true, done, true);
        }

        public void GetAppearance(Action<BackendResult<AppearanceDto>> done)
        {
            Call("GET", "/me/appearance", null, true, done);
        }

        // PUT /me/appearance.
        public void PutAppearance(AppearanceDto appearance, Action<BackendResult<AppearanceDto>> done)
        {
            Call("PUT", "/me/appearance", appearance, true, done);
        }

        // GET /me/inventory.
        public void GetInventory(Action<BackendResult<InventoryResponse>> done)
        {
            Call("GET", "/me/inventory", null, true, done);
        }

        public void OpenHomeSession(string homeId, Action<BackendResult<HomeSessionResponse>> done)
        {
            var body = new RequestIdBody();
            body.RequestId = NewRequestId();
            // Escapes the path segment inline, just as Esc does: a null homeId becomes an empty
            // segment, giving "/homes//session".
            Call("POST", "/homes/" + Uri.EscapeDataString(homeId ?? string.Empty) + "/session", body, true, done);
        }

        // Household invites (owner): POST /homes/{homeId}/invites.
        public void CreateInvite(string homeId, Action<BackendResult<InviteCreateResponse>> done)
        {
            var body = new RequestIdBody();
            body.RequestId = NewRequestId();
            Call("POST", "/homes/" + Uri.EscapeDataString(homeId ?? string.Empty) + "/invites", body, true, done);
        }

        public void RevokeInvite(string code, Action<BackendResult<EmptyResponse>> done)
        {
            // The code is normalized by InviteCode before it is escaped into the path. JoinInvite
            // does the same, so both send the same form of a code.
            Call("DELETE", "/invites/" + Uri.EscapeDataString(InviteCode.Normalize(code)), null, true, done, true);
        }

        // POST /invites/{code}/join.
        public void JoinInvite(string code, Action<BackendResult<InviteJoinResponse>> done)
        {
            var body = new RequestIdBody();
            body.RequestId = NewRequestId();
            Call("POST", "/invites/" + Uri.EscapeDataString(InviteCode.Normalize(code)) + "/join", body, true, done);
        }

        /// <summary>
        /// Reports (success, message to show). If there is no token, it logs in as guest. If there
        /// is a token, it checks it with GetMe. Only a 401 clears the token and falls back to a new
        /// guest login. Any other failure, such as a network error (Status 0), keeps the token and
        /// reports the failure message. On success the message is null.
        /// </summary>
        public void EnsureLoggedIn(string displayName, Action<bool, string> done)
        {
            if (!IsConfigured) { done(false, "Бэкенд не задан (--backend)."); return; }
            if (!HasToken)
            {
                GuestLogin(displayName, delegate(BackendResult<GuestLoginResponse> r) { done(r.Ok, r.UserMessage); });
                return;
            }
            GetMe(delegate(BackendResult<MeResponse> me)
            {
                if (me.Ok) { done(true, null); return; }
                if (me.Status == 401)
                {
                    profile.ClearToken();
                    GuestLogin(displayName, delegate(BackendResult<GuestLoginResponse> r) { done(r.Ok, r.UserMessage); });
                    return;
                }
                done(false, me.UserMessage);
            });
        }

        /// <summary>
        /// Shared request path for every endpoint. T needs new() so that an empty body can be
        /// turned into an instance when emptyOk is set. When the client is not configured, done
        /// runs at once with Ok false, Status 0 and ErrorCode "not_configured", and nothing is
        /// sent.
        /// </summary>
        private void Call<T>(string method, string path, object body, bool auth, Action<BackendResult<T>> done, bool emptyOk = false) where T : class, new()
        {
            if (!IsConfigured)
            {
                done(new BackendResult<T> { ErrorCode = "not_configured", ErrorMessage = "Бэкенд не задан (--backend)." });
                return;
            }
            var headers = auth ? new Dictionary<string, string>() : null;
            // A missing token still sends the header, as "Bearer " with an empty value.
            if (auth) headers["Authorization"] = "Bearer " + (profile.Data.AccessToken ?? string.Empty);
            string json = body != null ? CozyJson.Serialize(body) : null;
            // The request runs as a coroutine started on this component, and the callback builds
            // the result.
            StartCoroutine(JsonHttp.Send(method, BackendUrl.Combine(baseUrl, path), json, headers, delegate(HttpResult http)
            {
                var result = new BackendResult<T> { Status = http.Status, ErrorCode = http.ErrorCode, ErrorMessage = http.ErrorMessage };
                // Empty response bodies count as success only for calls that pass emptyOk. A
                // non-empty body on such a call is still parsed below.
                if (http.Ok && emptyOk && string.IsNullOrEmpty(http.Text))
                {
                    result.Data = new T();
                    result.Ok = true;
                }
                else if (http.Ok)
                {
                    result.Data = CozyJson.TryDeserialize<T>(http.Text);
                    // A successful HTTP status whose body does not deserialize into T is reported
                    // as a failure with ErrorCode "bad_response". This replaces the HTTP layer's
                    // error fields.
                    result.Ok = result.Data != null;
                    if (!result.Ok) { result.ErrorCode = "bad_response"; result.ErrorMessage = "Некорректный ответ сервера входа."; }
                }
                // HTTP failures reach this point with Ok still false and the HTTP error fields
                // kept.
                if (!result.Ok) Debug.LogWarning("[Cozy] " + method + " " + path + " → " + result.Status + " " + result.ErrorCode);
                done(result);
            }));
        }

        /// <summary>
        /// Each call gets a new GUID in "N" format, which is 32 hex digits without hyphens.
        /// </summary>
        private static string NewRequestId() { return Guid.NewGuid().ToString("N"); }

        private static string Esc(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }
    }
}
