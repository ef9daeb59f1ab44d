/*
 * Keeps the avatar's social state on the server: jump buffering, airborne tracking, loop emotes,
 * bed get-up and two-player pair play. It mirrors this state to every peer through the Social
 * variable, which server code changes through ModifySocial apart from the spawn reset. ServerTick
 * calls ServerSocialTick each server frame; it finishes get-ups, ends pairs that have timed out or
 * lost their partner, and aborts this avatar's outgoing pair request when its conditions stop
 * holding. Pending requests live in the shared serverPairRequests book, keyed by network object
 * ids. RequestPairRpc adds a request and invites the target, and RespondPairRpc takes it and calls
 * ServerStartPair, which places both players and links them through pairPartner. Targeted RPCs at
 * the end raise client events for invites, closed invites and pair status.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using RalteVio.Shared;

namespace RalteVio.Net
{
    /// <summary>
    /// Social half of <see cref="PlayerAvatar"/>: the social state, jump, and pair play.
    /// </summary>
    public partial class PlayerAvatar
    {
        /// <summary>
        /// How long a blocked jump request stays pending. It is also how long the avatar must be
        /// off the ground before Airborne is set.
        /// </summary>
        public const float JumpRequestBufferSeconds = 0.15f;
        /// <summary>
        /// Fallback length of the bed get-up clip.
        /// </summary>
        public const float BedGetUpFallbackSeconds = 1.8f;

        /// <summary>
        /// Readable by all and written only by the server. Clients read the lock, airborne, pair
        /// and loop-emote state from it.
        /// </summary>
        public NetworkVariable<SocialNetState> Social = new NetworkVariable<SocialNetState>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Starting far in the past means the first jump is never held back by the time since a
        /// previous jump.
        /// </summary>
        private float lastJumpTime = -999f;

        /// <summary>
        /// Raised on the receiving client by PairInviteRpc, PairInviteClosedRpc and PairStatusRpc.
        /// </summary>
        public static event System.Action<PlayerAvatar, ulong, PairKind, string> LocalPairInvite;
        public static event System.Action<ulong, string> LocalPairInviteClosed;
        public static event System.Action<PairStatus, PairKind, string> LocalPairStatus;

        // Server-only movement state.
        private bool jumpRequested;
        /// <summary>
        /// jumpRequestTime drives the buffer window, lastGroundedTime is passed to CanJump as the
        /// time since grounded, and ungroundedTime accumulates in ServerAfterMove. uiBusy comes
        /// from SetUiBusyRpc and feeds SocialSnapshot.
        /// </summary>
        private float jumpRequestTime;
        private float lastGroundedTime;
        private float ungroundedTime;
        private bool uiBusy;

        // Pair play, server side.
        private PlayerAvatar pairPartner;
        /// <summary>
        /// Server-only pair link. While a pair is active both avatars point at each other, and
        /// pairEndTime is when the pair play runs out. getUpEndTime is when a bed get-up completes.
        /// </summary>
        private PairKind pairKind;
        private float pairEndTime;
        private float getUpEndTime;

        /// <summary>
        /// Reads only the synced flag. The server also locks movement while pairPartner is set,
        /// through ServerMovementLocked.
        /// </summary>
        public bool IsMovementLocked => Social.Value.MovementLocked;

        public bool IsLying
        {
            get
            {
                if (SeatId.Value < 0)
                {
                    return false;
                }
                // The seat is looked up on every read, and a seat that no longer exists reads as
                // not lying.
                SeatAnchor seat = SeatAnchor.Find(SeatId.Value);
                return seat != null && seat.IsLie;
            }
        }

        public bool IsAirborne => Social.Value.Airborne;
        public bool IsInPair => Social.Value.PairPlay != 0;

        public static PlayerAvatar FindByObjectId(ulong networkObjectId)
        {
            // Linear scan of the registry. Despawned entries never match.
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar avatar = all[i];
                if (avatar != null && avatar.IsSpawned && avatar.NetworkObjectId == networkObjectId)
                {
                    return avatar;
                }
            }
            return null;
        }

        public SocialActorState SocialSnapshot()
        {
            SocialNetState v = Social.Value;
            // InPair is true if either the synced value or the server-only link says so. On a
            // client pairPartner is never set, so only the synced value counts there.
            return new SocialActorState
            {
                Exists = IsSpawned,
                Seated = SeatId.Value >= 0,
                InPair = v.PairPlay != 0 || pairPartner != null,
                GettingUp = v.GettingUp,
                Airborne = v.Airborne,
                UiBusy = uiBusy,
                Position = transform.position,
            };
        }

        /// <summary>
        /// Applies a change to the synced social state; an unchanged state is not written.
        /// </summary>
        private void ModifySocial(System.Func<SocialNetState, SocialNetState> change)
        {
            // Client calls do nothing. The Equals test skips writing an identical value back into
            // the network variable.
            if (!IsServer)
            {
                return;
            }
            SocialNetState next = change(Social.Value);
            if (!next.Equals(Social.Value))
            {
                Social.Value = next;
            }
        }

        // ------------------------------------------------------------ lifecycle

        private void ServerSocialSpawn()
        {
            jumpRequested = false;
            lastJumpTime = -999f;
            lastGroundedTime = Time.time;
            ungroundedTime = 0f;
            uiBusy = false;
            pairPartner = null;
            pairKind = PairKind.None;
            // Assigned directly, replacing any state left from an earlier spawn.
            Social.Value = new SocialNetState();
        }

        private void ServerSocialDespawn()
        {
            // An exception is logged instead of thrown, so OnNetworkDespawn still goes on to raise
            // ServerAvatarDespawned.
            try
            {
                ServerSocialDespawnCore();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        private void ServerSocialDespawnCore()
        {
            // Removes every request where this avatar is either side. A target is told the invite
            // closed, and an initiator receives a pair denial.
            List<PairRequestBook.Request> involving = serverPairRequests.RemoveInvolving(NetworkObjectId);
            for (int i = 0; i < involving.Count; i++)
            {
                PairRequestBook.Request request = involving[i];
                if (request.From == NetworkObjectId)
                {
                    PlayerAvatar partner = FindByObjectId(request.To);
                    if (partner != null)
                    {
                        partner.ServerSendInviteClosed(request.From, "pair_partner_left");
                    }
                }
                else
                {
                    PlayerAvatar initiator = FindByObjectId(request.From);
                    if (initiator != null)
                    {
                        initiator.ServerDenyOwner("pair", "pair_partner_left");
                    }
                }
            }
            if (pairPartner != null)
            {
                PlayerAvatar partner = pairPartner;
                // The link is cleared first. The partner is cleared only if it still points back
                // here, and it is told pair_partner_left.
                pairPartner = null;
                if (partner != null && partner.IsSpawned && partner.pairPartner == this)
                {
                    partner.ServerClearPair(true);
                }
            }
        }

        // ----------------------------------------------------------- the tick

        private void ServerSocialTick(float dt)
        {
            float now = Time.time;
            SocialNetState social = Social.Value;

            // When the get-up time has passed, ServerStand runs, and its ServerOnStood clears
            // GettingUp.
            if (social.GettingUp && now >= getUpEndTime)
            {
                ServerStand();
            }
            if (social.PairPlay != 0 || pairPartner != null)
            {
                // The pair counts as broken when the link is missing, the partner has despawned,
                // or the link is one-sided. Running out of time ends it as well, through
                // ServerEndPair, which clears both sides.
                bool partnerGone = pairPartner == null || !pairPartner.IsSpawned || pairPartner.pairPartner != this;
                if (now >= pairEndTime || partnerGone)
                {
                    ServerEndPair(partnerGone);
                }
            }
            PairRequestBook.Request outgoing;
            // Checks on this avatar's outgoing request go in priority order, and the first failing
            // check sets the reason.
            if (serverPairRequests.TryGetOutgoing(NetworkObjectId, out outgoing))
            {
                PlayerAvatar target = FindByObjectId(outgoing.To);
                string abort = null;
                if (target == null)
                {
                    abort = "pair_partner_left";
                }
                else if (PairRequestBook.IsExpired(outgoing, now))
                {
                    abort = "pair_timeout";
                }
                else if (PairRequestBook.InitiatorMoved(outgoing, transform.position))
                {
                    abort = "pair_cancelled";
                }
                else if (!SocialRules.IsFreeForPair(SocialSnapshot()))
                {
                    abort = "pair_cancelled";
                }
                else if (!SocialRules.IsFreeForPair(target.SocialSnapshot()))
                {
                    abort = "pair_busy";
                }
                else if (SocialRules.FlatDistance(transform.position, target.transform.position) > 2.85f)
                {
                    abort = "too_far";
                }
                if (abort != null)
                {
                    // An aborted request is removed and its owner denied, the target is told the
                    // invite closed, and the outcome is logged.
                    serverPairRequests.Cancel(NetworkObjectId, out outgoing);
                    ServerDeny(OwnerClientId, "pair", abort);
                    if (target != null)
                    {
                        target.ServerSendInviteClosed(NetworkObjectId, abort);
                    }
                    Debug.Log("[CozyServer] pair request " + outgoing.Kind + " " + OwnerClientId + "\u2192" + (target != null ? target.OwnerClientId.ToString() : "?") + " closed: " + abort);
                }
            }
        }

        // ----------------------------------------------------------- movement

        private bool ServerMovementLocked =>
            Social.Value.MovementLocked || pairPartner != null;

        /// <summary>
        /// A jump that cannot start yet stays pending for the buffer window.
        /// </summary>
        private void ServerApplyJump()
        {
            if (!jumpRequested)
            {
                return;
            }
            float now = Time.time;
            // CanJump gets the time since last grounded and since the last jump, and null means
            // the jump may start.
            if (SocialRules.CanJump(SocialSnapshot(), now - lastGroundedTime, now - lastJumpTime) == null)
            {
                jumpRequested = false;
                lastJumpTime = now;
                verticalVelocity = SocialRules.JumpVelocity(Gravity, SocialRules.JumpHeight);
                ungroundedTime = 0f;
                // JumpSeq changes on every jump, so Social is rewritten even when Airborne was
                // already true. Starting a jump also ends any loop emote.
                ModifySocial(delegate(SocialNetState v) { v.JumpSeq++; v.Airborne = true; v.LoopEmote = 0; return v; });
                return;
            }
            // Example: a request at 3.00 still blocked at 3.16 gives 0.16 > 0.15, so it is
            // dropped.
            if (now - jumpRequestTime > JumpRequestBufferSeconds)
            {
                jumpRequested = false;
            }
        }

        private void ServerAfterMove(CharacterController cc, CollisionFlags flags, Vector3 horizontal, float dt)
        {
            float now = Time.time;
            // Hitting a ceiling while rising cancels the upward speed.
            if ((flags & CollisionFlags.Above) != 0 && verticalVelocity > 0f)
            {
                verticalVelocity = 0f;
            }
            if (cc.isGrounded)
            {
                lastGroundedTime = now;
                ungroundedTime = 0f;
                // Landing clears Airborne only once the avatar is no longer rising, so the frame a
                // jump starts does not clear it.
                if (Social.Value.Airborne && verticalVelocity <= 0f)
                {
                    ModifySocial(delegate(SocialNetState v) { v.Airborne = false; return v; });
                }
            }
            else
            {
                // Walking off an edge sets Airborne only after more than 0.15 s off the ground.
                // Example: 0.1 s of ungrounded steps leaves it false.
                ungroundedTime += dt;
                if (!Social.Value.Airborne && ungroundedTime > JumpRequestBufferSeconds)
                {
                    ModifySocial(delegate(SocialNetState v) { v.Airborne = true; return v; });
                }
            }
            // Walking ends a loop emote.
            if (Social.Value.LoopEmote != 0 && horizontal.sqrMagnitude > 0.04f)
            {
                // 0.04 is 0.2 squared, so any horizontal speed above 0.2 ends the loop. Walk speed
                // alone exceeds that.
                ModifySocial(delegate(SocialNetState v) { v.LoopEmote = 0; return v; });
            }
        }

        private string ServerSocialSitCheck()
        {
            SocialNetState v = Social.Value;
            // Both the synced pair value and the server link are checked, plus a get-up in
            // progress.
            if (v.PairPlay != 0 || pairPartner != null || v.GettingUp)
            {
                return "busy_now";
            }
            return null;
        }

        private void ServerOnSeated()
        {
            // Runs after a successful sit.
            jumpRequested = false;
            ModifySocial(delegate(SocialNetState v) { v.LoopEmote = 0; v.Airborne = false; return v; });
            ServerCancelOwnRequest("pair_cancelled");
        }

        private void ServerOnStood()
        {
            // The check avoids a ModifySocial call when no get-up was running.
            if (Social.Value.GettingUp)
            {
                ModifySocial(delegate(SocialNetState v) { v.GettingUp = false; return v; });
            }
        }

        private bool ServerTryBeginGetUp()
        {
            // Returning true while a get-up runs stops a repeated stand request from restarting
            // the timer or standing early.
            if (Social.Value.GettingUp)
            {
                return true;
            }
            if (currentSeat == null || !currentSeat.IsLie)
            {
                return false;
            }
            // The clip length comes from SocialClipTable, with 1.8 s as the fallback.
            // ServerSocialTick stands the avatar once this time is reached.
            getUpEndTime = Time.time + SocialClipTable.Seconds("AN_Bed_GetUp", BedGetUpFallbackSeconds);
            ModifySocial(delegate(SocialNetState v) { v.GettingUp = true; return v; });
            return true;
        }

        private void ServerOnEmote(int emoteId)
        {
            // A one-shot emote stores 0, which also clears an earlier loop emote.
            int loop = RalteVio.Shared.EmoteCatalog.IsLoop(emoteId) ? emoteId : 0;
            ModifySocial(delegate(SocialNetState v) { v.LoopEmote = loop; return v; });
        }

        [Rpc(SendTo.Server)]
        public void RequestJumpRpc(RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            // Only records the request. ServerApplyJump uses it on a later tick, and a repeat
            // request refreshes the buffer time.
            jumpRequested = true;
            jumpRequestTime = Time.time;
        }

        /// <summary>
        /// The owner's "UI is open" flag. Opening UI cancels the owner's own
        /// pending pair request.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void SetUiBusyRpc(bool busy, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            // Opening UI cancels the outgoing request. Closing it only clears the flag.
            uiBusy = busy;
            if (busy)
            {
                ServerCancelOwnRequest("pair_cancelled");
            }
        }

        [Rpc(SendTo.Server)]
        public void RequestPairRpc(ulong targetObjectId, int kind, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (sender != OwnerClientId)
            {
                return;
            }
            PlayerAvatar target = FindByObjectId(targetObjectId);
            // An unknown target is checked as an empty state, and a request to oneself is refused
            // first.
            string denial = target == this
                ? "pair_self"
                : SocialRules.CheckPairRequest(SocialSnapshot(), target != null ? target.SocialSnapshot() : new SocialActorState(), kind);
            // The target may not already have a request in either direction or an active partner.
            if (denial == null && target != null && (target.ServerHasIncomingOrOutgoing() || target.pairPartner != null))
            {
                denial = "pair_busy";
            }
            // A line-of-sight test between the two bodies comes next.
            if (denial == null && target != null && !ServerPairPathClear(this, target))
            {
                denial = "pair_blocked";
            }
            if (denial == null)
            {
                // The book can refuse the request itself. On success it records the kind, the time
                // and the initiator's position for the later expiry and moved checks.
                denial = serverPairRequests.TryAdd(NetworkObjectId, targetObjectId, (PairKind)kind, Time.time, transform.position);
            }
            if (denial != null)
            {
                ServerDeny(sender, "pair", denial);
                return;
            }
            Debug.Log("[CozyServer] pair request " + (PairKind)kind + " " + sender + "\u2192" + target.OwnerClientId);
            // The target's owner gets the invite and the requester gets Pending.
            target.ServerSendInvite(NetworkObjectId, kind, DisplayName.Value);
            PairStatusRpc((int)PairStatus.Pending, kind, target.DisplayName.Value, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.Server)]
        public void RespondPairRpc(ulong fromObjectId, bool accept, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (sender != OwnerClientId)
            {
                return;
            }
            PairRequestBook.Request request;
            // Taking removes the request first, so it cannot be answered twice. A missing request
            // reads as cancelled.
            if (!serverPairRequests.TryTake(fromObjectId, NetworkObjectId, out request))
            {
                ServerDeny(sender, "pair", "pair_cancelled");
                return;
            }
            PlayerAvatar initiator = FindByObjectId(fromObjectId);
            if (initiator == null)
            {
                ServerDeny(sender, "pair", "pair_partner_left");
                return;
            }
            // A decline removes the request and tells only the initiator.
            if (!accept)
            {
                initiator.ServerDenyOwner("pair", "pair_declined");
                Debug.Log("[CozyServer] pair " + request.Kind + " declined by " + OwnerClientId);
                return;
            }
            // The start rules and the path are rechecked at accept time. A failure is sent to both
            // players.
            string start = SocialRules.CheckPairStart(initiator.SocialSnapshot(), SocialSnapshot());
            if (start == null && !ServerPairPathClear(initiator, this))
            {
                start = "pair_blocked";
            }
            if (start != null)
            {
                initiator.ServerDenyOwner("pair", start);
                ServerDeny(sender, "pair", start);
                return;
            }
            ServerStartPair(initiator, this, request.Kind);
        }

        [Rpc(SendTo.Server)]
        public void CancelPairRequestRpc(RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            ServerCancelOwnRequest("pair_cancelled");
        }

        // ------------------------------------------------------------ requests

        private bool ServerHasIncomingOrOutgoing()
        {
            PairRequestBook.Request ignored;
            // Checks both directions in the shared book for this avatar.
            return serverPairRequests.TryGetOutgoing(NetworkObjectId, out ignored)
                || serverPairRequests.TryGetIncoming(NetworkObjectId, out ignored);
        }

        private void ServerCancelOwnRequest(string reason)
        {
            if (!IsServer)
            {
                return;
            }
            PairRequestBook.Request request;
            // Only this avatar's outgoing request is cancelled. With none, nothing is sent.
            if (!serverPairRequests.Cancel(NetworkObjectId, out request))
            {
                return;
            }
            PlayerAvatar target = FindByObjectId(request.To);
            if (target != null)
            {
                target.ServerSendInviteClosed(NetworkObjectId, reason);
            }
        }

        /// <summary>
        /// True when no collider other than the two players' own lies between them
        /// at either body height. Triggers are ignored.
        /// </summary>
        private static bool ServerPairPathClear(PlayerAvatar a, PlayerAvatar b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            // A ray is cast at each height in pairPathHeights, at 0.3 and 0.7 above each position.
            foreach (float height in pairPathHeights)
            {
                Vector3 start = a.transform.position + Vector3.up * height;
                Vector3 delta = b.transform.position + Vector3.up * height - start;
                float dist = delta.magnitude;
                // When the two points nearly coincide, there is no segment to test at that height.
                if (dist < 0.01f)
                {
                    continue;
                }
                // Hits go into the shared 16-slot buffer, so no more than 16 are examined per ray.
                int hits = UnityEngine.Physics.RaycastNonAlloc(start, delta / dist, pairPathHits, dist, UnityEngine.Physics.DefaultRaycastLayers, UnityEngine.QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                {
                    Transform t = pairPathHits[i].collider != null ? pairPathHits[i].collider.transform : null;
                    // Colliders belonging to either player are skipped. Any other hit blocks the
                    // path.
                    if (t == null || t.IsChildOf(a.transform) || t.IsChildOf(b.transform))
                    {
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------ pair execution

        private static void ServerStartPair(PlayerAvatar a, PlayerAvatar b, PairKind kind)
        {
            float distance = SocialClipTable.PairDistance(kind);
            Vector3 posA;
            Quaternion rotA;
            Vector3 posB;
            Quaternion rotB;
            // Placement is computed from both positions, a's forward direction and the kind's pair
            // distance.
            SocialRules.ComputePairPlacement(
                a.transform.position,
                b.transform.position,
                a.transform.forward,
                distance,
                out posA,
                out rotA,
                out posB,
                out rotB);
            a.ServerTeleport(posA, rotA);
            b.ServerTeleport(posB, rotB);
            // Both share one end time: the clip length plus 0.1 s.
            float end = Time.time + SocialClipTable.PairSeconds(kind) + 0.1f;
            a.ServerEnterPair(b, kind, PairRole.A, end);
            b.ServerEnterPair(a, kind, PairRole.B, end);
            // The partner's own outgoing request is cancelled.
            b.ServerCancelOwnRequest("pair_busy");
            // Only the initiator receives Starting. The partner already has its invite.
            a.PairStatusRpc((int)PairStatus.Starting, (int)kind, b.DisplayName.Value, RpcTarget.Single(a.OwnerClientId, RpcTargetUse.Temp));
            Debug.Log("[CozyServer] pair " + kind + " started " + a.OwnerClientId + "+" + b.OwnerClientId + " dist=" + distance.ToString("F2"));
        }

        private void ServerEnterPair(PlayerAvatar partner, PairKind kind, PairRole role, float until)
        {
            pairPartner = partner;
            pairKind = kind;
            pairEndTime = until;
            jumpRequested = false;
            // Kind and role are packed into the single synced PairPlay int. Entering a pair also
            // clears any loop emote.
            int packed = PairActions.Pack(kind, role);
            ModifySocial(delegate(SocialNetState v) { v.PairPlay = packed; v.LoopEmote = 0; return v; });
        }

        private void ServerEndPair(bool partnerGone)
        {
            PlayerAvatar partner = pairPartner;
            // Self is cleared first. The partner is cleared only if the link is mutual, and it is
            // not treated as gone.
            ServerClearPair(partnerGone);
            if (partner != null && partner.pairPartner == this)
            {
                partner.ServerClearPair(false);
            }
        }

        private void ServerClearPair(bool partnerGone)
        {
            // The role is read before PairPlay is zeroed below.
            bool wasInitiator = PairActions.UnpackRole(Social.Value.PairPlay) == PairRole.A;
            PairKind formerKind = pairKind;
            PlayerAvatar formerPartner = pairPartner;
            pairPartner = null;
            pairKind = PairKind.None;
            // A despawned avatar gets only its server fields cleared, with no synced write or RPC.
            if (!IsSpawned)
            {
                return;
            }
            ModifySocial(delegate(SocialNetState v) { v.PairPlay = 0; return v; });
            // A vanished partner produces a denial instead of an Ended status.
            if (partnerGone)
            {
                ServerDeny(OwnerClientId, "pair", "pair_partner_left");
                return;
            }
            if (wasInitiator)
            {
                // The initiator is told the pair has ended.
                PairStatusRpc((int)PairStatus.Ended, (int)formerKind, formerPartner != null ? formerPartner.DisplayName.Value : new FixedString64Bytes(), RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
            }
        }

        private void ServerSendInvite(ulong fromObjectId, int kind, FixedString64Bytes fromName)
        {
            PairInviteRpc(fromObjectId, kind, fromName, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        private void ServerSendInviteClosed(ulong fromObjectId, string reason)
        {
            // A null reason is sent as empty.
            PairInviteClosedRpc(fromObjectId, reason ?? string.Empty, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void PairInviteRpc(ulong fromObjectId, int kind, FixedString64Bytes fromName, RpcParams rpcParams)
        {
            if (LocalPairInvite != null)
            {
                // Client-side, this raises the event with this avatar, the initiator's object id,
                // kind and name.
                LocalPairInvite(this, fromObjectId, (PairKind)kind, fromName.ToString());
            }
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void PairInviteClosedRpc(ulong fromObjectId, string reason, RpcParams rpcParams)
        {
            if (LocalPairInviteClosed != null)
            {
                // Client-side, this raises the event with the initiator's object id and the
                // reason.
                LocalPairInviteClosed(fromObjectId, reason);
            }
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void PairStatusRpc(int status, int kind, FixedString64Bytes otherName, RpcParams rpcParams)
        {
            if (LocalPairStatus != null)
            {
                // Client-side, this raises the event with status, kind and the other player's
                // name.
                LocalPairStatus((PairStatus)status, (PairKind)kind, otherName.ToString());
            }
        }
    }
}
