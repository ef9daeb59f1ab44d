using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using RalteVio.Net;
using RalteVio.Player;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using RalteVio.Tests.Shared;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Server
{
    /// <summary>
    /// The raltevio program started by the Player with -batchmode in this process (its server scene), or with client:
    /// its client's scene with the server beside it, driven by the Player's typed input; optionally with the
    /// account-service stand-in on a free port (and its own options); clients join through the Netcode stand-in's own
    /// client API. Home() starts an in-home run, Other(…) is the Player's other player.
    /// </summary>
    sealed class ServerRun : IDisposable
    {
        public const string Key = "test-server-key";
        static readonly HttpClient http = new HttpClient();

        public readonly List<string> Log = new List<string>();
        public readonly int Port = LocalHttpServer.FreePort();
        public readonly string Backend;
        /// <summary>The Player's --data folder (raltevio.json goes here, beside Data).</summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "raltevio-server-" + Guid.NewGuid().ToString("N"));
        readonly WebApplication app;
        readonly bool client;

        public ServerRun(bool backend, int capacity = 4, bool client = false, string[] backendOptions = null)
        {
            this.client = client;
            if (backend)
            {
                Backend = "http://127.0.0.1:" + LocalHttpServer.FreePort();
                app = RalteVio.Backend.Program.Build(new[] { "--urls", Backend, "--game-server", "127.0.0.1:" + Port, "--server-key", Key }.Concat(backendOptions ?? new string[0]).ToArray());
                app.StartAsync().GetAwaiter().GetResult();
            }
            Environment.SetEnvironmentVariable(CozyConstants.ServerKeyEnv, Key);
            Application.logMessageReceived += OnLog;
            Start(capacity, Backend);
        }

        /// <summary>An in-home run: the service, the Player's client and server scenes, a new player (Аня) signed in
        /// with her character, "Моя квартира"; with other, the other player in her home by her code ("Пригласить").</summary>
        public static ServerRun Home(bool other = false)
        {
            var run = new ServerRun(backend: true, client: true);
            foreach (string line in new[] { "type Аня", "key Enter", "click Готово", "click Моя квартира" }) ConsoleInput.Enqueue(line);
            Assert.True(run.Until(() => ConsoleInput.Idle && PlayerAvatar.Local != null, 0.1f));   // 10 frames a second: the creator's wait
            if (other) Assert.True(run.Input(() => Screen.ActiveInviteCode != null, "click Пригласить") && run.Other("join", Screen.ActiveInviteCode) == null);
            return run;
        }

        public static RalteVio.Client.ConnectScreen Screen => UnityEngine.Object.FindAnyObjectByType<RalteVio.Client.ConnectScreen>();

        /// <summary>The other player's command (OtherPlayer.cs), run to its end; its refusal, or null.</summary>
        public string Other(params string[] words)
        {
            OtherPlayer.Run(words);
            Assert.True(Until(() => !OtherPlayer.Busy));
            return OtherPlayer.Current.Refusal;
        }

        /// <summary>(Re)starts the program; the engine is reset first, as a new process would start.</summary>
        public void Start(int capacity, string backend, params string[] more)
        {
            var args = new List<string>(more) { "--port", Port.ToString(), "--capacity", capacity.ToString(), "--data", Data };
            if (!client) args.Insert(0, "-batchmode");
            if (backend != null) args.AddRange(new[] { "--backend", backend });
            RalteVio.Client.AppLaunch.Reset();                   // a new process reads its launch options anew
            // ... and no stamp of an earlier run's input on the clock and frame count now restarted (E's 0.3 s throttle, the
            // frame the pair menu closed in, which holds the hotkeys back)
            typeof(RalteVio.Client.InteractableTargeting).GetField("lastRequest", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            typeof(RalteVio.Client.PairActionUi).GetField("menuClosedFrame", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            PlayerHost.Start("raltevio", args);
            Step(2);
        }

        void OnLog(string text, string stack, LogType type) => Log.Add(text);

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            Engine.Reset();
            app?.StopAsync().GetAwaiter().GetResult();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        public void Step(int frames = 1, float dt = 1f / 60f) { for (int i = 0; i < frames; i++) { Engine.Step(dt); Thread.Sleep(1); } }

        /// <summary>Frames until the condition holds (HTTP replies take real time); false after 15 s.</summary>
        public bool Until(Func<bool> condition, float dt = 1f / 60f)
        {
            var end = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Engine.Step(dt);
                Thread.Sleep(1);
            }
            return true;
        }

        public bool Logged(string part) => Log.Any(l => l.Contains(part));

        /// <summary>Lines typed on the Player's input (ConsoleInput), applied until the condition holds after them.</summary>
        public bool Input(Func<bool> then, params string[] lines)
        {
            foreach (string line in lines) ConsoleInput.Enqueue(line);
            return Until(() => ConsoleInput.Idle && then());
        }

        /// <summary>Whether this text is shown now (the Player's "ui" line lists it).</summary>
        public static bool Shows(string text) =>
            UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).Any(t => t.isActiveAndEnabled && t.text == text);

        // ---------------------------------------------------------------- clients

        public NetworkManager Join(string ticket, string name = "Гость", string version = CozyConstants.ClientVersion, bool local = false) =>
            JoinRaw(new ConnectionPayload { Ticket = ticket, ClientVersion = version, DisplayName = name }.ToBytes(), local);

        /// <summary>A client connecting with this payload: another player (a side of its own), or the local client.</summary>
        public NetworkManager JoinRaw(byte[] payload, bool local = false)
        {
            NetworkManager m;
            using (local ? null : NetworkManager.NewSide())
            {
                var go = new GameObject("Client");
                var transport = go.AddComponent<UnityTransport>();
                transport.SetConnectionData("127.0.0.1", (ushort)Port);
                m = go.AddComponent<NetworkManager>();
                m.NetworkConfig.NetworkTransport = transport;
                m.NetworkConfig.ConnectionApproval = true;
                m.NetworkConfig.ConnectionData = payload;
            }
            Assert.True(m.StartClient());
            Assert.True(Until(() => m.IsConnectedClient || !m.IsListening));
            Step(2);
            return m;
        }

        public static PlayerAvatar Avatar(NetworkManager client) =>
            PlayerAvatar.All.Single(a => a.IsSpawned && a.OwnerClientId == client.LocalClientId);

        // ---------------------------------------------------------------- account service

        public T Call<T>(string method, string path, object body = null, string token = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Backend + "/v1" + path);
            if (body != null) request.Content = new StringContent(CozyJson.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add(CozyConstants.ServerKeyHeader, Key);
            var response = http.Send(request);
            string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Assert.True(response.IsSuccessStatusCode, path + ": " + text);
            return CozyJson.Deserialize<T>(text);
        }

        public GuestLoginResponse User(string name) =>
            Call<GuestLoginResponse>("POST", "/auth/guest", new GuestLoginRequest { DeviceId = Guid.NewGuid().ToString("N"), DisplayName = name });

        /// <summary>A ticket into the owner's home: the owner's own session, or a guest's by an invite code.</summary>
        public string Ticket(GuestLoginResponse owner, GuestLoginResponse guest = null)
        {
            if (guest == null) return Call<HomeSessionResponse>("POST", "/homes/" + owner.HomeId + "/session", null, owner.AccessToken).Ticket;
            string code = Call<InviteCreateResponse>("POST", "/homes/" + owner.HomeId + "/invites", null, owner.AccessToken).Code;
            return Call<InviteJoinResponse>("POST", "/invites/" + code + "/join", null, guest.AccessToken).Ticket;
        }
    }
}
