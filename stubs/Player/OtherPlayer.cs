// Stand-in for a second person at the game: the other player, typed on the Player's input as `other <command> …`
// (ConsoleInput) or called by a test (OtherPlayer.Run("join", code); OtherPlayer.Current.Avatar). It is a second
// client in this process: a NetworkManager with its UnityTransport made in a Netcode side of its own
// (NetworkManager.NewSide), approved by the same server, with the project's own ClientConnection (payload, refusals)
// and BackendClient (guest sign-in, tickets, invites; its profile in persistentDataPath/other/<name>) beside it. It has
// no UI and no game logic: a command only calls the project's public methods and RPCs on its avatar and on the table,
// as its side (NetworkManager.As). The chat lines the server sends it (not the history) are logged as it reads them.
//
// A command is a static method marked [OtherCommand], IEnumerator Name(OtherPlayer other, string[] args), in any class
// of this assembly: a group adds its own in OtherPlayer.<Group>.cs. It runs as a coroutine of the other player; the
// Player's next typed line waits until it ends. `other` alone lists the commands. A test acting as the other player
// outside a command wraps its calls in NetworkManager.As(OtherPlayer.Current.Manager), or the RPC goes as the user's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace RalteVio.Player
{
    /// <summary>Marks a static IEnumerator (OtherPlayer other, string[] args) as the `other` command of this name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OtherCommandAttribute : Attribute
    {
        public readonly string Name, Usage;
        public OtherCommandAttribute(string name, string usage) { Name = name; Usage = usage; }
    }

    public sealed partial class OtherPlayer : MonoBehaviour
    {
        public const string DefaultName = "Боря";

        static readonly Dictionary<string, (Func<OtherPlayer, string[], IEnumerator> run, string usage)> commands =
            (from type in typeof(OtherPlayer).Assembly.GetTypes()
             from method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
             let mark = method.GetCustomAttribute<OtherCommandAttribute>()
             where mark != null
             select (mark, run: method.CreateDelegate<Func<OtherPlayer, string[], IEnumerator>>()))
            .ToDictionary(c => c.mark.Name, c => (c.run, c.mark.Name + " " + c.mark.Usage));

        /// <summary>The other player (made by its first command); null before and after an engine reset.</summary>
        public static OtherPlayer Current { get; private set; }
        /// <summary>A command is running: the Player's next typed line waits.</summary>
        public static bool Busy => Current != null && Current.busy;

        public NetworkManager Manager { get; private set; }
        public ClientConnection Connection { get; private set; }
        public BackendClient Backend { get; private set; }
        public string Name { get; private set; } = DefaultName;
        /// <summary>Why the last command stopped short (a service or server refusal), or null.</summary>
        public string Refusal { get; private set; }
        /// <summary>Its avatar while it is in a home.</summary>
        public PlayerAvatar Avatar => Manager.IsConnectedClient ? PlayerAvatar.All.FirstOrDefault(a => a.IsSpawned && a.OwnerClientId == Manager.LocalClientId) : null;
        bool busy;

        /// <summary>Runs a command (its name, then its arguments) as the other player; no name or an unknown one lists them.</summary>
        public static void Run(params string[] words)
        {
            if (words.Length == 0 || !commands.TryGetValue(words[0], out var command))
            {
                Log(string.Join("\n  ", commands.Values.Select(c => c.usage).OrderBy(u => u).Prepend("commands:")));
                return;
            }
            if (Current == null) Create();
            Current.Refusal = null;
            using (NetworkManager.As(Current.Manager)) Current.StartCoroutine(Current.Guard(command.run(Current, words.Skip(1).ToArray())));
        }

        static void Create()
        {
            using (NetworkManager.NewSide())
            {
                var go = new GameObject("Other Player", typeof(UnityTransport));
                Current = go.AddComponent<OtherPlayer>();
                Current.Manager = go.AddComponent<NetworkManager>();
                Current.Manager.NetworkConfig.NetworkTransport = go.GetComponent<UnityTransport>();
                Current.Connection = go.AddComponent<ClientConnection>();
                Current.Connection.Disconnected += message => Log("disconnected: " + message);
                Current.Manager.RpcReceived += (_, method, a) => { if (method == "ChatLineRpc" && !(bool)a[7]) Log("reads: " + a[4]); };
                Current.Backend = go.AddComponent<BackendClient>();
            }
        }

        public static void Log(string text) => Debug.Log("[Player] other: " + text);

        /// <summary>The command stops short: why, logged and kept in Refusal.</summary>
        public void Refuse(string why) => Log(Refusal = why);

        /// <summary>Runs the command with its nested routines, logging what it throws; busy until it ends.</summary>
        IEnumerator Guard(IEnumerator routine)
        {
            busy = true;
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                object step;
                try
                {
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    step = stack.Peek().Current;
                }
                catch (Exception e) { Debug.LogException(e); break; }
                if (step is IEnumerator nested && !(step is CustomYieldInstruction)) stack.Push(nested);
                else yield return step;
            }
            busy = false;
        }

        // ---------------------------------------------------------------- steps for commands

        /// <summary>Signs in as a guest under this name (the last one when null), its own account, as the login does.</summary>
        public IEnumerator SignIn(string name)
        {
            if (name != null || Backend.Profile == null)
            {
                Name = name ?? Name;
                string folder = Path.Combine(Application.persistentDataPath, "other", Name);
                Directory.CreateDirectory(folder);
                Backend.Configure(AppLaunch.Options.BackendUrl, new ProfileStore(folder));
            }
            bool? ok = null;
            Backend.EnsureLoggedIn(Name, (done, error) => { ok = done; if (!done) Refuse("sign-in: " + error); });
            while (ok == null) yield return null;
        }

        /// <summary>Waits for one of BackendClient's calls (started by call); false, with the refusal, when it failed.</summary>
        public IEnumerator Call<T>(Action<Action<BackendResult<T>>> call, Action<T> then)
        {
            BackendResult<T> result = null;
            call(r => result = r);
            while (result == null) yield return null;
            if (result.Ok) then(result.Data);
            else Refuse(result.Status + " " + result.ErrorCode + ": " + result.UserMessage);
        }

        /// <summary>Connects through ClientConnection with this ticket (null: dev) and waits for the server's answer.</summary>
        public IEnumerator Connect(string address, int port, string ticket)
        {
            if (!Connection.Connect(address, port, ticket, Name, out string error)) { Refuse(error); yield break; }
            while (Connection.State == ClientConnectionState.Connecting) yield return null;
            if (Connection.State != ClientConnectionState.Connected) { Refuse("refused: " + Connection.LastReasonCode); yield break; }
            Log(Name + " in the home as client " + Manager.LocalClientId + (Avatar != null && Avatar.IsHomeOwner.Value ? ", owner" : ", guest"));
        }

        // ---------------------------------------------------------------- core commands

        [OtherCommand("join", "[code [name]]   join by an invite code as a guest account of its own (POST /invites/{code}/join); no code: the dev null ticket, as the client's --server")]
        static IEnumerator Join(OtherPlayer other, string[] args)
        {
            if (args.Length == 0)
            {
                var options = AppLaunch.Options;
                return other.Connect(options.HasDirectServer ? options.ServerAddress : "127.0.0.1",
                    options.HasDirectServer ? options.ServerPort : options.ListenPort, null);
            }
            return JoinByCode(other, args[0], args.Length > 1 ? args[1] : null);
        }

        static IEnumerator JoinByCode(OtherPlayer other, string code, string name)
        {
            yield return other.SignIn(name);
            InviteJoinResponse join = null;
            if (other.Refusal == null) yield return other.Call<InviteJoinResponse>(done => other.Backend.JoinInvite(code, done), r => join = r);
            if (join != null) yield return other.Connect(join.Address, join.Port, join.Ticket);
        }

        [OtherCommand("leave", "   leave the home (ClientConnection.Leave)")]
        static IEnumerator Leave(OtherPlayer other, string[] args)
        {
            other.Connection.Leave();
            yield break;
        }

        [OtherCommand("say", "<text>   a chat line (SendChatRpc)")]
        static IEnumerator Say(OtherPlayer other, string[] args)
        {
            if (other.Avatar == null) other.Refuse("not in a home");
            else other.Avatar.SendChatRpc(string.Join(" ", args));
            yield break;
        }
    }
}
