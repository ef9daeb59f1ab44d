// Stand-in for the Unity player: program "raltevio". The dedicated server (006) and the client (002) run in one
// process, as the Netcode stand-in's transport is in-process (shared/DESIGN.md). With -batchmode only the server's
// scene is built; otherwise the client's scene is the first scene and the server's objects stand beside it.
//   RaltevioProgram.Server.cs   the server's scene and the placeholder prefabs (player, furniture)
//   RaltevioProgram.Client.cs   the client's scene (NetworkManager + UnityTransport, main camera, ClientBoot)
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RalteVio.Player
{
    public sealed partial class RaltevioProgram : IPlayerProgram
    {
        public const string ServerScene = "RalteVioServer", ClientScene = "RalteVioClient";

        readonly List<Assembly> assemblies = new List<Assembly>();
        bool batch;
        /// <summary>The player prefab placeholder (RaltevioProgram.Server.cs makes it), the NetworkConfig.PlayerPrefab of
        /// both sides' NetworkManagers.</summary>
        GameObject playerPrefab;

        public string FirstScene => batch ? ServerScene : ClientScene;
        public IEnumerable<Assembly> Assemblies => assemblies;

        public void Register(PlayerHost host)
        {
            batch = host.BatchMode;
            RegisterServer(host);
            if (!batch) RegisterClient(host);
        }

        partial void RegisterServer(PlayerHost host);
        partial void RegisterClient(PlayerHost host);
    }
}
