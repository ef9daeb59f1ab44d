/*
 * Lets the home owner move or remove spawned furniture, with the server deciding. A client calls
 * RequestMoveRpc or RequestRemoveRpc, and the server checks ownership, cooldown, occupied seats
 * and a running card table, plus placement for moves. Commit then applies the edit at once, or
 * hands it to the ServerCommit hook, whose callback applies it, raises ServerLayoutChanged,
 * answers the sender and despawns removed items. A static list of spawned instances backs lookup
 * by instance id and the mapping between seat ids and (instance id, seat index).
 */
using System;
using System.Collections.Generic;
using RalteVio.Net.Apartment;
using RalteVio.Shared.Apartment;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Net
{
    [DisallowMultipleComponent]
    public sealed class PlacedFurniture : NetworkBehaviour
    {
        /// <summary>
        /// Shared by all instances: an item is added on network spawn, removed on despawn, and the
        /// list is scanned linearly by FindByInstance.
        /// </summary>
        private static readonly List<PlacedFurniture> all = new List<PlacedFurniture>();
        public static IReadOnlyList<PlacedFurniture> All => all;

        /// <summary>
        /// Written only by ServerInitialize on the server, truncated to FixedStrings.Max64 bytes.
        /// </summary>
        public NetworkVariable<FixedString64Bytes> CatalogId = new NetworkVariable<FixedString64Bytes>();
        public NetworkVariable<FixedString64Bytes> ItemInstanceId = new NetworkVariable<FixedString64Bytes>();

        [Tooltip("Ковёр и подобное: не участвует в проверке пересечений.")]
        public bool isFlat;

        [Tooltip("Габарит предмета (BoxCollider на корне префаба).")]
        public BoxCollider footprint;

        /// <summary>
        /// Optional server hook that receives the item, the sender, the operation ("move" or
        /// "remove"), position, yaw and a callback. The edit finishes only when that callback is
        /// called. Until then ServerBusy stays true, and every later edit on this item is refused
        /// as "cooldown".
        /// </summary>
        public static Action<PlacedFurniture, ulong, string, Vector3, float, Action<bool, string>> ServerCommit;

        public const float EditCooldownSeconds = 0.25f;
        public const float RoomWallMargin = 0.1f;

        public const string RoomFloorName = "CP_Room_Floor";

        /// <summary>
        /// Spans x and z from -9.5 to 9.5 and y from 0 to 3. ValidatePlacement checks only x and z
        /// against it.
        /// </summary>
        public static Bounds ServerRoomBounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(19f, 3f, 19f));

        public static event Action<PlacedFurniture, ulong, string> ServerLayoutChanged;
        public static event Action<PlacedFurniture, bool, string> LocalEditResult;

        /// <summary>
        /// Starts far in the past so the first edit is never held back by EditCooldownSeconds.
        /// </summary>
        private float lastEditTime = -999f;

        /// <summary>
        /// True, пока сервер обрабатывает запрос правки.
        /// </summary>
        public bool ServerBusy { get; private set; }

        /// <summary>
        /// Falls back to a BoxCollider on the same object. If there is none, footprint stays null
        /// and placement skips the overlap test.
        /// </summary>
        private void Awake()
        {
            if (footprint == null)
            {
                footprint = GetComponent<BoxCollider>();
            }
        }

        public override void OnNetworkSpawn()
        {
            if (!all.Contains(this))
            {
                all.Add(this);
            }
        }

        public override void OnNetworkDespawn()
        {
            all.Remove(this);
        }

        public void ServerInitialize(string catalogId, string itemInstanceId)
        {
            if (!IsServer)
            {
                return;
            }
            CatalogId.Value = FixedStrings.To64(catalogId);
            ItemInstanceId.Value = FixedStrings.To64(itemInstanceId);
        }

        public string CatalogIdText => CatalogId.Value.ToString();
        public string ItemInstanceIdText => ItemInstanceId.Value.ToString();

        public static PlacedFurniture FindByInstance(string itemInstanceId)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].ItemInstanceIdText == itemInstanceId)
                {
                    return all[i];
                }
            }
            return null;
        }

        [Rpc(SendTo.Server)]
        public void RequestMoveRpc(Vector3 position, float yawDegrees, RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            // Height is forced to 0 and yaw is wrapped into 0..360, so -90 becomes 270. A NaN or
            // infinite yaw still ends up as NaN and is rejected as "bad_input" by
            // ValidatePlacement.
            position.y = 0f;
            yawDegrees = Mathf.Repeat(yawDegrees, 360f);

            // Placement is checked only after the edit itself is allowed, and the first non-null
            // reason is sent back.
            string reason = ValidateEdit(sender) ??
                            ValidatePlacement(footprint, transform.localScale, position, yawDegrees, this, isFlat);
            if (reason != null)
            {
                Reply(sender, false, reason);
                return;
            }
            Commit(sender, "move", position, yawDegrees);
        }

        [Rpc(SendTo.Server)]
        public void RequestRemoveRpc(RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            string reason = ValidateEdit(sender);
            if (reason != null)
            {
                Reply(sender, false, reason);
                return;
            }
            // Removal skips the placement checks and passes the current pose, which Finish does
            // not apply for "remove".
            Commit(sender, "remove", transform.position, transform.eulerAngles.y);
        }

        private void Commit(ulong sender, string op, Vector3 position, float yaw)
        {
            // Busy and the timestamp are set before the hook runs, so any request arriving while a
            // commit is pending is refused as "cooldown".
            ServerBusy = true;
            lastEditTime = Time.time;
            void Finish(bool ok, string reason)
            {
                ServerBusy = false;
                // If the answer comes after the object was destroyed or despawned, nothing is
                // applied and no reply is sent.
                if (this == null || !IsSpawned)
                {
                    return;
                }
                if (ok)
                {
                    if (op == "move")
                    {
                        // The new pose is applied before ServerLayoutChanged so listeners see it.
                        // The reply is sent before Despawn, while the object is still spawned.
                        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
                    }
                    ServerLayoutChanged?.Invoke(this, sender, op);
                    Reply(sender, true, string.Empty);
                    if (op == "remove")
                    {
                        NetworkObject.Despawn(true);
                    }
                }
                else
                {
                    Reply(sender, false, reason);
                }
            }

            if (ServerCommit != null)
            {
                ServerCommit(this, sender, op, position, yaw, Finish);
            }
            else
            {
                Finish(true, null);
            }
        }

        private void Reply(ulong sender, bool ok, string reason)
        {
            // A null reason becomes empty, and the reply goes only to the client that asked.
            EditResultRpc(
                ok,
                reason ?? string.Empty,
                RpcTarget.Single(sender, RpcTargetUse.Temp));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure names the reason: "not_owner";
        /// "cooldown"; "seat_taken" for any occupied seat under the item; "table_busy" for a
        /// spawned card table that is mid-game.
        /// </summary>
        private string ValidateEdit(ulong sender)
        {
            if (!IsSenderHomeOwner(sender))
            {
                return "not_owner";
            }
            if (ServerBusy || Time.time - lastEditTime < EditCooldownSeconds)
            {
                return "cooldown";
            }
            foreach (var seat in GetComponentsInChildren<global::RalteVio.Net.SeatAnchor>())
            {
                if (seat.Occupied.Value)
                {
                    return "seat_taken";
                }
            }
            foreach (var table in GetComponentsInChildren<DurakTable>())
            {
                if (table.IsSpawned && table.State.Value.PhaseValue == DurakTablePhase.Playing)
                {
                    return "table_busy";
                }
            }
            return null;
        }

        public static string ValidatePlacement(
            BoxCollider box,
            Vector3 scale,
            Vector3 position,
            float yaw,
            PlacedFurniture self,
            bool flat)
        {
            return ValidatePlacement(box, scale, position, yaw, self, flat, ServerRoomBounds);
        }

        public static string ValidatePlacement(
            BoxCollider box,
            Vector3 scale,
            Vector3 position,
            float yaw,
            PlacedFurniture self,
            bool flat,
            Bounds room)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
            {
                return "bad_input";
            }
            if (float.IsNaN(position.x) || float.IsNaN(position.z) || float.IsInfinity(position.x) || float.IsInfinity(position.z))
            {
                return "bad_input";
            }

            if (position.x < room.min.x || position.x > room.max.x
                || position.z < room.min.z || position.z > room.max.z)
            {
                return "out_of_bounds";
            }

            // Если задан полигон квартиры, точка должна лежать внутри него с отступом от стен.
            ApartmentFloor floor = ApartmentRuntime.Floor;
            // When the apartment floor polygon has points, the position must also lie inside it,
            // with RoomWallMargin passed as the wall margin. A missing or empty polygon skips this
            // test.
            if (floor != null && floor.Count > 0 &&
                !floor.ContainsPoint(new Vector2(position.x, position.z), RoomWallMargin))
            {
                return "out_of_bounds";
            }

            // Flat items, and items without a footprint, are accepted without an overlap test.
            if (flat || box == null)
            {
                return null;
            }

            // The footprint's size and centre are scaled, and the centre is turned by the yaw
            // around the given position.
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 size = Vector3.Scale(box.size, scale);
            Vector3 center = position + rot * Vector3.Scale(box.center, scale);

            // Низ проверяемой коробки поднимаем не ниже 6 см над полом,
            // чтобы сам пол не засчитывался как пересечение.
            float bottom = center.y - size.y * 0.5f;
            // Example: a unit box centred at y 0.5 has its bottom at 0, so lift is 0.06. The
            // centre moves to 0.53 and the half height becomes 0.45, giving a box from 0.08 to
            // 0.98. The x and z half extents also shrink by 0.03, so items that merely touch do
            // not count.
            float lift = Mathf.Max(0f, 0.06f - bottom);
            center.y += lift * 0.5f;
            Vector3 halfExtents = new Vector3(
                size.x * 0.5f - 0.03f,
                Mathf.Max(0.02f, size.y * 0.5f - lift * 0.5f - 0.02f),
                size.z * 0.5f - 0.03f);

            Collider[] hits = Physics.OverlapBox(
                center,
                halfExtents,
                rot,
                ~0,
                QueryTriggerInteraction.Ignore);

            // Character controllers, this item, flat items and player avatars are skipped. Any
            // other furniture, or any other non-trigger collider, counts as a collision.
            for (int i = 0; i < hits.Length; i++)
            {
                Collider hit = hits[i];
                if (hit == null || hit is CharacterController)
                {
                    continue;
                }

                var placed = hit.GetComponentInParent<PlacedFurniture>();
                if (placed != null)
                {
                    if (placed == self || placed.isFlat)
                    {
                        continue;
                    }
                    return "collision";
                }

                var avatar = hit.GetComponentInParent<PlayerAvatar>();
                if (avatar != null)
                {
                    continue;
                }

                return "collision";
            }

            return null;
        }

        /// <summary>
        /// Tries the apartment floor polygon first. Then it tries the renderer bounds of the object
        /// named RoomFloorName, then that object's collider bounds. It returns false if none is
        /// available.
        /// </summary>
        public static bool TryGetSceneFloorBounds(out Bounds floorBounds)
        {
            floorBounds = default;

            ApartmentFloor apartmentFloor = ApartmentRuntime.Floor;
            if (apartmentFloor != null && apartmentFloor.Count > 0)
            {
                floorBounds = apartmentFloor.ToBounds();
                return true;
            }

            var floor = GameObject.Find(RoomFloorName);
            if (floor == null)
            {
                return false;
            }

            var renderer = floor.GetComponent<Renderer>();
            if (renderer != null)
            {
                floorBounds = renderer.bounds;
                return true;
            }

            var collider = floor.GetComponent<Collider>();
            if (collider != null)
            {
                floorBounds = collider.bounds;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Граница комнаты по полу (без куба сцены) — для предметов вроде ковра,
        /// которые нельзя выносить за пол.
        /// </summary>
        public static Bounds RoomBoundsFromFloor(Bounds floor)
        {
            // 0.2 is taken off each of x and z, with a 0.5 minimum.
            Vector3 size = floor.size;
            // Example: a floor 10 by 8 centred at (2, 0, 3) gives a room 9.8 by 3 by 7.8 centred
            // at (2, 1.5, 3).
            size.x = Mathf.Max(0.5f, size.x - 0.2f);
            size.z = Mathf.Max(0.5f, size.z - 0.2f);
            size.y = 3f;
            return new Bounds(new Vector3(floor.center.x, 1.5f, floor.center.z), size);
        }

        /// <summary>
        /// Turns a seat id into the furniture's instance id and the seat's index among all
        /// SeatAnchors under it, inactive ones included. FindSeat reverses this using the same
        /// child search. The out values may be set even when the method returns false.
        /// </summary>
        public static bool TryDescribeSeat(int seatId, out string itemInstanceId, out int seatIndex)
        {
            itemInstanceId = null;
            seatIndex = -1;
            SeatAnchor seat = SeatAnchor.Find(seatId);
            if (seat == null)
            {
                return false;
            }
            var root = seat.GetComponentInParent<PlacedFurniture>();
            if (root == null)
            {
                return false;
            }
            SeatAnchor[] seats = root.GetComponentsInChildren<SeatAnchor>(true);
            seatIndex = Array.IndexOf(seats, seat);
            itemInstanceId = root.ItemInstanceIdText;
            return seatIndex >= 0 && !string.IsNullOrEmpty(itemInstanceId);
        }

        public static SeatAnchor FindSeat(string itemInstanceId, int seatIndex)
        {
            if (string.IsNullOrEmpty(itemInstanceId) || seatIndex < 0)
            {
                return null;
            }
            PlacedFurniture placed = FindByInstance(itemInstanceId);
            if (placed == null || !placed.IsSpawned)
            {
                return null;
            }
            SeatAnchor[] seats = placed.GetComponentsInChildren<SeatAnchor>(true);
            return seatIndex < seats.Length ? seats[seatIndex] : null;
        }

        public static bool IsSenderHomeOwner(ulong clientId)
        {
            // The first avatar owned by the client decides. A client with no avatar is never an
            // owner.
            IReadOnlyList<PlayerAvatar> avatars = PlayerAvatar.All;
            for (int i = 0; i < avatars.Count; i++)
            {
                PlayerAvatar avatar = avatars[i];
                if (avatar != null && avatar.OwnerClientId == clientId)
                {
                    return avatar.IsHomeOwner.Value;
                }
            }
            return false;
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void EditResultRpc(bool ok, string reason, RpcParams rpcParams)
        {
            // Runs on the targeted client and passes the result to LocalEditResult listeners.
            if (LocalEditResult != null)
            {
                LocalEditResult(this, ok, reason);
            }
        }
    }
}
