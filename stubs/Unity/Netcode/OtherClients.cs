// Stand-in for Netcode for GameObjects: a client-bound RPC that targets another client of this process (a second
// NetworkManager made in a side of its own: a driver's or a test's other player) reaches it as a message. Spawned
// objects are the local client's shared instances, so the body does not run for that client (it would act on the local
// player's copy); its manager's RpcReceived hands the call (the object, the method's name, the arguments) to whoever
// drives that client, run as its side.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public partial class NetworkManager
    {
        /// <summary>A client-bound RPC addressed to this client, when it is not the local one.</summary>
        public event Action<NetworkBehaviour, string, object[]> RpcReceived;

        internal static void HandToOtherClients(NetworkManager server, HashSet<ulong> ids, NetworkManager local, NetworkBehaviour behaviour, string method, object[] args)
        {
            foreach (var m in all.ToArray())
                if (m != local && m && m.RpcReceived != null && m.IsConnectedClient && m.connectedServer == server && ids.Contains(m.LocalClientId))
                    using (As(m)) m.RpcReceived(behaviour, method, args);
        }
    }
}
