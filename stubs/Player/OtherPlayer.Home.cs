// Stand-in for a second person at the game (see OtherPlayer.cs): its own home and invite codes, through the project's
// BackendClient as the connect screen calls it ("Моя квартира": POST /homes/{id}/session; "Пригласить": POST
// /homes/{id}/invites), for the user to visit it by its code.
using System.Collections;
using RalteVio.Shared.Protocol;

namespace RalteVio.Player
{
    public sealed partial class OtherPlayer
    {
        /// <summary>The last invite code it made.</summary>
        public string InviteCode { get; private set; }

        [OtherCommand("home", "[name]   sign in (a guest account of its own) and go to its own home (POST /homes/{id}/session)")]
        static IEnumerator Home(OtherPlayer other, string[] args)
        {
            yield return other.SignIn(args.Length > 0 ? args[0] : null);
            HomeSessionResponse session = null;
            if (other.Refusal == null) yield return other.Call<HomeSessionResponse>(done => other.Backend.OpenHomeSession(other.Backend.Profile.Data.HomeId, done), r => session = r);
            if (session != null) yield return other.Connect(session.Address, session.Port, session.Ticket);
        }

        [OtherCommand("invite", "   an invite code to its home (POST /homes/{id}/invites), logged")]
        static IEnumerator Invite(OtherPlayer other, string[] args)
        {
            yield return other.SignIn(null);
            if (other.Refusal == null)
                yield return other.Call<InviteCreateResponse>(done => other.Backend.CreateInvite(other.Backend.Profile.Data.HomeId, done), r => Log("invite code " + (other.InviteCode = r.Code)));
        }
    }
}
