// Stand-in for a second person at the game (see OtherPlayer.cs): its friends, through the project's BackendClient as
// FriendsService calls it (POST /me/presence, /friends/requests, /homes/{id}/invite-friend, /friend-invites/{id}/accept),
// for the user to befriend it, invite it home and visit it. Each of these commands first posts its presence (the
// service counts it online for a minute), as FriendsService's heartbeat would.
using System.Collections;
using System.Linq;
using RalteVio.Client;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;

namespace RalteVio.Player
{
    public sealed partial class OtherPlayer
    {
        /// <summary>The home it visits by a friend's invite (its presence reports it while it is there as a guest).</summary>
        string visitHome;
        /// <summary>What its last presence post answered: incoming friend requests and home invites.</summary>
        public NotificationsResponse Notifications { get; private set; }
        /// <summary>Its friend code as the friends window shows it (#XXX-XXX), once `friends` asked for it.</summary>
        public string MyFriendCode { get; private set; }

        void ForgetVisit(string reason) => visitHome = null;

        /// <summary>Signed in, then its presence: its own home as the owner, the visited one as a guest, else the menu.</summary>
        IEnumerator Present()
        {
            yield return SignIn(null);
            string home = Avatar == null ? null : Avatar.IsHomeOwner.Value ? Backend.Profile.Data.HomeId : visitHome;
            if (Refusal == null) yield return Call<NotificationsResponse>(done => Backend.PostPresence(home, done), r => Notifications = r);
        }

        /// <summary>Its friend of this name (the first one when null), or a refusal.</summary>
        IEnumerator Friend(string name, System.Action<FriendDto> then)
        {
            FriendsResponse list = null;
            if (Refusal == null) yield return Call<FriendsResponse>(Backend.GetFriends, r => list = r);
            FriendDto friend = list?.Friends.FirstOrDefault(f => name == null || f.DisplayName == name);
            if (friend != null) then(friend);
            else if (list != null) Refuse("no friend" + (name != null ? " " + name : ""));
        }

        [OtherCommand("friends", "   its presence posted; logs its friend code, friends, requests and home invites")]
        static IEnumerator Friends(OtherPlayer other, string[] args)
        {
            yield return other.Present();
            if (other.Refusal == null) yield return other.Call<MeResponse>(other.Backend.GetMe, me => Log("friend code " + (other.MyFriendCode = FriendCode.Format(me.FriendCode))));
            if (other.Refusal == null) yield return other.Call<FriendsResponse>(other.Backend.GetFriends, r =>
                Log("friends: " + string.Join(", ", r.Friends.Select(f => f.DisplayName + " (" + f.Status + ")"))
                    + "; requests from: " + string.Join(", ", other.Notifications.FriendRequests.Select(q => q.DisplayName))
                    + "; invites from: " + string.Join(", ", other.Notifications.HomeInvites.Select(i => i.DisplayName))));
        }

        [OtherCommand("befriend", "<code>   a friend request to this friend code (POST /friends/requests)")]
        static IEnumerator Befriend(OtherPlayer other, string[] args)
        {
            yield return other.Present();
            if (other.Refusal == null) yield return other.Call<FriendRequestCreateResponse>(done => other.Backend.SendFriendRequest(args.Length > 0 ? args[0] : "", done),
                r => Log("friend request to " + r.DisplayName + ": " + r.Status));
        }

        [OtherCommand("accept-request", "   accepts the first friend request to it (POST /friends/requests/{id}/accept)")]
        static IEnumerator AcceptRequest(OtherPlayer other, string[] args) => other.Answer(true);

        [OtherCommand("decline-request", "   declines the first friend request to it (POST /friends/requests/{id}/decline)")]
        static IEnumerator DeclineRequest(OtherPlayer other, string[] args) => other.Answer(false);

        IEnumerator Answer(bool accept)
        {
            yield return Present();
            FriendRequestDto request = Notifications?.FriendRequests.FirstOrDefault();
            if (Refusal != null) yield break;
            if (request == null) Refuse("no friend request");
            else if (accept) yield return Call<FriendDto>(done => Backend.AcceptFriendRequest(request.Id, done), f => Log(f.DisplayName + " is a friend"));
            else yield return Call<EmptyResponse>(done => Backend.DeclineFriendRequest(request.Id, done), r => Log("declined " + request.DisplayName));
        }

        [OtherCommand("unfriend", "[name]   removes a friend (DELETE /friends/{id})")]
        static IEnumerator Unfriend(OtherPlayer other, string[] args)
        {
            yield return other.Present();
            FriendDto friend = null;
            yield return other.Friend(args.Length > 0 ? args[0] : null, f => friend = f);
            if (friend != null) yield return other.Call<EmptyResponse>(done => other.Backend.RemoveFriend(friend.UserId, done), r => Log("removed " + friend.DisplayName));
        }

        [OtherCommand("invite-friend", "[name]   invites a friend to its home, where it must be (POST /homes/{id}/invite-friend)")]
        static IEnumerator InviteFriend(OtherPlayer other, string[] args)
        {
            yield return other.Present();
            FriendDto friend = null;
            yield return other.Friend(args.Length > 0 ? args[0] : null, f => friend = f);
            if (friend != null) yield return other.Call<InviteFriendResponse>(done => other.Backend.InviteFriend(other.Backend.Profile.Data.HomeId, friend.UserId, done),
                r => Log("invited " + friend.DisplayName + " home"));
        }

        [OtherCommand("visit", "   accepts the first home invite to it (POST /friend-invites/{id}/accept), leaves its home and goes there")]
        static IEnumerator Visit(OtherPlayer other, string[] args)
        {
            yield return other.Present();
            HomeInviteDto invite = other.Notifications?.HomeInvites.FirstOrDefault();
            if (other.Refusal != null) yield break;
            if (invite == null) { other.Refuse("no home invite"); yield break; }
            InviteJoinResponse join = null;
            yield return other.Call<InviteJoinResponse>(done => other.Backend.AcceptFriendInvite(invite.Id, done), r => join = r);
            if (join == null) yield break;
            if (other.Connection.State != ClientConnectionState.Disconnected) other.Connection.Leave();
            while (other.Manager.IsListening || other.Manager.ShutdownInProgress) yield return null;
            other.visitHome = join.HomeId;
            other.Connection.Disconnected -= other.ForgetVisit;
            other.Connection.Disconnected += other.ForgetVisit;
            yield return other.Connect(join.Address, join.Port, join.Ticket);
        }
    }
}
