using Unity.Netcode;
using UnityEngine;
using RalteVio.Shared;

namespace RalteVio.Net.Lighting
{
    /// <summary>
    /// Режим времени суток дома, общий для всех гостей. Выбирает хозяин; в режиме «авто» каждый
    /// клиент следует своим часам (DayNightLighting), иначе фазу ведёт этот компонент.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HomeTimeOfDay : NetworkBehaviour
    {
        /// <summary>Seconds for a full day↔evening swing after the owner switches the mode.</summary>
        public const float SwingSeconds = 15f;

        /// <summary>
        /// Awake claims this only when empty; OnNetworkSpawn overwrites it, so the spawned instance
        /// wins.
        /// </summary>
        public static HomeTimeOfDay Instance { get; private set; }

        /// <summary>
        /// True while a spawned home holds a fixed mode: the phase then follows the home, not the
        /// machine clock.
        /// </summary>
        public static bool ClientDriven =>
            Instance != null && Instance.IsSpawned && Instance.Mode.Value != TimeOfDayMath.Auto;

        public NetworkVariable<int> Mode = new NetworkVariable<int>(TimeOfDayMath.Auto, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;
        }

        /// <summary>Asks the server for a mode; only the home owner's request is taken.</summary>
        public void RequestMode(int mode)
        {
            RequestModeRpc(mode);
        }

        [Rpc(SendTo.Server)]
        private void RequestModeRpc(int mode, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (!PlacedFurniture.IsSenderHomeOwner(sender))
            {
                var all = PlayerAvatar.All;
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null && all[i].OwnerClientId == sender) { all[i].ServerDenyOwner("time", "not_owner"); break; }
                return;
            }
            if (mode < TimeOfDayMath.Auto || mode > TimeOfDayMath.Evening) return;
            if (Mode.Value != mode) Mode.Value = mode;
            Debug.Log("[CozyServer] daynight: mode " + TimeOfDayMath.ModeLabel(mode) + " client=" + sender);
        }

        private void Update()
        {
            // Lighting is a client matter; in auto mode DayNightLighting moves the phase instead.
            if (!IsSpawned || !IsClient || !ClientDriven) return;
            float target = TimeOfDayMath.ModePhase(Mode.Value);
            if (!Mathf.Approximately(CozyTime.Phase, target))
                CozyTime.Set(TimeOfDayMath.Step(CozyTime.Phase, target, Time.unscaledDeltaTime, SwingSeconds));
        }
    }
}
