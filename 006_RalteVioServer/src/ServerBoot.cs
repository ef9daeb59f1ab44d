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
        }

        public string UserIdOf(ulong clientId) => sessions.TryGetValue(clientId, out var s) ? s.UserId : null;

        // ---------------------------------------------------------------- joining

        private void Approve(ConnectionApprovalRequest request, ConnectionApprovalResponse response)
        {
            ulong id = request.ClientNetworkId;
            var payload = ConnectionPayload.FromBytes(request.Payload);
            response.CreatePlayerObject = true;
            string refusal = ServerApproval.Check(payload, manager.ConnectedClients.Count + pending, Options.Capacity, Backend != null);
            if (refusal != null || Backend == null)
            {
                Decide(id, response, refusal == null ? new TicketRedeemResponse { DisplayName = payload.DisplayName, Role = Roles.Owner } : null, refusal);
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
            string refusal = ServerApproval.Redeemed(result, ticket, HomeId);
            if (refusal == null && HomeId == null)
            {
                homeLoading = true;
                bool loaded = false;
                yield return Furniture.Load(ticket.HomeId, ok => loaded = ok);
                homeLoading = false;
                if (loaded) HomeId = ticket.HomeId;
                else refusal = DenyReasons.BackendUnavailable;
            }
            pending--;
            Decide(id, response, refusal == null ? ticket : null, refusal);
        }

        private void Decide(ulong id, ConnectionApprovalResponse response, TicketRedeemResponse session, string refusal)
        {
            if (session != null) sessions[id] = session;
            response.Approved = refusal == null;
            response.Reason = refusal;
            response.Pending = false;
            if (refusal != null) Debug.Log("[CozyServer] refused client " + id + ": " + refusal);
            else Debug.Log("[CozyServer] approved client " + id + " name=" + session.DisplayName + " role=" + session.Role
                + (session.UserId != null ? " user=" + session.UserId + " home=" + session.HomeId : " (dev)"));
        }

        private void OnAvatarSpawned(PlayerAvatar avatar)
        {
            if (!sessions.TryGetValue(avatar.OwnerClientId, out var session)) return;
            Vector3 feet = SpawnPlacement.FindFree((int)avatar.OwnerClientId, avatar, out Quaternion facing);
            avatar.ServerTeleport(feet, facing);
            avatar.ServerApplySession(session.DisplayName, AppearanceState.FromDto(session.Appearance), session.Role == Roles.Owner);
        }

        /// <summary>
        /// The owner leaving closes the home: the guests are sent away (host_left). Once nobody is left the home is
        /// released to the account service and its furniture, chat and time of day go with it.
        /// </summary>
        private void OnAvatarDespawned(PlayerAvatar avatar)
        {
            ulong id = avatar.OwnerClientId;
            sessions.Remove(id);
            Debug.Log("[CozyServer] client " + id + " left" + (avatar.IsHomeOwner.Value ? " (owner)" : ""));
            if (manager == null || !manager.IsServer) return;
            if (avatar.IsHomeOwner.Value)
                foreach (ulong other in new List<ulong>(manager.ConnectedClients.Keys)) manager.DisconnectClient(other, DenyReasons.HostLeft);
            if (manager.ConnectedClients.Count > 0 || pending > 0 || HomeId == null) return;
            string home = HomeId;
            HomeId = null;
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
