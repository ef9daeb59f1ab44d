// Stand-in for a second person at the game (see OtherPlayer.cs): its moves, seats, emotes and pair actions, through the
// RPCs on its avatar that the client's PlayerInputSender, InteractionPrompt, EmoteBar and PairActionUi send. Invites
// and replies meant for it reach only its NetworkManager.RpcReceived (OtherClients.cs), which these commands don't
// read, so it answers the invite of the nearest other player.
using System.Collections;
using System.Globalization;
using System.Linq;
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Player
{
    public sealed partial class OtherPlayer
    {
        /// <summary>The nearest other spawned avatar (the one it invites or answers), or null.</summary>
        PlayerAvatar Nearest() => PlayerAvatar.All.Where(a => a != null && a.IsSpawned && a != Avatar)
            .OrderBy(a => SocialRules.FlatDistance(a.transform.position, Avatar.transform.position)).FirstOrDefault();

        static bool InHome(OtherPlayer other)
        {
            if (other.Avatar == null) other.Refuse("not in a home");
            return other.Avatar != null;
        }

        [OtherCommand("move", "<x> <z> <frames> [run]   walk (or run) that way in the world for that many frames (MoveInputRpc)")]
        static IEnumerator Move(OtherPlayer other, string[] args)
        {
            if (!InHome(other)) yield break;
            var move = new Vector2(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture));
            bool run = args.Length > 3 && args[3] == "run";
            for (int frame = 0, frames = int.Parse(args[2], CultureInfo.InvariantCulture); frame < frames; frame++)
            {
                // Every third frame, as PlayerInputSender sends at most every 0.05 s.
                if (frame % 3 == 0) other.Avatar.MoveInputRpc(move, run, 0f);
                yield return null;
            }
            other.Avatar.MoveInputRpc(Vector2.zero, false, 0f);
            yield return null;
            Log("at " + other.Avatar.transform.position);
        }

        [OtherCommand("sit", "   sit (or lie) on the nearest seat (RequestSitRpc)")]
        static IEnumerator Sit(OtherPlayer other, string[] args)
        {
            var seat = InHome(other) ? SeatAnchor.All.OrderBy(s => SocialRules.FlatDistance(s.transform.position, other.Avatar.transform.position)).FirstOrDefault() : null;
            if (seat != null) other.Avatar.RequestSitRpc(seat.Id);
            yield break;
        }

        [OtherCommand("stand", "   stand up (RequestStandRpc)")]
        static IEnumerator Stand(OtherPlayer other, string[] args)
        {
            if (InHome(other)) other.Avatar.RequestStandRpc();
            yield break;
        }

        [OtherCommand("emote", "<id>   an emote of EmoteCatalog (RequestEmoteRpc)")]
        static IEnumerator Emote(OtherPlayer other, string[] args)
        {
            if (InHome(other)) other.Avatar.RequestEmoteRpc(int.Parse(args[0], CultureInfo.InvariantCulture));
            yield break;
        }

        [OtherCommand("pair", "<hug|highfive|handshake>   ask the nearest player for a pair action (RequestPairRpc)")]
        static IEnumerator Pair(OtherPlayer other, string[] args)
        {
            var target = InHome(other) ? other.Nearest() : null;
            if (target != null) other.Avatar.RequestPairRpc(target.NetworkObjectId, (int)System.Enum.Parse<PairKind>(args[0], true));
            yield break;
        }

        [OtherCommand("accept", "   accept the nearest player's pair invite (RespondPairRpc)")]
        static IEnumerator Accept(OtherPlayer other, string[] args) => Respond(other, true);

        [OtherCommand("decline", "   decline the nearest player's pair invite (RespondPairRpc)")]
        static IEnumerator Decline(OtherPlayer other, string[] args) => Respond(other, false);

        static IEnumerator Respond(OtherPlayer other, bool accept)
        {
            var from = InHome(other) ? other.Nearest() : null;
            if (from != null) other.Avatar.RespondPairRpc(from.NetworkObjectId, accept);
            yield break;
        }

        [OtherCommand("cancel", "   withdraw its own pair request (CancelPairRequestRpc)")]
        static IEnumerator Cancel(OtherPlayer other, string[] args)
        {
            if (InHome(other)) other.Avatar.CancelPairRequestRpc();
            yield break;
        }
    }
}
