// Stand-in for the Unity player: program "raltevio", the client's part (002). Its scene is what ClientBoot.cs says it
// holds: a NetworkManager with UnityTransport (the player prefab set: the menu backdrop and the creator stage copy its
// "Model"), the main camera, and the object that carries ClientBoot, which builds the rest at run time.
using RalteVio.Client;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;

namespace RalteVio.Player
{
    public sealed partial class RaltevioProgram
    {
        partial void RegisterClient(PlayerHost host)
        {
            if (!assemblies.Contains(typeof(ClientBoot).Assembly)) assemblies.Add(typeof(ClientBoot).Assembly);
            Engine.RegisterScene(ClientScene, () =>
            {
                var net = new GameObject("NetworkManager", typeof(UnityTransport));
                var manager = net.AddComponent<NetworkManager>();
                manager.NetworkConfig.NetworkTransport = net.GetComponent<UnityTransport>();
                manager.NetworkConfig.PlayerPrefab = playerPrefab;
                new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
                new GameObject("ClientBoot", typeof(ClientBoot));
            });
        }
    }
}
