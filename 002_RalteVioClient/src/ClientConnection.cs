/*
 * Wraps the scene's NetworkManager for a client session. Connect configures UnityTransport, packs
 * a ConnectionPayload into the approval data, starts the client and sets State to Connecting.
 * Netcode callbacks, hooked lazily to whichever manager is current, move State to Connected or
 * through HandleDisconnect to Disconnected. Update adds two polling checks for cases where those
 * callbacks never arrive. HandleDisconnect acts once per session: it records the reason code,
 * whether the user left and whether the session had connected, then raises Disconnected with a
 * Russian message.
 */
using System;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace RalteVio.Client
{
    public sealed class ClientConnection : MonoBehaviour
    {
        /// <summary>
        /// Manager whose callbacks are currently hooked. It is compared every frame so a
        /// replacement NetworkManager gets hooked again.
        /// </summary>
        private NetworkManager subscribed;
        /// <summary>
        /// Set by Leave and cleared by Connect. It chooses the message and the value of
        /// LastWasUserLeave.
        /// </summary>
        private bool userRequestedLeave;
        /// <summary>
        /// Real time at which StartClient succeeded; the Connecting timeout in Update measures from
        /// here.
        /// </summary>
        private float connectStartedAt;

        public ClientConnectionState State { get; private set; }
        public string LastAddress { get; private set; }

        // Причина последнего обрыва: State ниже перезаписывается, поэтому сохраняем отдельно.
        public string LastReasonCode { get; private set; }
        public bool LastWasUserLeave { get; private set; }
        public bool LastWasConnected { get; private set; }

        public event Action Connected;
        public event Action<string> Disconnected;

        /// <summary>
        /// Prefers the singleton and otherwise searches the scene, so the result can be null.
        /// </summary>
        private NetworkManager Manager => NetworkManager.Singleton != null ? NetworkManager.Singleton : FindAnyObjectByType<NetworkManager>();

        private void Update()
        {
            EnsureSubscribed();
            var manager = Manager;
            // Доменные перезагрузки и дефекты перезапуска могут потерять callback Netcode.
            // Сбрасываем состояние клиента только после полного закрытия транспорта.
            if (State == ClientConnectionState.Connected && manager != null &&
                !manager.IsServer && !manager.IsConnectedClient && !manager.ShutdownInProgress)
            {
                // State says Connected, but the manager is neither a connected client nor shutting
                // down. This is handled as a drop whose callback never arrived.
                HandleDisconnect(manager.DisconnectReason);
            }
            // Дефекты рестарта транспорта могут не дать ни успеха входа, ни причины отказа.
            if (State == ClientConnectionState.Connecting && manager != null
                && !manager.IsListening && !manager.ShutdownInProgress
                && Time.realtimeSinceStartup - connectStartedAt > 1f)
            {
                // Still Connecting more than one second after StartClient, with the manager not
                // listening and no shutdown running. This is handled as a failed attempt.
                HandleDisconnect(manager.DisconnectReason);
            }
        }

        private void EnsureSubscribed()
        {
            var manager = Manager;
            // Does nothing when already hooked to this manager; otherwise the old hooks are
            // removed first.
            if (manager == null || manager == subscribed) return;
            Unsubscribe();
            manager.OnClientConnectedCallback += OnClientConnected;
            manager.OnClientDisconnectCallback += OnClientDisconnected;
            subscribed = manager;
        }

        private void Unsubscribe()
        {
            if (subscribed == null) return;
            subscribed.OnClientConnectedCallback -= OnClientConnected;
            subscribed.OnClientDisconnectCallback -= OnClientDisconnected;
            subscribed = null;
        }

        private void OnDestroy() { Unsubscribe(); }

        public bool Connect(string address, int port, string ticket, string displayName, out string error)
        {
            error = null;
            var manager = Manager;
            if (manager == null) { error = "В сцене нет NetworkManager."; return false; }
            // A manager that is still listening or shutting down cannot start a new client, so the
            // call fails with a retry message.
            if (manager.IsListening || manager.ShutdownInProgress)
            {
                error = "Соединение ещё закрывается, попробуйте через секунду.";
                return false;
            }

            var transport = manager.NetworkConfig.NetworkTransport as UnityTransport;
            if (transport == null) transport = manager.GetComponent<UnityTransport>();
            if (transport == null) { error = "На NetworkManager нет UnityTransport."; return false; }

            string host;
            int parsedPort;
            // Address and port are joined and parsed again, so both go through the shared endpoint
            // parser with the default port as fallback.
            if (!LaunchOptions.TryParseEndpoint(address + ":" + port, CozyConstants.DefaultPort, out host, out parsedPort))
            {
                error = "Неверный адрес сервера.";
                return false;
            }

            EnsureSubscribed();
            transport.SetConnectionData(host, (ushort)parsedPort, listenAddress: null);
            transport.MaxPacketQueueSize = 512;
            var payload = new ConnectionPayload
            {
                Ticket = ticket, ClientVersion = "0.1.0", DisplayName = displayName
            };
            // The payload bytes go into ConnectionData and approval is enabled, so the server
            // receives the ticket and display name with the connection request.
            manager.NetworkConfig.ConnectionData = payload.ToBytes();
            userRequestedLeave = false;
            LastAddress = host + ":" + parsedPort;
            manager.NetworkConfig.ConnectionApproval = true;
            // State becomes Connecting only after StartClient succeeds. A failed start leaves
            // State unchanged.
            if (!manager.StartClient()) { error = "Не удалось запустить клиент."; return false; }
            State = ClientConnectionState.Connecting;
            connectStartedAt = Time.realtimeSinceStartup;
            Debug.Log("[Cozy] connecting to " + LastAddress + (ticket != null ? " (ticket)" : " (dev)"));
            return true;
        }

        // Обрыв как при потере связи: без пометки о выходе пользователя.
        public void SimulateConnectionLoss()
        {
            var manager = Manager;
            // Shuts down without setting userRequestedLeave, so the resulting disconnect is
            // reported as a lost connection.
            if (manager != null && manager.IsListening) manager.Shutdown(discardMessageQueue: false);
        }

        public void Leave()
        {
            var manager = Manager;
            userRequestedLeave = true;
            if (manager != null && manager.IsListening) manager.Shutdown(discardMessageQueue: false);
            // HandleDisconnect is called directly instead of waiting for a callback. A later
            // callback for the same session stops at the Disconnected guard.
            HandleDisconnect("Вы вышли.");
        }

        private void OnClientConnected(ulong clientId)
        {
            var manager = Manager;
            // Ignored when running as server, and for connect events about other clients.
            if (manager == null || manager.IsServer) return;
            if (clientId != manager.LocalClientId) return;
            State = ClientConnectionState.Connected;
            Debug.Log("[Cozy] connected as client " + clientId);
            if (Connected != null) Connected();
        }

        private void OnClientDisconnected(ulong clientId)
        {
            var manager = Manager;
            if (manager == null || manager.IsServer) return;
            // Only the local client id or the server id is handled, so other players leaving are
            // ignored.
            if (clientId != manager.LocalClientId && clientId != NetworkManager.ServerClientId) return;
            HandleDisconnect(manager.DisconnectReason);
        }

        private void HandleDisconnect(string reason)
        {
            // This guard means the callback and both polls in Update report a given drop only
            // once.
            if (State == ClientConnectionState.Disconnected) return;
            LastWasConnected = State == ClientConnectionState.Connected;
            // Only reasons that DenyReasons recognises are kept; any other reason is stored as an
            // empty string.
            LastReasonCode = DenyReasons.IsKnown(reason) ? reason : string.Empty;
            LastWasUserLeave = userRequestedLeave;
            State = ClientConnectionState.Disconnected;
            string message;
            if (userRequestedLeave) message = "Вы вышли.";
            else if (DenyReasons.IsKnown(reason)) message = DenyReasons.ToRussian(reason);
            else message = "Связь с сервером потеряна.";
            Debug.Log("[Cozy] disconnected: " + (string.IsNullOrEmpty(reason) ? "-" : reason));
            if (Disconnected != null) Disconnected(message);
        }
    }
}
