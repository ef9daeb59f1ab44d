// Stand-in for the Unity player: program "raltevio", the dedicated server's part (006). Its scene is one object with
// UnityTransport, NetworkManager (the player prefab set) and ServerBoot, built as a Netcode side of its own, the
// server's; the chat server's runner sits on it so that ChatServer serves as that side. With -batchmode it is the first
// scene; otherwise it is built once the client's scene has loaded and kept over later loads.
// Blank placeholders: the player prefab (its Animator on the "Model" that the menus copy), the avatar's social animator
// controller on it (the layers, states and parameters AvatarAnimatorDriver and SocialClipTable name) and one prefab per
// FurnitureCatalog id at RalteVio/Furniture/Furniture_<id> (a 0.5 m box footprint; rugs flat; a SeatAnchor where
// InteractCatalog has a seat and on the chairs, the sofa and the beds; a point light in the lamps, which makes them
// lamps to switch with E; on the Durak tables a blank box mesh, their top).
using RalteVio.Net;
using RalteVio.Net.Interactables;
using RalteVio.Server;
using RalteVio.Shared;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace RalteVio.Player
{
    public sealed partial class RaltevioProgram
    {
        /// <summary>The placeholder furniture's box (metres), standing on the floor.</summary>
        static readonly Vector3 FurnitureSize = new Vector3(0.5f, 0.5f, 0.5f);

        /// <summary>The seat an art prefab would carry, on the placeholders of what is sat or lain on (InteractCatalog
        /// knows only the toilet's): on top of the box, facing the item's front.</summary>
        static readonly System.Collections.Generic.Dictionary<string, SeatKind> SeatingFurniture = new System.Collections.Generic.Dictionary<string, SeatKind>
        {
            ["sofa_01"] = SeatKind.Sit, ["armchair_01"] = SeatKind.Sit, ["chair_01"] = SeatKind.Sit, ["chair_02"] = SeatKind.Sit,
            ["stool_01"] = SeatKind.Sit, ["bed_01"] = SeatKind.Lie, ["bed_02"] = SeatKind.Lie,
        };

        static UnityAction<Scene, LoadSceneMode> besideClient;

        partial void RegisterServer(PlayerHost host)
        {
            foreach (var assembly in new[] { typeof(PlayerAvatar).Assembly, typeof(ServerBoot).Assembly })
                if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
            var social = SocialController();
            playerPrefab = Engine.CreatePrefab("Player", go =>
            {
                go.AddComponent<NetworkObject>();
                var body = go.AddComponent<CharacterController>();
                body.radius = SpawnPlacement.DefaultRadius;
                body.height = SpawnPlacement.DefaultHeight;
                body.center = new Vector3(0f, SpawnPlacement.DefaultHeight * 0.5f, 0f);
                go.AddComponent<PlayerAvatar>();
                var model = new GameObject("Model");
                model.transform.SetParent(go.transform, false);
                model.AddComponent<Animator>().runtimeAnimatorController = social;
                go.AddComponent<AvatarAnimatorDriver>();
            });
            Engine.RegisterResource(AvatarAnimatorDriver.SocialControllerResource, social);
            foreach (string id in FurnitureCatalog.Ids) Engine.RegisterResource(HomeFurniture.PrefabFolder + id, FurniturePrefab(id));

            if (besideClient != null) SceneManager.sceneLoaded -= besideClient;
            besideClient = null;
            if (batch)
            {
                Engine.RegisterScene(ServerScene, () => BuildServer());
                return;
            }
            besideClient = (scene, mode) =>
            {
                if (scene.name != ClientScene) return;
                SceneManager.sceneLoaded -= besideClient;
                besideClient = null;
                Engine.BuildObjects(() => Object.DontDestroyOnLoad(BuildServer()));
            };
            SceneManager.sceneLoaded += besideClient;
        }

        GameObject BuildServer()
        {
            using (NetworkManager.NewSide())
            {
                var go = new GameObject("RalteVio Server", typeof(UnityTransport));
                var manager = go.AddComponent<NetworkManager>();
                manager.NetworkConfig.NetworkTransport = go.GetComponent<UnityTransport>();
                manager.NetworkConfig.PlayerPrefab = playerPrefab;
                go.AddComponent<ServerBoot>();
                // ChatServer.Boot finds this runner and makes no other.
                go.AddComponent<ChatServerRunner>();
                return go;
            }
        }

        static RuntimeAnimatorController SocialController()
        {
            var controller = new RuntimeAnimatorController { name = "CP_Tripo_Social" };
            foreach (string name in new[] { "Speed", "VerticalSpeed" })
                controller.standInParameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Float });
            foreach (string name in new[] { "Seated", "Lying", "Grounded" })
                controller.standInParameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Bool });
            controller.standInParameters.Add(new AnimatorControllerParameter { name = "Jump", type = AnimatorControllerParameterType.Trigger });
            var social = Layer(AvatarAnimatorDriver.SocialLayerName);
            var jump = Layer(AvatarAnimatorDriver.JumpLayerName);
            foreach (var clip in SocialClipTable.Parse(null).Values)
                (clip.Clip.StartsWith("AN_Jump_") ? jump : social).states.Add(new RuntimeAnimatorController.StandInState { name = clip.Clip, length = clip.Seconds, loop = clip.Loop });
            controller.standInLayers.Add(new RuntimeAnimatorController.StandInLayer { name = "Base Layer" });
            controller.standInLayers.Add(social);
            controller.standInLayers.Add(jump);
            return controller;
        }

        static RuntimeAnimatorController.StandInLayer Layer(string name)
        {
            var layer = new RuntimeAnimatorController.StandInLayer { name = name };
            layer.states.Add(new RuntimeAnimatorController.StandInState { name = AvatarAnimatorDriver.EmptyStateName });
            return layer;
        }

        static GameObject FurniturePrefab(string catalogId) => Engine.CreatePrefab("Furniture_" + catalogId, go =>
        {
            go.AddComponent<NetworkObject>();
            var box = go.AddComponent<BoxCollider>();
            box.size = FurnitureSize;
            box.center = new Vector3(0f, FurnitureSize.y * 0.5f, 0f);
            var placed = go.AddComponent<PlacedFurniture>();
            placed.footprint = box;
            placed.isFlat = catalogId.StartsWith("rug_");
            if (catalogId.StartsWith("lamp_"))
            {
                var bulb = new GameObject("Bulb");
                bulb.transform.SetParent(go.transform, false);
                bulb.transform.localPosition = new Vector3(0f, FurnitureSize.y, 0f);
                bulb.AddComponent<Light>().type = LightType.Point;
            }
            // A Durak table's top is its largest renderer (DurakTableLayout.Measure): a blank box mesh.
            if (System.Array.IndexOf(HomeFurniture.DurakTableIds, catalogId) >= 0)
            {
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(box.center, FurnitureSize) };
                go.AddComponent<MeshRenderer>();
            }
            var entry = InteractCatalog.Find(catalogId);
            bool seating = SeatingFurniture.TryGetValue(catalogId, out var kind);
            if (!seating && (entry == null || !entry.HasSeat)) return;
            var seat = new GameObject("Seat");
            seat.transform.SetParent(go.transform, false);
            seat.transform.localPosition = entry != null && entry.HasSeat ? entry.Seat : new Vector3(0f, FurnitureSize.y, 0f);
            var exit = new GameObject("SeatExit");
            exit.transform.SetParent(go.transform, false);
            exit.transform.localPosition = entry != null && entry.HasSeat ? entry.Exit : new Vector3(0f, 0f, 0.72f);
            seat.AddComponent<SeatAnchor>().Configure(1, null, exit.transform, kind);
        });
    }
}
