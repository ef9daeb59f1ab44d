using System;
using System.Collections.Generic;

using Unity.Netcode;

using UnityEngine;

namespace RalteVio.Net
{
    /// <summary>
    /// Durak table — <see cref="NetworkBehaviour"/> on the same root as the
    /// table <c>PlacedFurniture</c> (no scene singleton, no <c>NetworkObject</c>
    /// on furniture — these behaviours must not become networked prefabs).
    /// <para>
    /// Single-authority design: clients send join/ready/command RPCs to the
    /// server and receive the public state + point-to-point hand views back.
    /// All rule decisions run in RalteVio.Server (<c>DurakTableAuthority</c>);
    /// the raw deck never reaches this class or the wire.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DurakTable : NetworkBehaviour
    {
        // ---------------- tunables ----------------

        /// <summary>Max XZ distance from the table root to a seat accepted as
        /// belonging to it (the four CozyHub4 table chairs sit ~1.45 m away).
        /// </summary>
        public const float SeatRadius = 1.6f;

        /// <summary>Everyone-unready hold before a live match can start, in
        /// seconds (the JS <c>DURAK_HOLD_MS</c> equivalent).</summary>
        public const float HoldSeconds = 120f;

        /// <summary>Seconds on the active player's clock, from the turn start
        /// or from the opponent's last move (<c>DURAK_TURN_MS</c> equivalent;
        /// renewed by every validated move).</summary>
        public const float TurnSeconds = 45f;

        /// <summary>Above this horizontal distance to the table the seat's
        /// facing must also roughly point at the table — the local-play facing
        /// check that replaces the absent mp.seatFacesTable on the server (the
        /// JS check is an exact <c>cos ≥ 0</c>; the small negative slack
        /// absorbs quaternion round-trip noise). Seats standing exactly on the
        /// table keep their accumulated world offset and are always accepted.</summary>
        public const float FacingCheckMinDistance = 0.35f;
        /// <summary>
        /// Lower bound for the dot product of the seat's horizontal forward and the unit direction
        /// to the table; 0 would mean at most 90 degrees off, -0.25 allows roughly 104 degrees.
        /// </summary>
        public const float FacingMinDot = -0.25f;

        /// <summary>Synced host clock (0 when the network is not running).</summary>
        public double ServerNow
        {
            get
            {
                var nm = NetworkManager;
                // ServerTime is read only while the manager is listening; otherwise the clock
                // reads 0.
                if (nm != null && nm.IsListening)
                {
                    return nm.ServerTime.Time;
                }

                return 0d;
            }
        }

        /// <summary>Seconds left on the active player's clock.</summary>
        public float TurnRemaining => State.Value.TurnRemaining(ServerNow);

        // ---------------- registry ----------------

        static readonly List<DurakTable> all = new List<DurakTable>();

        /// <summary>Every spawned table (client registry; a content root holds
        /// several tables, scan the list).</summary>
        public static IReadOnlyList<DurakTable> All => all;

        // ---------------- server plumbing ----------------

        /// <summary>Server hook the RalteVio.Server.Durak assembly wires at
        /// assembly load: creates one authority per server-spawned table.
        /// Null when the server assembly is absent → the table stays inert
        /// (state Empty, no join possible).</summary>
        public static Func<DurakTable, IDurakTableAuthority> ServerAuthorityFactory;

        /// <summary>ClientId → persisted device userId, wired by hub scripts.</summary>
        public static Func<ulong, string> ServerUserIdOf;

        /// <summary>The content home id, wired by hub scripts.</summary>
        public static Func<string> ServerHomeIdOf;

        IDurakTableAuthority authority;

        // ---------------- state ----------------

        /// <summary>Public state, server-written and replicated.</summary>
        public NetworkVariable<DurakPublicState> State = new NetworkVariable<DurakPublicState>(
            DurakPublicState.Empty(),
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>The furniture this table belongs to (searched in the
        /// parents).</summary>
        public PlacedFurniture Furniture => GetComponentInParent<PlacedFurniture>();

        // ---------------- client reactions ----------------

        /// <summary>This client's private hand/allowed view of the match
        /// (null before the first PrivateHandRpc).</summary>
        DurakPrivateHand lastHand;

        /// <summary>A new private hand arrived (the DurakUi presenter — or
        /// headless tests — subscribe; the class never touches UI types).</summary>
        public static event Action<DurakTable, DurakPrivateHand> LocalHandReceived;

        /// <summary>Own buffered command acknowledged (applied or rejected).</summary>
        public static event Action<DurakTable, string, string, string> LocalCommandResult;

        /// <summary>Point-to-point table reply — focused deny / join failure.</summary>
        public static event Action<DurakTable, string, bool, string> LocalTableReply;

        /// <summary>Table-wide match SFX event.</summary>
        public static event Action<DurakTable, DurakMatchEvent> MatchEventReceived;

        /// <summary>The last hand this client received (null before the first
        /// PrivateHandRpc).</summary>
        public DurakPrivateHand LastHand => lastHand;

        // ---------------- lifecycle ----------------

        /// <summary>Adds the component to a table root if missing; safe to call
        /// repeatedly (furniture build is incremental).</summary>
        public static DurakTable EnsureOn(GameObject furnitureRoot)
        {
            if (furnitureRoot == null)
            {
                return null;
            }

            var existing = furnitureRoot.GetComponent<DurakTable>();
            // Reuses an existing component so repeated furniture builds never stack a second table
            // on the same root.
            return existing != null ? existing : furnitureRoot.AddComponent<DurakTable>();
        }

        public override void OnNetworkSpawn()
        {
            // Guarded so a repeated spawn does not add the same table twice to the registry.
            if (!all.Contains(this))
            {
                all.Add(this);
            }

            if (IsServer)
            {
                // Reset on every spawn so a respawned table never starts from a stale replicated
                // state.
                State.Value = DurakPublicState.Empty();
                // With no factory wired, authority stays null and every RPC handler and Update
                // tick below becomes a no-op.
                authority = ServerAuthorityFactory != null ? ServerAuthorityFactory(this) : null;
                if (authority == null)
                {
                    Debug.LogWarning("[Durak] table " + name
                        + ": нет серверной логики (сборка RalteVio.Server.Durak не загружена)");
                }
            }
        }

        public override void OnNetworkDespawn()
        {
            // Removal is unconditional; List.Remove does nothing when the table was never added.
            all.Remove(this);
            // Drops this client's hand so a later respawn does not expose the previous match's
            // view.
            lastHand = null;
            if (authority != null)
            {
                // The field is cleared before OnDespawn runs, so Update and the RPC handlers see
                // no authority even if OnDespawn re-enters this object or throws.
                var gone = authority;
                authority = null;
                gone.OnDespawn();
            }
        }

        void Update()
        {
            // server-only: clock / vacancy / start-confirmation ticks
            if (authority != null && IsSpawned && IsServer)
            {
                // Unscaled time keeps turn and hold clocks running at real speed when
                // Time.timeScale is changed.
                authority.Tick(Time.unscaledTime);
            }
        }

        // ---------------- proximity ----------------

        public float FlatDistance(Vector3 point)
        {
            var a = transform.position;
            // Heights are flattened so chairs at different Y levels measure the same as their XZ
            // spot.
            a.y = 0f;
            point.y = 0f;
            return Vector3.Distance(a, point);
        }

        /// <summary>A SeatAnchor belongs to this table when its sitting spot is
        /// near the root and it is not a lie anchor. XZ-only so chair Y shifts
        /// never matter (ported from <c>DurakTables::isSeat</c>).</summary>
        public bool IsTableSeat(SeatAnchor seat)
        {
            if (seat == null)
            {
                return false;
            }

            return IsTableSeatGeometry(transform.position,
                seat.SitPosition, seat.SitRotation * Vector3.forward, seat.IsLie);
        }

        /// <summary>Pure geometry form of <see cref="IsTableSeat"/>: in the XZ
        /// plane within <see cref="SeatRadius"/>, not a lie anchor, and (beyond
        /// the slack around the table center) the seat's horizontal forward
        /// roughly points at the table root.</summary>
        public static bool IsTableSeatGeometry(Vector3 tablePosition, Vector3 seatPosition,
            Vector3 seatForward, bool lie)
        {
            if (lie)
            {
                return false;
            }

            var toTable = tablePosition - seatPosition;
            toTable.y = 0f;
            var distance = toTable.magnitude;
            if (distance > SeatRadius)
            {
                return false;
            }

            if (distance < FacingCheckMinDistance)
            {
                // Within FacingCheckMinDistance of the root the direction to the table is too
                // short to be meaningful, so the facing test is skipped and such seats are always
                // accepted.
                return true;
            }

            seatForward.y = 0f;
            if (seatForward.sqrMagnitude < 1e-6f)
            {
                // A forward pointing straight up or down has no horizontal part to normalise; such
                // a seat is accepted rather than dividing by near zero.
                return true;
            }

            // toTable / distance is the unit direction to the table; distance is at least
            // FacingCheckMinDistance here, so the division is never by zero. A dot of -0.25 still
            // passes, which lets a seat turned up to about 104 degrees away from the table count.
            return Vector3.Dot(seatForward.normalized, toTable / distance) >= FacingMinDot;
        }

        /// <summary>Table seats nearby, closest first (the JS
        /// <c>tableSeatsNear</c>).</summary>
        public List<SeatAnchor> NearbySeats()
        {
            var list = new List<SeatAnchor>();
            var seats = SeatAnchor.All;
            for (var i = 0; i < seats.Count; i++)
            {
                if (IsTableSeat(seats[i]))
                {
                    list.Add(seats[i]);
                }
            }

            // Sorted by flat distance to the seat transform, not to SitPosition, so order can
            // differ slightly from the radius test above.
            list.Sort((x, y) => FlatDistance(x.transform.position).CompareTo(
                FlatDistance(y.transform.position)));
            return list;
        }

        /// <summary>The spawned table this seat belongs to, or null (ported
        /// from <c>DurakTables::forSeat</c>; closest wins when several roots
        /// qualify).</summary>
        public static DurakTable ForSeat(SeatAnchor seat)
        {
            if (seat == null)
            {
                return null;
            }

            DurakTable best = null;
            var bestDistance = float.MaxValue;
            for (var i = 0; i < all.Count; i++)
            {
                var table = all[i];
                // Destroyed entries, unspawned tables and seats outside this table's geometry are
                // skipped; with several candidates the strict less-than keeps the first one found
                // at equal distance.
                if (table == null || !table.IsSpawned || !table.IsTableSeat(seat))
                {
                    continue;
                }

                var distance = table.FlatDistance(seat.transform.position);
                if (distance < bestDistance)
                {
                    best = table;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>The table this client sits at (first spawned table whose
        /// public state lists the client in a seat).</summary>
        public static DurakTable ForParticipant(ulong clientId)
        {
            for (var i = 0; i < all.Count; i++)
            {
                // SeatOf returns a negative value when the client is not seated; the first
                // matching table in registry order wins.
                if (all[i] != null && all[i].IsSpawned && all[i].State.Value.SeatOf(clientId) >= 0)
                {
                    return all[i];
                }
            }

            return null;
        }

        // ---------------- client → server RPCs ----------------

        [Rpc(SendTo.Server)]
        public void RequestJoinTableRpc(int seat, RpcParams rpcParams = default)
        {
            // Every client-to-server handler checks IsServer and a live authority; the sender id
            // comes from the RPC params rather than from a caller-supplied value.
            if (IsServer && authority != null)
            {
                authority.OnJoin(rpcParams.Receive.SenderClientId, seat);
            }
        }

        [Rpc(SendTo.Server)]
        public void RequestReadyRpc(bool ready, RpcParams rpcParams = default)
        {
            if (IsServer && authority != null)
            {
                authority.OnReady(rpcParams.Receive.SenderClientId, ready);
            }
        }

        /// <summary>Server-apply command (the <c>mp.game.applyCommand</c> RPC
        /// body). The seat/participant/revision/idempotency guards run in the
        /// server logic.</summary>
        [Rpc(SendTo.Server)]
        public void GameCommandRpc(string commandId, int expectedRevision, string type,
            string card, string target, RpcParams rpcParams = default)
        {
            if (IsServer && authority != null)
            {
                // Nulls become empty strings so the authority never receives null text.
                authority.OnCommand(rpcParams.Receive.SenderClientId,
                    commandId ?? string.Empty, expectedRevision,
                    type ?? string.Empty, card ?? string.Empty, target ?? string.Empty);
            }
        }

        [Rpc(SendTo.Server)]
        public void RequestLeaveTableRpc(RpcParams rpcParams = default)
        {
            if (IsServer && authority != null)
            {
                authority.OnLeave(rpcParams.Receive.SenderClientId);
            }
        }

        /// <summary>Late-joiner / reconnect: the host re-sends public state and
        /// the requester's hand view (the JS mp.requestTableSync call sites).</summary>
        [Rpc(SendTo.Server)]
        public void RequestSyncRpc(RpcParams rpcParams = default)
        {
            if (IsServer && authority != null)
            {
                authority.OnSync(rpcParams.Receive.SenderClientId);
            }
        }

        // ---------------- server → client RPCs / emission ----------------

        /// <summary>Server-side emit: replicate the public state.</summary>
        public void ServerSetState(DurakPublicState state)
        {
            if (!IsServer)
            {
                return;
            }

            // Writes only on a real change so an unchanged state does not mark the variable dirty
            // and trigger another replication.
            if (!State.Value.Equals(state))
            {
                State.Value = state;
            }
        }

        /// <summary>Server-side emit: the client's private view of its match.</summary>
        public void ServerSendPrivateHand(ulong clientId, uint matchNumber, int revision,
            int seat, string hand, string allowed)
        {
            if (!IsServer)
            {
                return;
            }

            // Nulls are turned into empty strings before sending, and the hand goes only to the
            // one target client, never to other players.
            PrivateHandRpc(matchNumber, revision, seat, hand ?? string.Empty,
                allowed ?? string.Empty, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>Server-side emit: own-command acknowledgement.</summary>
        public void ServerCommandResult(ulong clientId, string commandId, string status, string reason)
        {
            if (!IsServer)
            {
                return;
            }

            CommandResultRpc(commandId ?? string.Empty, status ?? string.Empty,
                reason ?? string.Empty, RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>Server-side emit: point-to-point table reply.</summary>
        public void ServerReply(ulong clientId, string action, string reason)
        {
            if (!IsServer)
            {
                return;
            }

            // ok is derived from the reason: a null or empty reason means success, any text means
            // a denial.
            TableReplyRpc(action ?? string.Empty, string.IsNullOrEmpty(reason), reason ?? string.Empty,
                RpcTarget.Single(clientId, RpcTargetUse.Temp));
        }

        /// <summary>Server-side emit: table-wide match SFX event.</summary>
        public void ServerBroadcastEvent(string type, int seat, string card, string target, int count)
        {
            if (!IsServer)
            {
                return;
            }

            MatchEventRpc(type ?? string.Empty, seat, card ?? string.Empty, target ?? string.Empty, count);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void PrivateHandRpc(uint matchNumber, int revision, int seat,
            string hand, string allowed, RpcParams rpcParams)
        {
            // The parsed hand is cached before listeners run, so handlers can also read LastHand.
            lastHand = DurakWire.ParseHand(matchNumber, revision, seat, hand, allowed);
            if (LocalHandReceived != null)
            {
                LocalHandReceived(this, lastHand);
            }
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void CommandResultRpc(string commandId, string status, string reason, RpcParams rpcParams)
        {
            if (LocalCommandResult != null)
            {
                LocalCommandResult(this, commandId, status, reason);
            }
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void TableReplyRpc(string action, bool ok, string reason, RpcParams rpcParams)
        {
            if (LocalTableReply != null)
            {
                LocalTableReply(this, action, ok, reason);
            }
        }

        [Rpc(SendTo.Everyone)]
        void MatchEventRpc(string type, int seat, string card, string target, int count)
        {
            // Built only from the RPC arguments; the same event reaches every client, the host
            // included.
            var evt = default(DurakMatchEvent);
            evt.Type = type;
            evt.Seat = seat;
            evt.Card = card;
            evt.Target = target;
            evt.Count = count;
            if (MatchEventReceived != null)
            {
                MatchEventReceived(this, evt);
            }
        }
    }
}
