// Stand-in for Netcode for GameObjects: NetworkManager, loopback in one process (shared/DESIGN.md). StartServer listens
// on its UnityTransport's port; StartClient connects, at the next frame, to a listening server in this process whose
// port matches (address loopback or the server's own); with no server there it fails after a second with an empty
// DisconnectReason. Approval runs the server's ConnectionApprovalCallback with the client's ConnectionData (Pending is
// polled once a frame); refused, the client gets the response's Reason as DisconnectReason and its disconnect
// callback. Server id 0, clients 1, 2, ... in order. Shutdown takes effect at once (ShutdownInProgress stays false).
//
// Stand-in API for the Player, drivers and tests (sides: see Sides.cs):
//   NetworkManager.NewSide()  scope: objects made inside, the NetworkManager among them, form a side of their own, not
//                             the default (the server's scene, or a second client acting as another player).
//   NetworkManager.As(m)      scope: code inside runs as m's side (Singleton = m; a client sends RPCs as m).
// The first NetworkManager made outside NewSide is the local client: RPC bodies for a client run here only for it, and
// only it sees spawned objects (OnNetworkSpawn again as that client when it joins). RPCs and connections are pumped at
// Engine.EarlyUpdate: an RPC sent in one frame runs in the next.
using System;
using System.Collections.Generic;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress => false;
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;

        internal readonly SceneSide side;
        internal NetworkManager connectedServer;                 // a client's server
        internal readonly NetworkSpawnManager spawnManager = new NetworkSpawnManager();
        internal readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        internal readonly List<ulong> clientIds = new List<ulong>();
        ulong nextClientId = 1, nextObjectId = 1;
        double startedAt;
        float connectStartedAt;
        ConnectionApprovalResponse pendingApproval;
        ulong pendingId;

        static readonly List<NetworkManager> all = new List<NetworkManager>();

        public NetworkManager()
        {
            Loopback.Init();
            if (netSide is SceneSide s && (s.manager == null || !s.manager)) s.manager = this;
            else netSide = new SceneSide { manager = this };
            side = (SceneSide)netSide;
            all.Add(this);
        }

        /// <summary>The manager of the side whose code is running (the client's scene by default).</summary>
        public static NetworkManager Singleton => NetSide.Current.Manager;

        public static IDisposable NewSide() => NetSide.Enter(new SceneSide());
        public static IDisposable As(NetworkManager manager) => NetSide.Enter(manager.side);

        public NetworkSpawnManager SpawnManager => !IsServer && connectedServer != null ? connectedServer.spawnManager : spawnManager;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients
        {
            get { if (!IsServer) throw new NotServerException("ConnectedClients should only be accessed on server."); return clients; }
        }

        public NetworkTime ServerTime
        {
            get
            {
                var server = IsServer ? this : connectedServer;
                return server != null && server.IsListening ? new NetworkTime(Time.realtimeSinceStartupAsDouble - server.startedAt) : default;
            }
        }

        // ---------------------------------------------------------------- start

        public bool StartServer()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] Cannot start server while an instance is already running"); return false; }
            var transport = Transport;
            if (transport == null) { Debug.LogError("[Netcode] No transport has been selected!"); return false; }
            foreach (var other in all)
                if (other != this && other && other.IsServer && other.Transport.ConnectionData.Port == transport.ConnectionData.Port)
                {
                    Debug.LogError("[Netcode] Server failed to bind: port " + transport.ConnectionData.Port + " is in use");
                    return false;
                }
            IsServer = IsListening = true;
            LocalClientId = ServerClientId;
            DisconnectReason = string.Empty;
            startedAt = Time.realtimeSinceStartupAsDouble;
            using (NetSide.Enter(new FixedSide(this, null)))
                foreach (var obj in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                    if (obj.netSide == side && !obj.IsSpawned) { obj.IsSceneObject = true; obj.SpawnInternal(this, ServerClientId, false); }
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] Cannot start client while an instance is already running"); return false; }
            if (Transport == null) { Debug.LogError("[Netcode] No transport has been selected!"); return false; }
            IsClient = IsListening = true;
            IsConnectedClient = false;
            LocalClientId = 0;
            DisconnectReason = string.Empty;
            pendingApproval = null;
            connectStartedAt = Time.realtimeSinceStartup;
            return true;
        }

        internal UnityTransport Transport => NetworkConfig.NetworkTransport as UnityTransport ?? GetComponent<UnityTransport>();

        // ---------------------------------------------------------------- connecting (pumped each frame)

        /// <summary>A started client that is not connected yet: find its server, run approval, or give up after a second.</summary>
        void PumpConnect()
        {
            if (pendingApproval != null)
            {
                if (pendingApproval.Pending) return;
                Decide(connectedServer, pendingId, pendingApproval);
                return;
            }
            var server = FindServer(Transport.ConnectionData);
            if (server == null)
            {
                if (Time.realtimeSinceStartup - connectStartedAt >= 1f) Drop(null, string.Empty, false);
                return;
            }
            ulong id = server.nextClientId++;
            var response = server.Approve(id, NetworkConfig.ConnectionData);
            if (response == null) { Drop(null, string.Empty, false); return; }
            connectedServer = server;
            if (response.Pending) { pendingApproval = response; pendingId = id; return; }
            Decide(server, id, response);
        }

        void Decide(NetworkManager server, ulong id, ConnectionApprovalResponse response)
        {
            pendingApproval = null;
            connectedServer = null;
            if (!server || !server.IsServer) { Drop(null, string.Empty, false); return; }
            if (!response.Approved) { Drop(null, response.Reason ?? string.Empty, false); return; }
            server.Accept(this, id, response);
        }

        static NetworkManager FindServer(UnityTransport.ConnectionAddressData to)
        {
            foreach (var m in all)
            {
                if (!m || !m.IsServer || m.Transport == null) continue;
                var at = m.Transport.ConnectionData;
                if (at.Port != to.Port) continue;
                string a = to.Address ?? string.Empty;
                if (a == "localhost" || a == "::1" || a.StartsWith("127.") || a == at.Address || a == at.ServerListenAddress) return m;
            }
            return null;
        }

        /// <summary>Server: runs approval for a joining client (null: refused without a reason).</summary>
        ConnectionApprovalResponse Approve(ulong id, byte[] payload)
        {
            if (!NetworkConfig.ConnectionApproval) return new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (ConnectionApprovalCallback == null) { Debug.LogError("[Netcode] No ConnectionApproval callback defined. Connection approval will timeout"); return null; }
            var response = new ConnectionApprovalResponse();
            using (As(this)) ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload }, response);
            return response;
        }

        /// <summary>Server: the client is in. A local client first sees what is already spawned, then its player spawns.</summary>
        void Accept(NetworkManager client, ulong id, ConnectionApprovalResponse response)
        {
            clients[id] = new NetworkClient();
            clientIds.Add(id);
            client.IsConnectedClient = true;
            client.LocalClientId = id;
            client.connectedServer = this;
            if (Loopback.LocalClientOf(this) == client)
                foreach (var obj in spawnManager.Ordered())
                    if (obj.viewer == null) obj.ShowTo(client);
            if (response.CreatePlayerObject)
            {
                if (NetworkConfig.PlayerPrefab == null) Debug.LogError("[Netcode] CreatePlayerObject is set but NetworkConfig.PlayerPrefab is null");
                else
                    using (NetSide.Enter(new FixedSide(this, null)))
                    {
                        var go = Instantiate(NetworkConfig.PlayerPrefab);
                        var obj = go.GetComponent<NetworkObject>();
                        if (obj == null) Debug.LogError("[Netcode] The player prefab has no NetworkObject");
                        else obj.SpawnAsPlayerObject(id);
                    }
            }
            using (As(this)) OnClientConnectedCallback?.Invoke(id);
            using (As(client)) client.OnClientConnectedCallback?.Invoke(id);
        }

        // ---------------------------------------------------------------- leaving

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            if (IsServer)
            {
                foreach (var m in all.ToArray())
                    if (m != this && m && m.connectedServer == this) m.Drop(this, string.Empty, false);
                foreach (var obj in spawnManager.Ordered()) obj.DespawnInternal(!obj.IsSceneObject);
                clients.Clear();
                clientIds.Clear();
                IsServer = IsListening = false;
            }
            else Drop(connectedServer, string.Empty, true);
        }

        /// <summary>A client leaves its server: the server despawns what it owned, then the client stops seeing the rest.</summary>
        void Drop(NetworkManager server, string reason, bool serverCallback)
        {
            bool wasConnected = IsConnectedClient && server != null;
            ulong id = LocalClientId;
            if (wasConnected)
            {
                server.clients.Remove(id);
                server.clientIds.Remove(id);
                // The server despawns what it owned first, so that its handlers see the server's registries whole (the
                // statics both sides share here); then the client stops seeing the rest, which stays the server's.
                foreach (var obj in server.spawnManager.Ordered())
                    if (obj.OwnerClientId == id) using (NetSide.Enter(new FixedSide(server, null))) obj.Despawn(true);
                foreach (var obj in server.spawnManager.Ordered())
                    if (obj.viewer == this) obj.HideFrom(this);
            }
            IsClient = IsListening = IsConnectedClient = false;
            connectedServer = null;
            pendingApproval = null;
            DisconnectReason = reason;
            if (wasConnected && serverCallback) using (As(server)) server.OnClientDisconnectCallback?.Invoke(id);
            using (As(this)) OnClientDisconnectCallback?.Invoke(id);
        }

        void OnDestroy()
        {
            Shutdown();
            all.Remove(this);
        }

        internal ulong NextObjectId() => nextObjectId++;

        // ---------------------------------------------------------------- the loop's pump

        internal static void PumpAll()
        {
            foreach (var m in all.ToArray())
                if (m && m.IsClient && !m.IsConnectedClient && m.IsListening)
                {
                    try { m.PumpConnect(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        internal static void ResetAll()
        {
            foreach (var m in all.ToArray()) if (m && m.IsListening && !m.IsServer) m.Shutdown();
            foreach (var m in all.ToArray()) if (m && m.IsListening) m.Shutdown();
            all.Clear();
        }
    }

    public partial class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public partial class NetworkClient
    {
        public NetworkObject PlayerObject { get; internal set; }
    }

    public partial class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        internal List<NetworkObject> Ordered()
        {
            var list = new List<NetworkObject>(SpawnedObjects.Values);
            list.Sort((a, b) => a.NetworkObjectId.CompareTo(b.NetworkObjectId));
            return list;
        }
    }

    public partial struct NetworkTime
    {
        public double Time { get; }
        internal NetworkTime(double time) { Time = time; }
    }

    public partial struct ConnectionApprovalRequest
    {
        public byte[] Payload;
    }

    public partial class ConnectionApprovalResponse
    {
        public bool Approved;
        public bool CreatePlayerObject;
        public string Reason;
    }

    public partial class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }

    /// <summary>Stand-in plumbing: the local client, and the frame pump (connections, then RPCs sent in earlier frames).</summary>
    internal static class Loopback
    {
        static bool hooked;

        internal static void Init()
        {
            if (hooked) return;
            hooked = true;
            Engine.EarlyUpdate += () => { NetworkManager.PumpAll(); Rpcs.Deliver(); };
            Engine.Resetting += () => { NetworkManager.ResetAll(); Rpcs.Clear(); NetSide.Reset(); };
        }

        /// <summary>The local client (the default side's manager) when it is connected to this server.</summary>
        internal static NetworkManager LocalClientOf(NetworkManager server)
        {
            if (server == null) return null;
            var m = NetSide.Default.manager;
            return m != null && m.IsConnectedClient && m.connectedServer == server ? m : null;
        }
    }
}
