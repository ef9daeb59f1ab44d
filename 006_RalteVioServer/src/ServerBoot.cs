using System;
using System.Collections;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Net.Apartment;
using RalteVio.Net.Interactables;
using RalteVio.Net.Lighting;
using RalteVio.Shared;
using RalteVio.Shared.Apartment;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace RalteVio.Server
{
    /// <summary>
    /// Запуск выделенного сервера, как ClientBoot у клиента: в сцене NetworkManager с UnityTransport (и префабом
    /// игрока) и этот компонент. Он строит квартиру и сетевые объекты дома, слушает порт из LaunchOptions, пускает
    /// игроков по билетам учётного сервиса, ставит аватары, держит дом (мебель, хозяин) и отмечается в сервисе.
    /// </summary>
    public sealed class ServerBoot : MonoBehaviour
    {
        public static ServerBoot Instance { get; private set; }

        public LaunchOptions Options { get; private set; }
        public string ServerId { get; private set; }
        public string PublicAddress { get; private set; }
        /// <summary>The account service; null without one (dev: joins without a ticket, the first one owns the home).</summary>
        public ServerBackend Backend { get; private set; }
        /// <summary>The home this server holds: bound by the first redeemed ticket, released when everyone has left.</summary>
        public string HomeId { get; private set; }
        public HomeFurniture Furniture { get; private set; }

        private NetworkManager manager;
        /// <summary>Approved clients by client id: who they are, from their ticket (dev: from the payload).</summary>
        private readonly Dictionary<ulong, TicketRedeemResponse> sessions = new Dictionary<ulong, TicketRedeemResponse>();
        private int pending;
        private bool homeLoading;
        /// <summary>When the owner left while guests stayed (realtime); -1 while she is in or nobody waits.</summary>
        private float ownerLeftAt = -1f;

        private void Start()
        {
            Instance = this;
            Options = LaunchOptions.Parse(Environment.GetCommandLineArgs(), null);
            foreach (var warning in Options.Warnings) Debug.LogWarning("[CozyServer] " + warning);
            string backendUrl = Options.HasBackend ? Options.BackendUrl : Environment.GetEnvironmentVariable(CozyConstants.BackendUrlEnv);
            PublicAddress = Options.PublicAddress ?? Environment.GetEnvironmentVariable(CozyConstants.PublicAddressEnv) ?? "127.0.0.1";
            ServerId = Options.ServerId ?? "server-" + Options.ListenPort;
            if (!string.IsNullOrWhiteSpace(backendUrl)) Backend = new ServerBackend(backendUrl, Environment.GetEnvironmentVariable(CozyConstants.ServerKeyEnv));

            // The apartment and the home's network singletons stay with this object (spawned with the server's scene
            // objects when it starts listening); a builder the scene already has is used as it is.
            var builder = ApartmentBuilder.Instance != null ? ApartmentBuilder.Instance : Child("Apartment").AddComponent<ApartmentBuilder>();
            builder.ClientUseTemplate(ApartmentTemplate.DefaultId);
            var home = Child("Home");
            home.AddComponent<NetworkObject>();
            home.AddComponent<ApartmentNet>();
            home.AddComponent<InteractablesNet>();
            home.AddComponent<HomeTimeOfDay>();

            PlayerAvatar.ServerAvatarSpawned += OnAvatarSpawned;
            PlayerAvatar.ServerAvatarDespawned += OnAvatarDespawned;
            DurakTable.ServerUserIdOf = UserIdOf;
            DurakTable.ServerHomeIdOf = () => HomeId;
            Furniture = new HomeFurniture(this);

            manager = GetComponent<NetworkManager>();
            var transport = GetComponent<UnityTransport>();
            transport.SetConnectionData(PublicAddress, (ushort)Options.ListenPort, "0.0.0.0");
            manager.NetworkConfig.NetworkTransport = transport;
            manager.NetworkConfig.ConnectionApproval = true;
            manager.ConnectionApprovalCallback = Approve;
            if (!manager.StartServer())
            {
                Debug.LogError("[CozyServer] не удалось занять порт " + Options.ListenPort);
                if (Application.isBatchMode) Application.Quit(1);
                return;
            }
            Debug.Log("[CozyServer] listening on " + PublicAddress + ":" + Options.ListenPort + " capacity=" + Options.Capacity
                + " server=" + ServerId + " backend=" + (Backend != null ? Backend.Root : "- (dev: вход без билета)"));
            if (Backend != null) StartCoroutine(Heartbeat());
        }

        private GameObject Child(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go;
        }

        private void OnDestroy()
        {
            PlayerAvatar.ServerAvatarSpawned -= OnAvatarSpawned;
            PlayerAvatar.ServerAvatarDespawned -= OnAvatarDespawned;
            Furniture?.Detach();
            if (Instance != this) return;
            Instance = null;
            DurakTable.ServerUserIdOf = null;
            DurakTable.ServerHomeIdOf = null;
        }

        private void Update()
        {
            // Taps, flushes and lamps of newly spawned furniture get their interactables (on every peer; the
            // peers of this process share the spawned objects).
            FurnitureInteractables.Tick();
            // The owner not back within the chat's return window: the guests are sent away; the last one's leave releases the home.
            if (ownerLeftAt >= 0f && Time.realtimeSinceStartup - ownerLeftAt > ChatServer.ReturnWindowSeconds)
            {
                ownerLeftAt = -1f;
                Debug.Log("[CozyServer] owner not back: guests sent home");
                foreach (ulong other in new List<ulong>(manager.ConnectedClients.Keys)) manager.DisconnectClient(other, DenyReasons.HostLeft);
            }
        }

        /// <summary>A server that stops tells its players why (server_restarting) before it shuts down.</summary>
        private void OnApplicationQuit()
        {
            if (manager == null || !manager.IsServer) return;
            foreach (ulong id in new List<ulong>(manager.ConnectedClients.Keys)) manager.DisconnectClient(id, DenyReasons.ServerRestarting);
        }

        public string UserIdOf(ulong clientId) => sessions.TryGetValue(clientId, out var s) ? s.UserId : null;

        /// <summary>Whether the home's owner is in (approved and not gone).</summary>
        private bool OwnerPresent()
        {
            foreach (var session in sessions.Values) if (session.Role == Roles.Owner) return true;
            return false;
        }

        // ---------------------------------------------------------------- joining

        private void Approve(ConnectionApprovalRequest request, ConnectionApprovalResponse response)
        {
            ulong id = request.ClientNetworkId;
            var payload = ConnectionPayload.FromBytes(request.Payload);
            response.CreatePlayerObject = true;
            string refusal = ServerApproval.Check(payload, manager.ConnectedClients.Count + pending, Options.Capacity, Backend != null);
            if (refusal != null || Backend == null)
            {
                Decide(id, response, refusal == null ? new TicketRedeemResponse { DisplayName = payload.DisplayName, Role = OwnerPresent() ? Roles.Guest : Roles.Owner } : null, refusal);
                return;
            }
            response.Pending = true;
            pending++;
            StartCoroutine(Redeem(id, payload.Ticket, response));
        }

        private IEnumerator Redeem(ulong id, string ticketText, ConnectionApprovalResponse response)
        {
            HttpResult result = null;
            TicketRedeemResponse ticket = null;
            yield return Backend.Call<TicketRedeemResponse>("POST", ServerBackend.RedeemPath,
                new TicketRedeemRequest { Ticket = ticketText, ServerId = ServerId }, (r, t) => { result = r; ticket = t; });
            // The first ticket binds the home: others wait for its layout, then must name the same home.
            while (homeLoading) yield return null;
            string refusal = ServerApproval.Redeemed(result, ticket, HomeId, OwnerPresent());
            if (refusal == null && HomeId == null)
            {
                homeLoading = true;
                bool loaded = false;
                yield return Furniture.Load(ticket.HomeId, ok => loaded = ok);
                homeLoading = false;
                if (loaded) HomeId = ticket.HomeId;
                else refusal = DenyReasons.BackendUnavailable;
            }
            Decide(id, response, refusal == null ? ticket : null, refusal);
            pending--;   // after: the leave of a session it replaces must not release the home
        }

        private void Decide(ulong id, ConnectionApprovalResponse response, TicketRedeemResponse session, string refusal)
        {
            response.Approved = refusal == null;
            response.Reason = refusal;
            response.Pending = false;
            if (refusal != null)
            {
                Debug.Log("[CozyServer] refused client " + id + ": " + refusal);
                return;
            }
            Debug.Log("[CozyServer] approved client " + id + " name=" + session.DisplayName + " role=" + session.Role
                + (session.UserId != null ? " user=" + session.UserId + " home=" + session.HomeId : " (dev)"));
            sessions[id] = session;
            if (session.Role == Roles.Owner) ownerLeftAt = -1f;   // back within the window: the guests stay
            // One game session per account: the same user's earlier connection is closed.
            foreach (var other in new List<KeyValuePair<ulong, TicketRedeemResponse>>(sessions))
                if (other.Key != id && session.UserId != null && other.Value.UserId == session.UserId)
                    manager.DisconnectClient(other.Key, DenyReasons.SessionReplaced);
        }

        private void OnAvatarSpawned(PlayerAvatar avatar)
        {
            if (!sessions.TryGetValue(avatar.OwnerClientId, out var session)) return;
            Vector3 feet = SpawnPlacement.FindFree((int)avatar.OwnerClientId, avatar, out Quaternion facing);
            avatar.ServerTeleport(feet, facing);
            avatar.ServerApplySession(session.DisplayName, AppearanceState.FromDto(session.Appearance), session.Role == Roles.Owner);
        }

        /// <summary>
        /// The owner leaving (a leave and a lost connection look the same here) keeps the guests for her return within
        /// ChatServer.ReturnWindowSeconds; Update sends them away after it (host_left). Once nobody is left the home is
        /// released to the account service and its furniture, chat and time of day go with it.
        /// </summary>
        private void OnAvatarDespawned(PlayerAvatar avatar)
        {
            ulong id = avatar.OwnerClientId;
            sessions.Remove(id);
            Debug.Log("[CozyServer] client " + id + " left" + (avatar.IsHomeOwner.Value ? " (owner)" : ""));
            if (manager == null || !manager.IsServer) return;
            if (avatar.IsHomeOwner.Value && !OwnerPresent()) ownerLeftAt = Time.realtimeSinceStartup;
            if (manager.ConnectedClients.Count > 0 || pending > 0 || HomeId == null) return;
            string home = HomeId;
            HomeId = null;
            ownerLeftAt = -1f;
            Furniture.Clear();
            HomeTimeOfDay.Instance.Mode.Value = TimeOfDayMath.Auto;
            ChatServer.ResetState();
            Debug.Log("[CozyServer] home " + home + " released");
            StartCoroutine(Backend.Call<object>("POST", ServerBackend.HomePath(home, "release"), new HomeReleaseRequest { ServerId = ServerId },
                (r, _) => { if (!r.Ok) Debug.LogWarning("[CozyServer] backend: release " + home + " failed: " + r.ErrorCode); }));
        }

        // ---------------------------------------------------------------- account service

        /// <summary>Registers, then heartbeats every HeartbeatIntervalSeconds; a service that forgot us gets a new registration.</summary>
        private IEnumerator Heartbeat()
        {
            bool registered = false, quiet = false;
            string failure = null;
            while (true)
            {
                var body = new ServerRegisterRequest { ServerId = ServerId, Address = PublicAddress, Port = Options.ListenPort, Capacity = Options.Capacity, HomeId = HomeId };
                HttpResult result = null;
                yield return Backend.Call<object>("POST", registered ? ServerBackend.HeartbeatPath : ServerBackend.RegisterPath, body, (r, _) => result = r);
                if (result.Ok)
                {
                    // The registration and the first good heartbeat after it (or after a failure) are logged.
                    if (!registered) Debug.Log("[CozyServer] backend: registered at " + Backend.Root + " as " + ServerId);
                    else if (!quiet) Debug.Log("[CozyServer] backend: heartbeat ok");
                    quiet = registered;
                    registered = true;
                    failure = null;
                }
                else
                {
                    string what = result.ErrorCode + (result.ErrorMessage != null ? " (" + result.ErrorMessage + ")" : "");
                    if (what != failure) Debug.LogWarning("[CozyServer] backend: " + (registered ? "heartbeat" : "register") + " failed: " + what);
                    failure = what;
                    quiet = false;
                    if (result.Status == 404) registered = false;
                }
                yield return new WaitForSecondsRealtime(CozyConstants.HeartbeatIntervalSeconds);
            }
        }

        /// <summary>Reports a finished match; done(ok, the match id or the error). Without a service: done(true, "dev").</summary>
        public void ReportMatch(MatchRequest request, Action<bool, string> done)
        {
            if (Backend == null)
            {
                Debug.Log("[CozyServer] match (dev): " + CozyJson.Serialize(request));
                done(true, "dev");
                return;
            }
            StartCoroutine(Backend.Call<MatchResponse>("POST", ServerBackend.MatchesPath, request, (r, reply) =>
            {
                if (reply != null) Debug.Log("[CozyServer] match reported: " + reply.MatchId);
                else Debug.LogWarning("[CozyServer] match report failed: " + r.ErrorCode);
                done(reply != null, reply != null ? reply.MatchId : r.ErrorMessage ?? r.ErrorCode);
            }));
        }
    }
}
