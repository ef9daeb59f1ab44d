/*
 * Forms the core of the networked avatar: a static registry of spawned avatars and the local one,
 * server-written synced variables for name, appearance, seat, speed and home ownership, chat
 * relay, and first-person facing. OnNetworkSpawn and OnNetworkDespawn keep the all list that
 * FindByObjectId and the home-owner check scan. On the server they also reset movement and social
 * state and raise ServerAvatarSpawned and ServerAvatarDespawned. Update drives ServerTick only on
 * a spawned server instance. Chat requests from the owner go to ChatServer, and lines, history
 * resets and denials come back to that one client through targeted RPCs that raise static events.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using RalteVio.Shared;

namespace RalteVio.Net
{
    [RequireComponent(typeof(CharacterController))]
    [DisallowMultipleComponent]
    public sealed partial class PlayerAvatar : NetworkBehaviour
    {
        /// <summary>
        /// Set only on the owning client and cleared on that avatar's despawn.
        /// </summary>
        public static PlayerAvatar Local { get; private set; }
        public static IReadOnlyList<PlayerAvatar> All => all;
        /// <summary>
        /// Static, so it is shared by every avatar in the process. The same holds for the pair
        /// request book and the raycast buffer.
        /// </summary>
        private static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();
        private static readonly PairRequestBook serverPairRequests = new PairRequestBook();
        private static readonly RaycastHit[] pairPathHits = new RaycastHit[16];
        private static readonly float[] pairPathHeights = { 0.3f, 0.7f };

        public NetworkVariable<FixedString64Bytes> DisplayName = new NetworkVariable<FixedString64Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<AppearanceState> Appearance = new NetworkVariable<AppearanceState>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// -1 means not seated. All five variables can be read by everyone and written only by the
        /// server.
        /// </summary>
        public NetworkVariable<int> SeatId = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<float> Speed = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> IsHomeOwner = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Starting far in the past means timeouts and cooldowns begin already expired.
        /// </summary>
        private float lastInputTime = -999f;
        private float lastEmoteTime = -999f;
        private float lastAppearanceTime = -999f;

        public static event System.Action<PlayerAvatar> ServerAvatarSpawned;
        public static event System.Action<PlayerAvatar> ServerAvatarDespawned;
        public static event System.Action<PlayerAvatar, int> EmotePlayed;
        public static event System.Action<PlayerAvatar, AppearanceState> ServerAppearanceRequested;
        public static event System.Action<PlayerAvatar, string, string, Vector3, float> ServerPlaceFurnitureRequested;
        public static event System.Action<bool, string, string> LocalPlaceResult;
        public static event System.Action<string, string> LocalActionDenied;

        public static event System.Action<ChatLine> ChatLineReceived;
        public static event System.Action ChatHistoryReset;
        public static event System.Action<string, string> ChatDenied;

        [Rpc(SendTo.Server)]
        public void SendChatRpc(string text, RpcParams rpcParams = default)
        {
            // Calls from anyone but the owner are dropped. The text goes to
            // ChatServer.HandleMessage as received.
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            ChatServer.HandleMessage(this, text);
        }

        [Rpc(SendTo.Server)]
        public void RequestChatHistoryRpc(RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            ChatServer.HandleHistoryRequest(this);
        }

        public void ServerSendChatLine(ChatLine line, bool fromHistory)
        {
            // Sends nothing for a null line or when not on a spawned server instance.
            if (!IsServer || !IsSpawned || line == null)
            {
                return;
            }

            // Goes only to this avatar's owner, with null strings sent as empty.
            ChatLineRpc(
                (byte)line.Kind,
                line.SenderClientId,
                line.Name ?? string.Empty,
                line.Color,
                line.Text ?? string.Empty,
                line.Filtered ?? string.Empty,
                line.UnixMs,
                fromHistory,
                RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        public void ServerSendChatHistoryReset()
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            ChatHistoryResetRpc(RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        public void ServerChatDeny(string code, string text)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            ChatDeniedRpc(code ?? string.Empty, text ?? string.Empty, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void ChatLineRpc(
            byte kind,
            ulong sender,
            string name,
            uint color,
            string text,
            string filtered,
            long unixMs,
            bool fromHistory,
            RpcParams rpcParams)
        {
            // A line is built only when something is subscribed.
            if (ChatLineReceived != null)
            {
                // A kind byte above Local is shown as Local rather than cast to an undefined enum
                // value.
                var line = new ChatLine
                {
                    Kind = kind > (byte)ChatLineKind.Local ? ChatLineKind.Local : (ChatLineKind)kind,
                    SenderClientId = sender,
                    Name = name ?? string.Empty,
                    Color = color,
                    Text = text ?? string.Empty,
                    Filtered = filtered ?? string.Empty,
                    UnixMs = unixMs,
                    FromHistory = fromHistory,
                };
                ChatLineReceived(line);
            }
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void ChatHistoryResetRpc(RpcParams rpcParams)
        {
            if (ChatHistoryReset != null)
            {
                ChatHistoryReset();
            }
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void ChatDeniedRpc(string code, string text, RpcParams rpcParams)
        {
            if (ChatDenied != null)
            {
                ChatDenied(code, text);
            }
        }

        public bool ServerFirstPersonFacingActive => firstPersonFacing;

        [Rpc(SendTo.Server)]
        public void FirstPersonLookRpc(bool active, float yaw, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
            {
                return;
            }
            // NaN and infinite yaw are dropped before any counting.
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
            {
                return;
            }
            float now = Time.time;
            if (now - lookWindowStart >= 1f)
            {
                lookWindowStart = now;
                lookWindowCount = 0;
            }
            lookWindowCount++;
            // The limit applies only to activating calls. A request to turn facing off always gets
            // through, even past 30 in a window.
            if (lookWindowCount > MaxLookInputsPerSecond && active)
            {
                return;
            }
            firstPersonFacing = active;
            // Wraps the yaw, for example -30 becomes 330.
            firstPersonYaw = Mathf.Repeat(yaw, 360f);
        }

        private void ServerFirstPersonFacing(float dt)
        {
            // Skipped while seated or movement-locked, including during pair play.
            if (!firstPersonFacing || IsSeated || ServerMovementLocked)
            {
                return;
            }
            Quaternion target = Quaternion.Euler(0f, firstPersonYaw, 0f);
            // At most 1080 degrees per second, for example 21.6 degrees on a 0.02 s tick.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, FirstPersonTurnDegrees * dt);
        }

        public override void OnNetworkSpawn()
        {
            // The Contains check keeps a repeated spawn from adding a duplicate.
            if (!all.Contains(this))
            {
                all.Add(this);
            }

            if (IsOwner && IsClient)
            {
                Local = this;
            }

            if (IsServer)
            {
                lastInputTime = -999f;
                verticalVelocity = 0f;
                // Input time and vertical speed are reset before the social state. An empty name
                // is then given a default built from the owner client id.
                ServerSocialSpawn();
                if (DisplayName.Value.IsEmpty)
                {
                    DisplayName.Value = FixedStrings.To64("Игрок " + OwnerClientId);
                }
                if (ServerAvatarSpawned != null)
                {
                    // Raised after the name is set, so subscribers see a non-empty DisplayName.
                    ServerAvatarSpawned(this);
                }
            }
        }

        public override void OnNetworkDespawn()
        {
            all.Remove(this);
            if (Local == this)
            {
                Local = null;
            }

            if (IsServer)
            {
                // The seat is released before social cleanup, on the server only.
                ServerReleaseSeat();
                ServerSocialDespawn();
                if (ServerAvatarDespawned != null)
                {
                    ServerAvatarDespawned(this);
                }
            }
        }

        private bool IsHomeOwnerTakenByOther()
        {
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar other = all[i];
                // Only other spawned avatars in the registry count.
                if (other != this && other != null && other.IsSpawned && other.IsHomeOwner.Value)
                {
                    return true;
                }
            }
            return false;
        }

        public void ServerApplySession(string displayName, AppearanceState appearance, bool isOwner)
        {
            if (!IsServer)
            {
                return;
            }

            string sanitized = RalteVio.Shared.LaunchOptions.SanitizeDisplayName(displayName);
            // A sanitizer result of null falls back to the default name built from the owner
            // client id.
            DisplayName.Value = FixedStrings.To64(sanitized ?? ("Игрок " + OwnerClientId));
            Appearance.Value = appearance;
            // One owner at a time: while another avatar holds the flag, this one stays a guest.
            IsHomeOwner.Value = isOwner && !IsHomeOwnerTakenByOther();
            sessionApplied = true;
        }

        public static Vector3 GetSpawnPoint(int index)
        {
            IReadOnlyList<SpawnPoint> points = SpawnPoint.All;
            if (points.Count > 0)
            {
                // The index wraps over the spawn points. Example: index 5 with 3 points picks
                // point 2, lifted 0.05 above it.
                SpawnPoint point = points[Mathf.Abs(index) % points.Count];
                if (point != null)
                {
                    return point.transform.position + Vector3.up * 0.05f;
                }
            }
            // With no usable point, four fallback slots lie in a row from x=-1.5 to 1.5 at z=-3.
            int slot = Mathf.Abs(index) % 4;
            return new Vector3(-1.5f + slot * 1f, 0.05f, -3f);
        }

        public bool ServerSessionApplied => sessionApplied;

        private void Update()
        {
            // Clients and unspawned instances do nothing here; all movement is simulated on the
            // server.
            if (!IsSpawned || !IsServer)
            {
                return;
            }

            ServerTick(Time.deltaTime);
        }
    }
}
