// Stand-in for Netcode for GameObjects: the sides code runs as, in one process (shared/DESIGN.md, "Unity.Netcode
// stand-in"). Server and clients live in the same process, so "which machine is this" becomes "which side is this code
// running as": as a server (IsServer), as a client (IsClient), or as host (both: spawned objects, one shared instance).
//
// Every engine object records the side current when it is made; its messages run as that side. The client's scene is
// the default side; the first NetworkManager made in it is the local client, whose player gets the UI. Scopes for the
// Player, drivers and tests (see NetworkManager):
//     using (NetworkManager.NewSide()) { ...build the server's scene / a second client... }   a side of its own
//     using (NetworkManager.As(manager)) { ... }                                                run as that manager's side
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    internal abstract class NetSide
    {
        /// <summary>The server this code runs as, or null.</summary>
        internal abstract NetworkManager Server { get; }
        /// <summary>The client this code runs as, or null.</summary>
        internal abstract NetworkManager Client { get; }
        /// <summary>What NetworkManager.Singleton gives here.</summary>
        internal virtual NetworkManager Manager => Server ?? Client;
        internal ulong LocalClientId => Client != null ? Client.LocalClientId : NetworkManager.ServerClientId;

        internal static SceneSide Default = new SceneSide();
        [ThreadStatic] static List<NetSide> stack;

        internal static NetSide Current => stack != null && stack.Count > 0 ? stack[stack.Count - 1] : Default;

        internal static IDisposable Enter(NetSide side)
        {
            stack ??= new List<NetSide>();
            stack.Add(side ?? Default);
            return new Exit(stack.Count - 1);
        }

        internal static void Push(NetSide side) { stack ??= new List<NetSide>(); stack.Add(side ?? Default); }
        internal static void Pop() { if (stack != null && stack.Count > 0) stack.RemoveAt(stack.Count - 1); }

        sealed class Exit : IDisposable
        {
            readonly int depth;
            public Exit(int depth) { this.depth = depth; }
            public void Dispose() { if (stack != null && stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth); }
        }

        internal static void Reset() { Default = new SceneSide(); stack?.Clear(); }
    }

    /// <summary>A side's scene: code and objects there run as its NetworkManager, whatever that manager has started.</summary>
    internal sealed class SceneSide : NetSide
    {
        internal NetworkManager manager;
        NetworkManager Live => manager != null ? manager : null;
        internal override NetworkManager Server => Live != null && manager.IsServer ? manager : null;
        internal override NetworkManager Client => Live != null && manager.IsClient ? manager : null;
        internal override NetworkManager Manager => Live;
    }

    /// <summary>Runs as a given server and/or client (RPC bodies, spawn and connection callbacks).</summary>
    internal sealed class FixedSide : NetSide
    {
        readonly NetworkManager server, client;
        internal FixedSide(NetworkManager server, NetworkManager client) { this.server = server; this.client = client; }
        internal override NetworkManager Server => server;
        internal override NetworkManager Client => client;
    }

    /// <summary>A spawned object, shared by the server and the local client: host (server, plus the local client while it sees the object).</summary>
    internal sealed class ObjectSide : NetSide
    {
        readonly NetworkObject obj;
        internal ObjectSide(NetworkObject obj) { this.obj = obj; }
        internal override NetworkManager Server => obj.server;
        internal override NetworkManager Client => obj.viewer;
    }
}

namespace UnityEngine
{
    public partial class Object
    {
        /// <summary>The Netcode side this object belongs to: the one current when it was made (spawned objects: host).</summary>
        internal Unity.Netcode.NetSide netSide = Unity.Netcode.NetSide.Current;
    }
}
