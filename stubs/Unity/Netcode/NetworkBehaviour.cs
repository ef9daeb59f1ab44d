// Stand-in for Netcode for GameObjects: NetworkBehaviour. IsServer, IsClient, IsOwner and NetworkManager follow the side
// whose code is running (Sides.cs), so one shared instance answers as the server in a server RPC and as the client in
// a client's OnNetworkSpawn. __RpcIntercept is what NetcodePatcher's prologue calls at the top of every [Rpc] method.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public NetworkManager NetworkManager => NetSide.Current.Manager;

        public bool IsSpawned { get { var o = NetworkObject; return o != null && o.IsSpawned; } }
        public ulong OwnerClientId { get { var o = NetworkObject; return o != null ? o.OwnerClientId : NetworkManager.ServerClientId; } }
        public ulong NetworkObjectId { get { var o = NetworkObject; return o != null ? o.NetworkObjectId : 0; } }
        public bool IsServer => NetSide.Current.Server != null;
        public bool IsClient => NetSide.Current.Client != null;
        public bool IsOwner { get { var o = NetworkObject; return o != null && o.IsOwner; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        /// <summary>Woven prologue of every [Rpc] method: true = the call was handed to the stand-in, return at once.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool __RpcIntercept(NetworkBehaviour behaviour, RuntimeMethodHandle method, object[] args) => Rpcs.Intercept(behaviour, method, args);

        static readonly Dictionary<Type, List<FieldInfo>> variableFields = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>Tells this behaviour's NetworkVariables and NetworkLists whose they are (for write permission).</summary>
        internal void BindVariables()
        {
            var type = GetType();
            if (!variableFields.TryGetValue(type, out var fields))
            {
                fields = new List<FieldInfo>();
                for (var t = type; t != typeof(NetworkBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) fields.Add(f);
                variableFields[type] = fields;
            }
            foreach (var f in fields) if (f.GetValue(this) is NetworkVariableBase v) v.behaviour = this;
        }
    }
}
