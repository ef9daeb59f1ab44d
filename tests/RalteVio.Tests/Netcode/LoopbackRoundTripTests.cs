/*
 * Sends RPCs between a server and a client NetworkManager in one process and checks chat round
 * trips, which client receives which chat lines and denials, and the reason for a refused
 * connection. Connected resets the engine and reruns ChatServer's SubsystemRegistration
 * initialisers, then spawns a PlayerAvatar for the client. SecondClient adds one more client on
 * its own side. Each test adds handlers to static PlayerAvatar events and removes them in finally
 * blocks, so no handler survives into the next test.
 */
using System.Collections.Generic;
using System.Reflection;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Netcode
{
    /// <summary>003's RPCs through the Netcode stand-in: a server and a client NetworkManager in one process.</summary>
    [Collection("Engine")]
    public class LoopbackRoundTripTests
    {
        /// <summary>
        /// A port of its own, different from the 7790 used by ServerRulesTests.
        /// </summary>
        const ushort Port = 7781;
        const float Frame = 1f / 60f;

        static NetworkManager Manager(string name)
        {
            var go = new GameObject(name);
            var transport = go.AddComponent<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", Port);
            var manager = go.AddComponent<NetworkManager>();
            manager.NetworkConfig.NetworkTransport = transport;
            return manager;
        }

        /// <summary>A listening server with the avatar as player prefab, and the local client connected to it.</summary>
        static (NetworkManager server, NetworkManager client) Connected()
        {
            Engine.Reset();
            // Finds ChatServer's static methods, public or not, that carry
            // RuntimeInitializeOnLoadMethod with SubsystemRegistration, the hook Unity runs before
            // a scene loads, and invokes each with no arguments.
            foreach (var m in typeof(ChatServer).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.SubsystemRegistration)
                    m.Invoke(null, null);
            NetworkManager server;
            using (NetworkManager.NewSide()) server = Manager("Server");
            server.NetworkConfig.PlayerPrefab = Engine.CreatePrefab("Player", go =>
            {
                go.AddComponent<NetworkObject>();
                go.AddComponent<PlayerAvatar>();
            });
            Assert.True(server.StartServer());
            var client = Manager("Client");
            Assert.True(client.StartClient());
            Engine.Step(Frame);
            Assert.True(client.IsConnectedClient);
            return (server, client);
        }

        static NetworkManager SecondClient()
        {
            NetworkManager other;
            using (NetworkManager.NewSide()) other = Manager("Other player");
            Assert.True(other.StartClient());
            Engine.Step(Frame);
            Assert.True(other.IsConnectedClient);
            return other;
        }

        /// <summary>
        /// Reads the server's record of a connected client's player object; an id that is not
        /// connected throws from the dictionary lookup.
        /// </summary>
        static PlayerAvatar AvatarOf(NetworkManager server, ulong clientId) =>
            server.ConnectedClients[clientId].PlayerObject.GetComponent<PlayerAvatar>();

        [Fact]
        public void SendChatRpc_ReachesChatServer_AndComesBackAsChatLine()
        {
            var (server, client) = Connected();
            Assert.NotNull(PlayerAvatar.Local);
            var lines = new List<ChatLine>();
            System.Action<ChatLine> onLine = lines.Add;
            PlayerAvatar.ChatLineReceived += onLine;
            try
            {
                // The text has spaces at both ends and a run of three in the middle. The server
                // trims it and collapses the run to one space, as the check of line.Text shows.
                PlayerAvatar.Local.SendChatRpc("  привет   всем ");
                // An RPC takes one step each way, so the line arrives only after the second Step.
                Engine.Step(Frame);   // the server runs SendChatRpc and sends ChatLineRpc
                Assert.Empty(lines);
                Engine.Step(Frame);   // the client runs ChatLineRpc
                var line = Assert.Single(lines);
                Assert.Equal(ChatLineKind.Player, line.Kind);
                Assert.Equal(client.LocalClientId, line.SenderClientId);
                Assert.Equal("привет всем", line.Text);
                // This client sent no connection payload, so its name is built from the default
                // prefix and its client id.
                Assert.Equal("Игрок " + client.LocalClientId, line.Name);
                Assert.False(line.FromHistory);
            }
            finally { PlayerAvatar.ChatLineReceived -= onLine; }
        }

        [Fact]
        public void LineMeantForAnotherClient_DoesNotReachThisOne()
        {
            var (server, client) = Connected();
            var other = SecondClient();
            var otherAvatar = AvatarOf(server, other.LocalClientId);
            var denied = new List<string>();
            var lines = new List<ChatLine>();
            System.Action<string, string> onDenied = (code, text) => denied.Add(code);
            System.Action<ChatLine> onLine = lines.Add;
            PlayerAvatar.ChatDenied += onDenied;
            PlayerAvatar.ChatLineReceived += onLine;
            try
            {
                // The other player's empty message is refused to that player alone.
                using (NetworkManager.As(other)) otherAvatar.SendChatRpc("   ");
                Engine.StepFrames(2, Frame);
                Assert.Empty(denied);
                // Its valid message is broadcast: it reaches this client once, sent by the other player.
                using (NetworkManager.As(other)) otherAvatar.SendChatRpc("hi");
                Engine.StepFrames(2, Frame);
                var line = Assert.Single(lines);
                Assert.Equal(other.LocalClientId, line.SenderClientId);
                // This client's own empty message is refused to this client.
                PlayerAvatar.Local.SendChatRpc("");
                Engine.StepFrames(2, Frame);
                // Exactly one DenyEmpty has arrived, so the earlier refusal went only to the other
                // client.
                Assert.Equal(new[] { ChatRules.DenyEmpty }, denied);
            }
            finally
            {
                PlayerAvatar.ChatDenied -= onDenied;
                PlayerAvatar.ChatLineReceived -= onLine;
            }
        }

        [Fact]
        public void RefusedConnection_ReasonReachesClient()
        {
            Engine.Reset();
            NetworkManager server;
            using (NetworkManager.NewSide()) server = Manager("Server");
            server.NetworkConfig.ConnectionApproval = true;
            // Approves only when the payload parses and carries version "0.1.0". A payload that
            // does not parse gives null and is refused the same way.
            server.ConnectionApprovalCallback = (request, response) =>
            {
                var payload = ConnectionPayload.FromBytes(request.Payload);
                response.Approved = payload != null && payload.ClientVersion == "0.1.0";
                response.Reason = response.Approved ? null : DenyReasons.VersionMismatch;
            };
            Assert.True(server.StartServer());
            var client = Manager("Client");
            var disconnects = new List<ulong>();
            client.OnClientDisconnectCallback += disconnects.Add;
            client.NetworkConfig.ConnectionApproval = true;
            // The client turns on ConnectionApproval too and sends version "0.0.9", which the
            // callback refuses.
            client.NetworkConfig.ConnectionData = new ConnectionPayload { ClientVersion = "0.0.9", DisplayName = "Аня" }.ToBytes();
            Assert.True(client.StartClient());
            Engine.Step(Frame);
            // The refusal arrives within one step. The client gets a single disconnect callback,
            // stops listening and keeps the reason that the server set.
            Assert.Single(disconnects);
            Assert.False(client.IsConnectedClient);
            Assert.False(client.IsListening);
            Assert.Equal(DenyReasons.VersionMismatch, client.DisconnectReason);
            // ToRussian maps the reason code to the message shown to the player.
            Assert.Equal("Версия игры не совпадает с сервером.", DenyReasons.ToRussian(client.DisconnectReason));
        }
    }
}
