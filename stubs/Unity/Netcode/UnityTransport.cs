// Stand-in for Netcode's Unity Transport: only where to listen and connect. The transport of shared/DESIGN.md is the
// process itself: NetworkManager matches a client's Address:Port with a listening server's port here.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract partial class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public partial class UnityTransport : NetworkTransport
    {
        [Serializable]
        public partial struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = string.Empty };
        public int MaxPacketQueueSize { get; set; } = 128;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress ?? string.Empty };
        }
    }
}
