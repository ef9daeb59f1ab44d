/*
 * End-to-end tests of friend codes, requests, invites and their notifications. The first test
 * drives the Player's scenes with typed input through run.Input, while run.Other scripts the other
 * player and returns null when its command succeeds; every step relies on the state the previous
 * one left. The second test builds a FriendsService directly on a logged-in BackendClient. It then
 * calls the backend as a second user to raise a request and invites, and checks the raised events
 * and the invite expiry across polls.
 */
using System.Collections.Generic;
using System.IO;
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Player;
using RalteVio.Shared.Protocol;
using RalteVio.Tests.Server;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>Job 15: friends, through the Player's scenes on its typed input; FriendsService's notification rules.</summary>
    [Collection("Engine")]
    public sealed class FriendsTests
    {
        static FriendsPanel Panel => FriendsUi.Instance.Panel;
        /// <summary>A frame's step while waiting for the service's polls (5 s apart).</summary>
        const float Poll = 0.25f;
        /// <summary>
        /// False when no local avatar exists yet, so it only turns true once the local player has
        /// entered a home she does not own.
        /// </summary>
        static bool Guest => PlayerAvatar.Local != null && !PlayerAvatar.Local.IsHomeOwner.Value;

        [Fact]
        public void Friends_bad_code_request_declined_then_accepted_invites_both_ways_remove_and_a_popup_declined()
        {
            // Disposed by the using declaration when the test ends, so each test runs on its own
            // server.
            using var run = ServerRun.Home();
            Assert.Null(run.Other("friends"));
            string code = OtherPlayer.Current.MyFriendCode;
            // Only the first four characters of the code are typed, so Добавить answers with the
            // length hint instead of sending a request.
            Assert.True(run.Input(() => Panel.Status == "ID друга — 6 символов, например #K7M-X4R.",
                "click Друзья (O)", "click ID друга, например #K7M-X4R", "type " + code.Substring(0, 4), "click Добавить"));
            // The field now shows those four characters, so clicking them focuses it again. The
            // rest of the code is appended and Enter submits, and the request then shows as
            // pending.
            Assert.True(run.Input(() => Panel.Status == "Запрос отправлен: Боря." && ServerRun.Shows("Ждём ответа"), "click " + code.Substring(0, 4), "type " + code.Substring(4), "key Enter"));
            Assert.Null(run.Other("decline-request"));
            // The decline reaches the client only on a later poll, so the wait advances in Poll
            // steps until the pending line disappears.
            Assert.True(run.Until(() => !ServerRun.Shows("Ждём ответа"), Poll));
            // After a decline, the same full code can be sent again.
            Assert.True(run.Input(() => Panel.Status == "Запрос отправлен: Боря.", "click ID друга, например #K7M-X4R", "type " + code, "key Enter"));
            Assert.Null(run.Other("accept-request"));
            // Succeeds once the accepted friend is listed as online with its presence.
            Assert.True(run.Until(() => ServerRun.Shows("Друзья · 1 в сети из 1") && ServerRun.Shows("в сети · в меню"), Poll));

            Assert.True(run.Input(() => Panel.Status == "Приглашение отправлено: Боря.", "click Позвать в гости"));
            Assert.Null(run.Other("visit"));                                       // it takes her invite and comes in
            Assert.Null(run.Other("friends"));
            // Both the panel's guest line and the friend row's state must update.
            Assert.True(run.Until(() => ServerRun.Shows("у тебя в гостях") && ServerRun.Shows("Уже у тебя"), Poll));

            Assert.True(run.Input(() => ServerRun.Screen.MainMenuVisible, "key Escape", "click Выйти"));
            // Step(1, window + 1) is one frame whose delta alone is longer than the return window.
            run.Step(1, ChatServer.ReturnWindowSeconds + 1f);                      // her guest goes home after the return window
            Assert.Null(run.Other("home"));                                        // its home calls her: she accepts its popup
            Assert.Null(run.Other("invite-friend"));
            Assert.True(run.Until(() => ServerRun.Shows("Боря зовёт в гости"), Poll));
            // "wait 30" lets the popup slide in before Принять is clicked. Success means the local
            // player is a guest and the join was logged.
            Assert.True(run.Input(() => Guest && run.Logged("[Cozy] friends: joining home of Боря"), "wait 30", "click Принять"));   // once it has slid in

            // Removal needs a second click on Точно? to confirm.
            Assert.True(run.Input(() => Panel.Status == "Удалён из друзей." && ServerRun.Shows("Друзья"), "key O", "click Удалить", "click Точно?"));
            // The other player befriends using the local player's own code.
            Assert.Null(run.Other("befriend", FriendsUi.Instance.Service.MyFriendCode));
            // Once the panel is closed, the request arrives as a popup.
            Assert.True(run.Input(() => !Panel.IsOpen, "key Escape") && run.Until(() => ServerRun.Shows("Боря хочет дружить"), Poll));
            Assert.True(run.Input(() => FriendsUi.Instance.Service.Incoming.Count == 0 && !ServerRun.Shows("Боря хочет дружить"), "wait 30", "click Отклонить"));
        }

        [Fact]
        public void Service_refuses_its_own_code_raises_a_request_once_keeps_an_invites_expiry_and_drops_an_unlisted_one()
        {
            using var run = new ServerRun(backend: true);
            var go = new GameObject("Friends");
            var backend = go.AddComponent<BackendClient>();
            backend.Configure(run.Backend, new ProfileStore(Path.Combine(run.Data, "me")));
            bool? signedIn = null;
            backend.EnsureLoggedIn("Аня", (ok, error) => signedIn = ok);
            Assert.True(run.Until(() => signedIn == true));
            var service = go.AddComponent<FriendsService>();
            service.Build(backend, go.AddComponent<ClientConnection>(), null);
            var events = new List<string>();
            // Records Incoming.Count at the moment the event fires, so "listed 1" proves that the
            // list was updated before the event was raised.
            service.RequestArrived += r => events.Add("request, listed " + service.Incoming.Count);
            service.InviteArrived += i => events.Add("invite " + i.Id);
            Assert.True(run.Until(() => service.MyFriendCode != null && service.FriendsLoaded));

            string said = null;
            // The lower-cased own code is still refused. Because `said` is checked right after the
            // call, the refusal comes synchronously, before any request goes out.
            service.SendRequest(service.MyFriendCode.ToLowerInvariant(), (ok, text) => said = text);
            Assert.Equal("Это твой собственный ID.", said);                        // refused before any call

            GuestLoginResponse bob = run.User("Боря");
            run.Call<FriendRequestCreateResponse>("POST", "/friends/requests", new FriendCodeRequest { FriendCode = service.MyFriendCode }, bob.AccessToken);
            Assert.True(run.Until(() => service.Incoming.Count == 1));
            // 44 × 0.25 s = 11 s, which spans two more 5 s polls that return the same request.
            run.Step(44, Poll);                                                   // 11 s: two more polls list it again
            Assert.Single(events, "request, listed 1");                            // once, with the list already updated

            service.AcceptRequest(service.Incoming[0].Id, null);
            // Sets the inviting user's presence in his own home before he invites.
            run.Call<NotificationsResponse>("POST", "/me/presence", new PresenceRequest { HomeId = bob.HomeId }, bob.AccessToken);
            string Invite() => run.Call<InviteFriendResponse>("POST", "/homes/" + bob.HomeId + "/invite-friend", new InviteFriendRequest { UserId = backend.Profile.Data.UserId }, bob.AccessToken).Id;
            Assert.True(run.Until(() => service.FindFriend(bob.UserId) != null));
            string first = Invite();
            Assert.True(run.Until(() => service.FindInvite(first) != null));
            float left = service.InviteSecondsLeft(first);
            // The remaining time starts between 100 and 120 s.
            Assert.InRange(left, 100f, 120f);
            run.Step(44, Poll);
            // 11 s later the value has dropped by 11 ± 0.5 s, so repeated polls do not reset the
            // stored expiry.
            Assert.InRange(service.InviteSecondsLeft(first), left - 11.5f, left - 10.5f); // the first expiry stays, polls do not renew it
            string second = Invite();                                              // replaces the first on the service
            Assert.True(run.Until(() => service.FindInvite(first) == null && service.Invites.Count == 1 && service.FindInvite(second) != null));
            // One event per invite id, in arrival order.
            Assert.Equal(new[] { "invite " + first, "invite " + second }, events.FindAll(e => e.StartsWith("invite")));
        }
    }
}
