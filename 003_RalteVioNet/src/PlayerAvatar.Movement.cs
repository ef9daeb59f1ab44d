/*
 * Runs the avatar's movement and seat handling on the server. Each server frame, ServerTick uses
 * the last input accepted by MoveInputRpc to drive the CharacterController. It applies gravity,
 * buffered jumps and turning, then publishes the horizontal speed through Speed. Sitting and
 * standing go through RequestSitRpc and RequestStandRpc into ServerTrySit and ServerStand. These
 * keep currentSeat, the SeatAnchor's occupancy and SeatId in step, and keep the controller
 * disabled while the avatar is seated. Every client-callable RPC first drops calls whose sender is
 * not the owner, and refusals go back only to the requesting client through ServerDeny and
 * ActionDeniedRpc.
 */
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using RalteVio.Shared;

namespace RalteVio.Net
{
    /// <summary>
    /// Movement half of <see cref="PlayerAvatar"/>: body control, input rate
    /// limits, and seat state.
    /// </summary>
    public partial class PlayerAvatar
    {
        /// <summary>
        /// WalkSpeed and RunSpeed are in units per second and are multiplied by a direction of
        /// length at most 1. Gravity is added to verticalVelocity once per second of tick time.
        /// </summary>
        public const float WalkSpeed = 1.3f;
        public const float RunSpeed = 2.6f;
        public const float Gravity = -15f;
        public const float TurnSpeedDegrees = 720f;
        /// <summary>
        /// If no MoveInputRpc has arrived for longer than this, ServerTick treats the stick as
        /// released. A client that stops sending therefore stops walking instead of repeating its
        /// last input.
        /// </summary>
        public const float InputTimeoutSeconds = 0.5f;
        public const int MaxInputsPerSecond = 40;
        public const float EmoteCooldownSeconds = 1f;
        /// <summary>
        /// Compared with the flat distance between avatar and seat, with height ignored, in
        /// ServerTrySit.
        /// </summary>
        public const float SitMaxDistance = 2f;
        public const float AppearanceCooldownSeconds = 1f;

        /// <summary>
        /// Degrees per second used by ServerFirstPersonFacing, and the per-window cap on
        /// FirstPersonLookRpc calls.
        /// </summary>
        public const float FirstPersonTurnDegrees = 1080f;
        public const int MaxLookInputsPerSecond = 30;
        /// <summary>
        /// Written only by FirstPersonLookRpc on the server. The two window fields form its
        /// one-second rate counter.
        /// </summary>
        private bool firstPersonFacing;
        private float firstPersonYaw;
        private float lookWindowStart;
        private int lookWindowCount;

        private CharacterController controller;
        /// <summary>
        /// The latest accepted input from MoveInputRpc, read by ServerTick. inputMove has length at
        /// most 1, and inputYaw is kept in the range 0 to under 360.
        /// </summary>
        private Vector2 inputMove;
        private bool inputRun;
        private float inputYaw;
        /// <summary>
        /// Fixed one-second window for MoveInputRpc: the start time and the number of calls counted
        /// since then.
        /// </summary>
        private float inputWindowStart;
        private int inputWindowCount;
        /// <summary>
        /// Server-only vertical speed. ServerTeleport and spawn reset it, ServerApplyJump sets it,
        /// and ServerTick and ServerAfterMove update it.
        /// </summary>
        private float verticalVelocity;
        /// <summary>
        /// The SeatAnchor this avatar holds on the server. SeatId.Value carries its Id to every
        /// peer, and currentSeat itself is never synced.
        /// </summary>
        private SeatAnchor currentSeat;
        /// <summary>
        /// Set by ServerApplySession and exposed read-only through ServerSessionApplied.
        /// </summary>
        private bool sessionApplied;

        public CharacterController Controller
        {
            get
            {
                // GetComponent runs only until a controller is found; after that the cached
                // reference is returned.
                if (controller == null)
                {
                    controller = GetComponent<CharacterController>();
                }
                return controller;
            }
        }

        public string DisplayNameText => DisplayName.Value.ToString();

        /// <summary>
        /// Works on any peer because SeatId is synced, and -1 means not seated.
        /// </summary>
        public bool IsSeated => SeatId.Value >= 0;

        private void ServerTick(float dt)
        {
            // A zero or negative frame time would make no movement, so the whole tick, social work
            // included, is skipped.
            if (dt <= 0f)
            {
                return;
            }

            // The social tick runs before the seated early-return, so a bed get-up timer can still
            // stand a seated avatar.
            ServerSocialTick(dt);

            // While seated the controller is off, so only the published speed is forced to zero.
            if (SeatId.Value >= 0)
            {
                SetSpeed(0f);
                return;
            }

            CharacterController cc = Controller;
            if (cc == null || !cc.enabled)
            {
                return;
            }

            // Example: last input at t=10.0 and now t=10.6 gives 0.6 > 0.5, so move becomes zero.
            Vector2 move = Time.time - lastInputTime <= InputTimeoutSeconds ? inputMove : Vector2.zero;
            if (ServerMovementLocked)
            {
                move = Vector2.zero;
            }
            // Rotates the stick into world space around the camera yaw. For example, yaw 90 with
            // move (0,1) gives a direction along world +x.
            Vector3 wishDir = Quaternion.Euler(0f, inputYaw, 0f) * new Vector3(move.x, 0f, move.y);
            if (wishDir.sqrMagnitude > 1f)
            {
                wishDir.Normalize();
            }

            // The run flag chooses the speed even with no input; horizontal is then simply zero.
            float speed = inputRun ? RunSpeed : WalkSpeed;
            Vector3 horizontal = wishDir * speed;
            // When grounded and not rising, a small fixed downward push keeps the next Move in
            // contact with the ground instead of letting gravity pile up.
            if (cc.isGrounded && verticalVelocity < 0f)
            {
                verticalVelocity = -1f;
            }
            else
            {
                // Otherwise gravity accumulates down to a floor of -30. For example, dt 0.02 adds
                // -0.3 per tick.
                verticalVelocity = Mathf.Max(verticalVelocity + Gravity * dt, -30f);
            }

            // Runs after the gravity step, so a jump's launch velocity replaces the value just
            // computed for this Move.
            ServerApplyJump();
            // Horizontal and vertical motion go in a single Move scaled by dt. The returned flags
            // let ServerAfterMove detect ceiling hits.
            CollisionFlags flags = cc.Move((horizontal + Vector3.up * verticalVelocity) * dt);
            ServerAfterMove(cc, flags, horizontal, dt);
            // 0.0004 is 0.02 squared, so only non-trivial input turns the body. The turn is capped
            // at 720 degrees per second, for example 14.4 degrees on a 0.02 s tick.
            if (wishDir.sqrMagnitude > 0.0004f)
            {
                Quaternion target = Quaternion.LookRotation(new Vector3(wishDir.x, 0f, wishDir.z), Vector3.up);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target, TurnSpeedDegrees * dt);
            }
            // Runs after the movement turn, so when first-person facing is active its yaw wins for
            // this tick.
            ServerFirstPersonFacing(dt);

            SetSpeed(horizontal.magnitude);
            // Falling below y=-10 respawns the avatar at a spawn point chosen from its owner
            // client id.
            if (transform.position.y < -10f)
            {
                ServerTeleport(GetSpawnPoint((int)OwnerClientId), transform.rotation);
            }
        }

        private void SetSpeed(float value)
        {
            // Small changes of 0.05 or less are not written, to avoid syncing jitter, but a drop
            // to exactly zero is always written. Example: Speed 0.03 and value 0 is caught by the
            // second clause.
            if (Mathf.Abs(Speed.Value - value) > 0.05f || (value == 0f && Speed.Value != 0f))
            {
                Speed.Value = value;
            }
        }

        /// <summary>
        /// Authoritative reposition. The controller is switched off while the
        /// transform is set, then restored to its previous state.
        /// </summary>
        public void ServerTeleport(Vector3 position, Quaternion rotation)
        {
            if (!IsServer)
            {
                return;
            }

            CharacterController cc = Controller;
            // The controller is disabled while the transform is set. Restoring wasEnabled keeps a
            // seated avatar's controller off after the teleport.
            bool wasEnabled = cc != null && cc.enabled;
            if (cc != null)
            {
                cc.enabled = false;
            }
            transform.SetPositionAndRotation(position, rotation);
            // Clears any falling or jump speed so it does not carry over to the new position.
            verticalVelocity = 0f;
            if (cc != null)
            {
                cc.enabled = wasEnabled;
            }
        }

        [Rpc(SendTo.Server)]
        public void MoveInputRpc(Vector2 move, bool run, float cameraYaw, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            // Rejects NaN and infinity before they can reach the rotation or Move.
            if (!IsFinite(move.x) || !IsFinite(move.y) || !IsFinite(cameraYaw))
            {
                return;
            }
            float now = Time.time;
            // The window restarts once a full second has passed since it opened. Example: with 40
            // calls already counted, a 41st call in the same window is dropped.
            if (now - inputWindowStart >= 1f)
            {
                inputWindowStart = now;
                inputWindowCount = 0;
            }
            // The counter grows even for dropped calls, so a flood stays rejected until the window
            // rolls over.
            inputWindowCount++;
            if (inputWindowCount > MaxInputsPerSecond)
            {
                return;
            }
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }
            inputMove = move;
            inputRun = run;
            // Wraps the yaw, for example -90 becomes 270.
            inputYaw = Mathf.Repeat(cameraYaw, 360f);
            // Feeds the InputTimeoutSeconds check in ServerTick.
            lastInputTime = now;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        [Rpc(SendTo.Server)]
        public void RequestSitRpc(int seatId, RpcParams rpcParams = default)
        {
            ulong senderClientId = rpcParams.Receive.SenderClientId;
            if (senderClientId != OwnerClientId)
            {
                return;
            }
            // ServerTrySit returns null on success. Any reason it returns is logged and sent back
            // only to the requester.
            string denial = ServerTrySit(seatId);
            if (denial != null)
            {
                Debug.Log("[CozyServer] sit denied client=" + senderClientId + " seat=" + seatId + " reason=" + denial + " seats=" + SeatAnchor.All.Count);
                ServerDeny(senderClientId, "sit", denial);
            }
        }

        [Rpc(SendTo.Server)]
        public void RequestStandRpc(RpcParams rpcParams = default)
        {
            ulong senderClientId = rpcParams.Receive.SenderClientId;
            if (senderClientId != OwnerClientId)
            {
                return;
            }
            // Standing while not seated is refused with a reason rather than ignored.
            if (SeatId.Value < 0)
            {
                ServerDeny(senderClientId, "stand", "not_seated");
                return;
            }
            // Rising from a bed waits for the get-up clip before the seat is released.
            if (ServerTryBeginGetUp())
            {
                return;
            }
            // A seat that is not a bed, or a call with no seat recorded, stands the avatar at
            // once.
            ServerStand();
        }

        /// <summary>
        /// Server decision for sitting down. Returns null on success, otherwise
        /// the reason for the denial.
        /// </summary>
        public string ServerTrySit(int seatId)
        {
            // Returns a reason rather than null when not on the server, so a caller never mistakes
            // this for success.
            if (!IsServer)
            {
                return "bad_input";
            }
            if (SeatId.Value >= 0)
            {
                return "already_seated";
            }
            // Pair play or a bed get-up in progress blocks sitting before any seat is looked up.
            string socialDenial = ServerSocialSitCheck();
            if (socialDenial != null)
            {
                return socialDenial;
            }
            SeatAnchor seat = SeatAnchor.Find(seatId);
            if (seat == null)
            {
                return "no_such_seat";
            }
            // A busy furniture piece blocks all of its seats. After that the seat's own free flag
            // is checked.
            PlacedFurniture seatFurniture = seat.GetComponentInParent<PlacedFurniture>();
            if (seatFurniture != null && seatFurniture.ServerBusy)
            {
                return "seat_taken";
            }
            if (!seat.ServerIsFree)
            {
                return "seat_taken";
            }
            // Height is dropped from both points. Example: avatar at (0,0,0) and seat at
            // (1.5,0.5,1.5) are about 2.12 apart flat, which is more than 2, so the answer is
            // too_far.
            Vector3 self = transform.position;
            Vector3 anchor = seat.transform.position;
            self.y = 0f;
            anchor.y = 0f;
            if (Vector3.Distance(self, anchor) > SitMaxDistance)
            {
                return "too_far";
            }
            // Occupying comes last so that no seat is held when an earlier check fails. A lost
            // race still reports seat_taken.
            if (!seat.ServerOccupy(OwnerClientId))
            {
                return "seat_taken";
            }
            currentSeat = seat;
            // Teleport first, which puts the controller back to its current state. Then the
            // controller is switched off so it stays off while seated.
            ServerTeleport(seat.SitPosition, seat.SitRotation);
            CharacterController seatedController = Controller;
            if (seatedController != null)
            {
                seatedController.enabled = false;
            }
            SeatId.Value = seat.Id;
            SetSpeed(0f);
            // Clears a pending jump, the loop emote and the airborne flag, and cancels this
            // avatar's own outgoing pair request.
            ServerOnSeated();
            return null;
        }

        public void ServerStand()
        {
            if (!IsServer || SeatId.Value < 0)
            {
                return;
            }
            // The exit point and facing are read before ServerReleaseSeat clears currentSeat. With
            // no seat recorded, the avatar steps 0.8 units forward.
            Vector3 exit = currentSeat != null ? currentSeat.ExitPosition : transform.position + transform.forward * 0.8f;
            Quaternion rotation = currentSeat != null ? currentSeat.SitRotation : transform.rotation;
            ServerReleaseSeat();
            CharacterController standingController = Controller;
            if (standingController != null)
            {
                // The controller is enabled before the teleport, so ServerTeleport restores it as
                // enabled.
                standingController.enabled = true;
            }
            ServerTeleport(exit, rotation);
            SeatId.Value = -1;
            // Clears GettingUp, which also keeps ServerSocialTick from calling ServerStand again.
            ServerOnStood();
        }

        private void ServerReleaseSeat()
        {
            // Called both when standing and on despawn, and leaves currentSeat null either way.
            if (currentSeat != null)
            {
                currentSeat.ServerRelease(OwnerClientId);
            }
            currentSeat = null;
        }

        /// <summary>
        /// Validates an emote request and plays the emote on every client.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void RequestEmoteRpc(int emoteId, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (sender != OwnerClientId)
            {
                return;
            }
            // Checks go in order: a known emote id, then the social rules, then the cooldown.
            if (!EmoteCatalog.IsValid(emoteId))
            {
                ServerDeny(sender, "emote", "unknown_emote");
                return;
            }
            string emoteDenial = SocialRules.CanEmote(emoteId, SocialSnapshot());
            if (emoteDenial != null)
            {
                ServerDeny(sender, "emote", emoteDenial);
                return;
            }
            float now = Time.time;
            // A cooldown hit is dropped without a denial. Example: last emote at 5.0 and a request
            // at 5.6 is ignored.
            if (now - lastEmoteTime < EmoteCooldownSeconds)
            {
                return;
            }
            lastEmoteTime = now;
            // The loop emote is stored in Social before every peer is told to play it.
            ServerOnEmote(emoteId);
            PlayEmoteRpc(emoteId);
        }

        /// <summary>
        /// Furniture placement request. Only the home owner's request is passed
        /// on to <see cref="ServerPlaceFurnitureRequested"/>.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void RequestPlaceFurnitureRpc(FixedString64Bytes itemInstanceId, FixedString64Bytes catalogId, Vector3 position, float yawDegrees, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            // Only the home owner gets through. Anyone else receives a failed result carrying the
            // item id.
            if (!IsHomeOwner.Value)
            {
                ServerPlaceResult("not_owner", itemInstanceId.ToString());
                return;
            }
            // With no subscriber the request gets no result at all.
            if (ServerPlaceFurnitureRequested != null)
            {
                ServerPlaceFurnitureRequested(this, itemInstanceId.ToString(), catalogId.ToString(), position, yawDegrees);
            }
        }

        public void ServerPlaceResult(string reason, string itemInstanceId)
        {
            if (!IsServer)
            {
                return;
            }
            // A null reason counts as success, and null strings reach the client as empty.
            PlaceResultRpc(
                reason == null,
                reason ?? string.Empty,
                itemInstanceId ?? string.Empty,
                RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void PlaceResultRpc(bool ok, string reason, string itemInstanceId, RpcParams rpcParams)
        {
            // Runs only on the targeted client and raises LocalPlaceResult there.
            if (LocalPlaceResult != null)
            {
                LocalPlaceResult(ok, reason, itemInstanceId);
            }
        }

        public void ServerSetAppearance(AppearanceState appearance)
        {
            if (!IsServer)
            {
                return;
            }
            // Writes the synced appearance directly, with no rate check here.
            Appearance.Value = appearance;
        }

        public void ServerDenyOwner(string action, string reason)
        {
            if (!IsServer)
            {
                return;
            }
            // Lets other avatars' server code send a denial to this avatar's owner.
            ServerDeny(OwnerClientId, action, reason);
        }

        [Rpc(SendTo.Everyone)]
        private void PlayEmoteRpc(int emoteId)
        {
            // Runs on every peer, the server included, and raises EmotePlayed there.
            if (EmotePlayed != null)
            {
                EmotePlayed(this, emoteId);
            }
        }

        private void ServerDeny(ulong clientId, string action, string reason)
        {
            // Targets only the given client, through a target built for this single call.
            ActionDeniedRpc(action, reason, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void ActionDeniedRpc(string action, string reason, RpcParams rpcParams)
        {
            // Runs only on the denied client and raises LocalActionDenied there.
            if (LocalActionDenied != null)
            {
                LocalActionDenied(action, reason);
            }
        }
    }
}
