using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Net
{
    /// <summary>
    /// Место, куда можно сесть.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SeatAnchor : NetworkBehaviour
    {
        private static readonly List<SeatAnchor> all = new List<SeatAnchor>();

        public static IReadOnlyList<SeatAnchor> All => all;

        [SerializeField]
        private int seatId = 1;

        [SerializeField]
        private Transform sitPoint;

        [SerializeField]
        private Transform exitPoint;

        [SerializeField]
        private SeatKind kind;

        public NetworkVariable<bool> Occupied = new NetworkVariable<bool>();

        private ulong occupant;
        private bool hasOccupant;

        /// <summary>
        /// Id, выдаваемый при спавне сиденью, которое лежит внутри сетевого предмета;
        /// 0 — используется <c>seatId</c>.
        /// </summary>
        private int runtimeId;

        public int Id => runtimeId != 0 ? runtimeId : seatId;

        public Vector3 SitPosition => sitPoint != null ? sitPoint.position : transform.position;
        public Quaternion SitRotation => sitPoint != null ? sitPoint.rotation : transform.rotation;

        /// <summary>Место, на котором лежат.</summary>
        public bool IsLie => kind == SeatKind.Lie;

        /// <summary>Куда выйти с места. Если не задано, чуть впереди.</summary>
        public Vector3 ExitPosition => exitPoint != null ? exitPoint.position : transform.position + transform.forward * 0.8f;

        public void Configure(int id, Transform sit, Transform exit)
        {
            seatId = id;
            sitPoint = sit;
            exitPoint = exit;
        }

        /// <summary>Настройка id, точки сиденья, выхода и вида места.</summary>
        public void Configure(int id, Transform sit, Transform exit, SeatKind seatKind)
        {
            Configure(id, sit, exit);
            kind = seatKind;
        }

        public SeatKind Kind => kind;

        /// <summary>Свободно ли место прямо сейчас. Решает только сервер.</summary>
        public bool ServerIsFree => !hasOccupant;

        public static SeatAnchor Find(int id)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].Id == id)
                {
                    return all[i];
                }
            }
            return null;
        }

        public override void OnNetworkSpawn()
        {
            if (NetworkObject != null && NetworkObject.gameObject != gameObject)
            {
                int index = System.Array.IndexOf(NetworkObject.GetComponentsInChildren<SeatAnchor>(true), this);
                // Seats nested under a network object get an id unique per object: for example,
                // object id 7, index 2 gives 100000 + 7000 + 2 = 107002. Holds for up to 1000 seats
                // per object; ids repeat once object ids differ by a multiple of 200000.
                runtimeId = 100000 + (int)(NetworkObjectId % 200000UL) * 1000 + Mathf.Max(0, index);
            }
            if (!all.Contains(this))
            {
                all.Add(this);
            }
            // Only the server resets occupancy on spawn; clients take Occupied from the network
            // variable.
            if (IsServer)
            {
                hasOccupant = false;
                Occupied.Value = false;
            }
        }

        public override void OnNetworkDespawn()
        {
            all.Remove(this);
            // Local record is cleared, but Occupied is left to the despawn.
            hasOccupant = false;
        }

        /// <summary>Занять место за клиентом. Только сервер.</summary>
        public bool ServerOccupy(ulong clientId)
        {
            // A seat already taken is never reassigned, even to the same client.
            if (!IsServer || hasOccupant)
            {
                return false;
            }
            occupant = clientId;
            hasOccupant = true;
            Occupied.Value = true;
            return true;
        }

        public void ServerRelease(ulong clientId)
        {
            // Only the current occupant can free the seat; other clients' releases are ignored.
            if (!IsServer || !hasOccupant || occupant != clientId)
            {
                return;
            }
            hasOccupant = false;
            Occupied.Value = false;
        }
    }
}
