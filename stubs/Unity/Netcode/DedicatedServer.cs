// Stand-in for Unity and Netcode for GameObjects: the members only the dedicated server (006) and the Player's
// placeholders for it call. Approval may stay Pending while the server asks the account service (NetworkManager polls
// it once a frame); the request names the joining client; the server can disconnect a client with a reason.
// FixedString32Bytes is made from a string (29 UTF-8 bytes at most). Engine.RegisterResource(path, asset) gives
// Resources.Load a placeholder asset (forgotten at Engine.Reset).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Collections
{
    public partial struct FixedString32Bytes
    {
        public FixedString32Bytes(string source)
        {
            if (Encoding.UTF8.GetByteCount(source) > 29) throw new ArgumentException("FixedString32Bytes: Truncation while copying \"" + source + "\"");
            value = source;
        }
    }
}

namespace Unity.Netcode
{
    public partial struct ConnectionApprovalRequest
    {
        public ulong ClientNetworkId;
    }

    public partial class ConnectionApprovalResponse
    {
        public bool Pending;
    }

    public partial class NetworkManager
    {
        /// <summary>Server: disconnects a client, which gets the reason as its DisconnectReason.</summary>
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            if (!IsServer) throw new NotServerException("Only server can disconnect remote clients.");
            foreach (var m in all.ToArray())
                if (m != this && m && m.connectedServer == this && m.IsConnectedClient && m.LocalClientId == clientId) { m.Drop(this, reason ?? string.Empty, true); return; }
        }
    }
}

namespace UnityEngine
{
    public static partial class Resources
    {
        // Placeholder assets by Resources path (without extension); consulted before the files.
        internal static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        static bool resourcesHooked;

        /// <summary>A placeholder asset Resources.Load(path) returns (forgotten at Reset).</summary>
        public static void RegisterResource(string path, Object asset)
        {
            if (!resourcesHooked) { resourcesHooked = true; Resetting += () => { lock (Resources.registered) Resources.registered.Clear(); }; }
            lock (Resources.registered) Resources.registered[path] = asset;
        }
    }
}
