// Stand-in for Netcode for GameObjects: NetworkObject. Spawned objects are shared, one instance each, as in host mode
// (shared/DESIGN.md): Spawn runs OnNetworkSpawn as host (as server while the local client is not connected), and their
// messages run as host; a local client joining later gets OnNetworkSpawn again as that client. Despawn runs
// OnNetworkDespawn the same way round. The local client leaving only stops seeing what the server keeps: the instance
// is the server's too, and a client's despawn would clear what the server still holds (the registries both sides
// share here, the interactables' states, a table's authority, a seat's occupant); coming back, it sees it as it stayed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed partial class NetworkObject : MonoBehaviour
    {
        internal NetworkManager server;      // the server that spawned it
        internal NetworkManager viewer;      // the local client, while it sees the object
        bool shown;                          // OnNetworkSpawn ran as the local client, and no despawn since
        ulong objectId, ownerId;
        bool playerObject;
        internal bool IsSceneObject;         // spawned by StartServer with its scene: despawned, not destroyed, at shutdown

        public ulong NetworkObjectId => objectId;
        public ulong OwnerClientId => ownerId;
        public bool IsSpawned => server != null && server.spawnManager.SpawnedObjects.TryGetValue(objectId, out var o) && ReferenceEquals(o, this);
        public bool IsOwner => NetSide.Current.Manager != null && NetSide.Current.LocalClientId == OwnerClientId;

        public void Spawn(bool destroyWithScene = false) => SpawnChecked(NetworkManager.ServerClientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnChecked(clientId, true);

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            if (NetSide.Current.Server != server) throw new NotServerException("Only server can despawn objects");
            DespawnInternal(destroy);
        }

        void SpawnChecked(ulong owner, bool player)
        {
            var srv = NetSide.Current.Server;
            if (srv == null || !srv.IsListening) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            SpawnInternal(srv, owner, player);
        }

        internal void SpawnInternal(NetworkManager srv, ulong owner, bool player)
        {
            server = srv;
            objectId = srv.NextObjectId();
            ownerId = owner;
            playerObject = player;
            srv.spawnManager.SpawnedObjects[objectId] = this;
            if (player && srv.clients.TryGetValue(owner, out var client)) client.PlayerObject = this;
            viewer = Loopback.LocalClientOf(srv);
            shown = viewer != null;
            var host = new ObjectSide(this);
            foreach (var c in GetComponentsInChildren<Component>(true)) { c.netSide = host; c.gameObject.netSide = host; }
            var behaviours = Behaviours();
            foreach (var b in behaviours) b.BindVariables();
            Notify(behaviours, host, true);
        }

        internal void DespawnInternal(bool destroy)
        {
            if (!IsSpawned) return;
            Rpcs.DeliverFor(this);
            var srv = server;
            Notify(Behaviours(), new FixedSide(srv, viewer), false);
            srv.spawnManager.SpawnedObjects.Remove(objectId);
            if (playerObject && srv.clients.TryGetValue(ownerId, out var client) && client.PlayerObject == this) client.PlayerObject = null;
            foreach (var c in GetComponentsInChildren<Component>(true)) { c.netSide = srv.side; c.gameObject.netSide = srv.side; }
            server = viewer = null;
            shown = false;
            if (destroy && this) Destroy(gameObject);
        }

        /// <summary>The local client starts seeing this object (it joined after the spawn, or came back).</summary>
        internal void ShowTo(NetworkManager client)
        {
            viewer = client;
            if (shown) return;
            shown = true;
            Notify(Behaviours(), new FixedSide(null, client), true);
        }

        /// <summary>The local client stops seeing this object, which the server keeps (it left): no despawn runs.</summary>
        internal void HideFrom(NetworkManager client) => viewer = null;

        List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) if (b.NetworkObject == this) list.Add(b);
            return list;
        }

        static void Notify(List<NetworkBehaviour> behaviours, NetSide side, bool spawn)
        {
            using (NetSide.Enter(side))
                foreach (var b in behaviours)
                {
                    try { if (spawn) b.OnNetworkSpawn(); else b.OnNetworkDespawn(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        void OnDestroy()
        {
            if (IsSpawned) DespawnInternal(false);
        }
    }
}
