// Stand-in for the Unity player: program "raltevio", the client's part (002). Its scene is what ClientBoot.cs says it
// holds: a NetworkManager with UnityTransport (the player prefab set: the menu backdrop and the creator stage copy its
// "Model"), the main camera, and the object that carries ClientBoot, which builds the rest at run time.
// Blank placeholders for the art the client reads: the avatar's modular body in the player prefab's "Model" (a
// SkinnedMeshRenderer per mesh that TripoV2/modules.json names, no mesh), MenuAssets (font, room materials, the
// reaction and dance clips of SocialClipTable at their lengths), CozyAudioLibrary (a second of silence per file of
// the audio bank), the day and night window-view textures, the Durak cards' atlas, and the glass of the mirror furniture.
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Server;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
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
            ModularBody(playerPrefab.transform.Find("Model"));
            Engine.RegisterResource(MenuAssets.ResourcePath, Menu());
            Engine.RegisterResource(CozyAudioLibrary.ResourcePath, AudioLibrary());
            foreach (string path in new[] { WindowViews.DayTextureResource, WindowViews.NightTextureResource, Client.Cards.CardAtlas.TextureResource })
                Engine.RegisterResource(path, new Texture2D(4, 4) { name = path.Substring(path.LastIndexOf('/') + 1) });
            foreach (string id in new[] { "mirror_floor_01", "mirror_wall_01" })
                MirrorGlass(Resources.Load<GameObject>(HomeFurniture.PrefabFolder + id).transform);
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

        static void ModularBody(Transform model)
        {
            var modules = CozyJson.Deserialize<TripoModulesDto>(Resources.Load<TextAsset>(ModularAvatarView.ResourceDir + "modules").text);
            var meshes = new System.Collections.Generic.List<string>(modules.Base.Values);
            meshes.AddRange(modules.Face);
            foreach (var module in modules.Modules) meshes.Add(module.Mesh);
            foreach (string mesh in meshes)
                Engine.CreatePrefab(mesh, go => go.AddComponent<SkinnedMeshRenderer>()).transform.SetParent(model, false);
        }

        /// <summary>The glass MirrorSurface finds by its name: a thin pane 0.5 × 1.2 m, 0.9 m up, facing the item's front.</summary>
        static void MirrorGlass(Transform mirror) => Engine.CreatePrefab("Mirror", go =>
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Mirror", bounds = new Bounds(Vector3.zero, new Vector3(0.5f, 1.2f, 0.01f)) };
            go.AddComponent<MeshRenderer>();
            go.transform.localPosition = new Vector3(0f, 0.9f, 0f);
        }).transform.SetParent(mirror, false);

        static MenuAssets Menu()
        {
            var menu = ScriptableObject.CreateInstance<MenuAssets>();
            menu.font = new Font("CozySans");
            Material Lit(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            (menu.floor, menu.wall, menu.trim) = (Lit("Floor"), Lit("Wall"), Lit("Trim"));
            var emotes = new System.Collections.Generic.List<AnimationClip>();
            var dances = new System.Collections.Generic.List<AnimationClip>();
            foreach (var clip in SocialClipTable.Parse(null).Values)
                if (clip.Category == "reaction" || clip.Category == "dance")
                    (clip.Category == "dance" ? dances : emotes).Add(new AnimationClip { name = clip.Clip, length = clip.Seconds });
            (menu.emotes, menu.dances) = (emotes.ToArray(), dances.ToArray());
            return menu;
        }

        static CozyAudioLibrary AudioLibrary()
        {
            var library = ScriptableObject.CreateInstance<CozyAudioLibrary>();
            foreach (var sound in CozyAudioBank.Load(out _).Sounds)
                foreach (string file in sound.Files)
                    library.entries.Add(new CozyAudioLibrary.Entry { path = file, clip = AudioClip.Create(file, 44100, 1, 44100, false) });
            return library;
        }
    }
}
