// Stand-in for the Unity player: program "cozytable" (001_CozyTable). The scenes its code expects, built in code:
// a bootstrap scene with GameBootstrap; "MainMenu" and "CozyLivingRoom" with a PrototypeScreen (blank placeholder font
// and sprites), a main camera (SeatedCamera at the table), a candle with CP_CandleFlicker and a fur rug with CP_ShellFur.
using System.Collections.Generic;
using System.Reflection;
using CozyTable.Core;
using CozyTable.Presentation;
using CozyTable.UI;
using UnityEngine;
using UnityEngine.StandIn;
using WelviFen.Environment;

namespace RalteVio.Player
{
    /// <summary>
    /// Registers three scenes with the Engine, each built in code on load: the boot scene holds
    /// only a GameBootstrap, the menu scene a main camera and a main-menu PrototypeScreen, and the
    /// table scene a seated camera, a non-menu screen, a flickering lit candle and a rug with shell
    /// fur. The font and six 1×1 sprites are made once in Register and shared by every screen built
    /// later.
    /// </summary>
    public sealed class CozyTableProgram : IPlayerProgram
    {
        public const string BootScene = "Bootstrap", MenuScene = "MainMenu", TableScene = "CozyLivingRoom";

        public string FirstScene => BootScene;
        public IEnumerable<Assembly> Assemblies => new[] { typeof(GameBootstrap).Assembly };

        public void Register(PlayerHost host)
        {
            var font = new Font("LegacyRuntime");
            var sprites = new Dictionary<string, Sprite>();
            foreach (var n in new[] { "roundedPanel", "cardPanel", "club", "diamond", "heart", "spade" })
                sprites[n] = Sprite.Create(new Texture2D(1, 1) { name = n }, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));

            void Screen(bool mainMenu)
            {
                var s = new GameObject("Prototype Screen").AddComponent<PrototypeScreen>();
                s.mainMenu = mainMenu;
                s.font = font;
                s.roundedPanel = sprites["roundedPanel"]; s.cardPanel = sprites["cardPanel"];
                s.club = sprites["club"]; s.diamond = sprites["diamond"]; s.heart = sprites["heart"]; s.spade = sprites["spade"];
            }

            Camera MainCamera()
            {
                var go = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
                return go.GetComponent<Camera>();
            }

            Engine.RegisterScene(BootScene, () => new GameObject("Bootstrap", typeof(GameBootstrap)));

            Engine.RegisterScene(MenuScene, () =>
            {
                MainCamera();
                Screen(true);
            });

            Engine.RegisterScene(TableScene, () =>
            {
                MainCamera().gameObject.AddComponent<SeatedCamera>();
                Screen(false);

                var candle = new GameObject("CP_Candle");
                candle.transform.position = new Vector3(.35f, .78f, .4f);
                var light = new GameObject("Candle Light", typeof(Light));
                light.transform.SetParent(candle.transform, false);
                light.transform.localPosition = new Vector3(0, .12f, 0);
                light.GetComponent<Light>().intensity = 1.5f;
                var flame = new GameObject("Flame");
                flame.transform.SetParent(candle.transform, false);
                flame.transform.localPosition = new Vector3(0, .1f, 0);
                flame.transform.localScale = new Vector3(.02f, .04f, .02f);
                var flicker = candle.AddComponent<CP_CandleFlicker>();
                flicker.candleLight = light.GetComponent<Light>();
                flicker.flame = flame.transform;

                var rug = new GameObject("CP_FurRug", typeof(MeshFilter), typeof(MeshRenderer));
                rug.transform.position = new Vector3(0, .01f, .8f);
                rug.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "Rug" };
                rug.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Rug" };
                var furMaterial = new Material(Shader.Find("WelviFen/ShellFur")) { name = "Fur" };
                furMaterial.SetFloat("_ShellH", 0);
                furMaterial.SetFloat("_FurLength", 0);
                var fur = rug.AddComponent<CP_ShellFur>();
                fur.source = rug.GetComponent<MeshRenderer>();
                fur.furMaterial = furMaterial;
            });
        }
    }
}
