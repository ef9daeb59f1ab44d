/*
 * Runs the cozytable program through CozyPlayer and checks it from the outside. The tests cover
 * the menu-to-table scene changes, the hand count, paging and selection, and the --cards and
 * --screen arguments. They also cover the capture mode that checks layout, writes a PNG and quits;
 * the same capture from a separate dotnet process; and the table's camera, candle and fur
 * components. Each test builds its own CozyPlayer in a using statement so the engine is reset
 * afterwards, and each capture file goes to a unique temp path that a finally block deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CozyTable.Presentation;
using RalteVio.Player;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using WelviFen.Environment;
using Xunit;
using static RalteVio.Tests.CozyTable.CozyPlayer;

namespace RalteVio.Tests.CozyTable
{
    [Collection("Engine")]
    public sealed class CozyTableTests
    {
        /// <summary>
        /// A new GUID per call keeps repeated or parallel runs from sharing a file.
        /// </summary>
        static string TempPng() => Path.Combine(Path.GetTempPath(), "cozytable-" + Guid.NewGuid().ToString("N") + ".png");

        static (int w, int h) PngSize(string path)
        {
            // Requires the fixed eight-byte signature, then reads width and height as big-endian
            // 32-bit integers at offsets 16 and 20, where a PNG's header chunk keeps them. For
            // example, bytes 0, 0, 7, 128 read as 7·256 + 128 = 1920.
            var b = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, b.Take(8).ToArray());
            int Be(int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
            return (Be(16), Be(20));
        }

        // Job 22: GameBootstrap → MainMenu → "Открыть прототип" → table; "?" help; "‹ Меню" back.
        [Fact]
        public void Bootstrap_opens_the_menu_then_the_table_and_back_with_help()
        {
            using var p = new CozyPlayer();
            Assert.Equal("MainMenu", p.Scene);
            Assert.True(Application.runInBackground);
            p.OpenTable();
            Assert.Equal("CozyLivingRoom", p.Scene);
            p.Click("?");
            Assert.Equal("Выберите карту касанием. Это макет, без правил.", Label("Status").text);
            p.Click("‹ Меню");
            Assert.Equal("MainMenu", p.Scene);
            Assert.True(HasButton("Открыть прототип"));
        }

        // Job 23: 6 / 12 / 24 rebuild the hand, paging past 8, a clicked card rises by 22 (once) and is named.
        [Fact]
        public void Hand_buttons_rebuild_the_hand_and_a_clicked_card_rises_and_is_named()
        {
            using var p = new CozyPlayer();
            p.OpenTable();
            // Six cards fit on one page, so there is no next-page button. Twelve cards show only
            // eight, the page size.
            Assert.Equal(6, Cards().Length);
            Assert.False(HasButton("›"));
            p.Click("12 карт");
            Assert.Equal(8, Cards().Length);
            Assert.Equal("1–8 / 12", Label("Page").text);
            Assert.Equal("Борис\n12 карт · ваша рука", Label("Player label").text);
            p.Click("24 карты");
            Assert.Equal("1–8 / 24", Label("Page").text);
            p.Click("6 карт");
            Assert.Equal(6, Cards().Length);
            Assert.False(HasButton("‹"));

            // Two clicks on the same card raise it by 22 only once, and the status line names the
            // card.
            var card = Cards()[1];
            float y = card.anchoredPosition.y;
            card.GetComponent<Button>().onClick.Invoke();
            card.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(y + 22, card.anchoredPosition.y, 3);
            Assert.Equal("Выбрана: 7 черви · демонстрация", Label("Status").text);
        }

        // Paging: › steps forward, ‹ steps back, both wrap; the page label and the first card follow.
        [Theory]
        [InlineData("12 карт", "›", "9–12 / 12", 8, "A пики")]
        [InlineData("12 карт", "››", "1–8 / 12", 0, "6 пики")]
        [InlineData("12 карт", "‹", "9–12 / 12", 8, "A пики")]
        [InlineData("24 карты", "‹", "17–24 / 24", 16, "K пики")]
        [InlineData("24 карты", "‹‹", "9–16 / 24", 8, "A пики")]
        public void Paging_steps_and_wraps(string count, string presses, string page, int first, string firstName)
        {
            using var p = new CozyPlayer();
            p.OpenTable();
            p.Click(count);
            // Each character of presses is one click on the button with that caption, so "››" is
            // two presses of ›.
            foreach (var c in presses) p.Click(c.ToString());
            Assert.Equal(page, Label("Page").text);
            var cards = Cards();
            // Card names carry the card's index in the whole hand, so the first card on page 9–12
            // is Card 8. From the first page, ‹ wraps to the last page.
            Assert.Equal("Card " + first, cards[0].name);
            cards[0].GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Выбрана: " + firstName + " · демонстрация", Label("Status").text);
        }

        // --cards N sets the starting count, clamped to 1..36; an unreadable value leaves 6.
        [Theory]
        [InlineData("12", 12)]
        [InlineData("40", 36)]
        [InlineData("0", 1)]
        [InlineData("много", 6)]
        public void Cards_argument_sets_the_starting_hand(string value, int count)
        {
            // The value follows --cards: 40 is clamped to 36, 0 to 1, and text that is not a
            // number leaves the default 6. At most 8 cards are on screen.
            using var p = new CozyPlayer("--cards", value);
            p.OpenTable();
            Assert.Equal("Борис\n" + count + " карт · ваша рука", Label("Player label").text);
            Assert.Equal(Math.Min(8, count), Cards().Length);
        }

        // Job 24: from the menu to the table, layout checked (every button on screen), first card clicked, PNG at the
        // screen's size, CAPTURE_OK, quit.
        [Theory]
        [InlineData(null, 1920, 1080)]
        [InlineData("1080x1920", 1080, 1920)]
        [InlineData("2560x1080", 2560, 1080)]
        public void Capture_checks_the_layout_clicks_the_first_card_writes_the_png_and_quits(string screen, int w, int h)
        {
            var png = TempPng();
            // Without --screen the capture uses the 1920 × 1080 size; both forms ask for 24 cards.
            var args = screen == null ? new[] { "--capture", png, "--cards", "24" } : new[] { "--capture", png, "--cards", "24", "--screen", screen };
            using var p = new CozyPlayer(args);
            // Five seconds of game time leave the capture room to finish, and it must have asked
            // to quit by then.
            p.Step(5 * 60);
            try
            {
                Assert.True(Engine.QuitRequested);
                Assert.Equal("CozyLivingRoom", p.Scene);
                // No layout check may report an element out of bounds. The log must hold the card
                // selection check and the layout size, and the capture result must be its last
                // line.
                Assert.DoesNotContain(p.Log, l => l.StartsWith("LAYOUT_OUT_OF_BOUNDS"));
                Assert.Contains("CARD_SELECTION_OK", p.Log);
                Assert.Contains("LAYOUT_SIZE: " + w + "x" + h, p.Log);
                Assert.Equal("CAPTURE_OK: " + png, p.Log.Last());
                Assert.Equal((w, h), PngSize(png));
                // The capture clicks the first card, so that card's name appears in the status
                // line.
                Assert.Equal("Выбрана: 6 пики · демонстрация", Label("Status").text);
            }
            finally { File.Delete(png); }
        }

        [Fact]
        public void Capture_menu_shoots_the_menu_without_the_table_checks()
        {
            var png = TempPng();
            // Capturing the menu stops at MainMenu, so no table check is logged and the default
            // size is used.
            using var p = new CozyPlayer("--capture", png, "--capture-menu", "x");
            p.Step(5 * 60);
            try
            {
                Assert.True(Engine.QuitRequested);
                Assert.Equal("MainMenu", p.Scene);
                Assert.DoesNotContain("CARD_SELECTION_OK", p.Log);
                Assert.Contains("CAPTURE_OK: " + png, p.Log);
                Assert.Equal((1920, 1080), PngSize(png));
            }
            finally { File.Delete(png); }
        }

        // The capture from the Player's own command line: real clock, --frames as a bound, exit code 0.
        [Fact]
        public void Player_command_line_runs_the_capture_and_exits()
        {
            var png = TempPng();
            var data = Path.Combine(Path.GetTempPath(), "cozytable-data-" + Guid.NewGuid().ToString("N"));
            // The Player assembly runs under dotnet as its own process. Its output is redirected
            // so the markers can be checked, and it is shown in the failure message if the exit
            // code is not 0.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // --frames 900 bounds the run, and --data points at a fresh temp folder that is
            // removed with the PNG afterwards.
            foreach (var a in new[] { typeof(PlayerHost).Assembly.Location, "cozytable", "--capture", png, "--frames", "900", "--data", data }) psi.ArgumentList.Add(a);
            try
            {
                using var proc = Process.Start(psi);
                // Reading all output before WaitForExit keeps a full output pipe from stalling the
                // child, and the wait is still capped at 60 s.
                string output = proc.StandardOutput.ReadToEnd();
                Assert.True(proc.WaitForExit(60000));
                Assert.True(proc.ExitCode == 0, output);
                Assert.Contains("CARD_SELECTION_OK", output);
                Assert.Contains("CAPTURE_OK: " + png, output);
                Assert.Equal((1920, 1080), PngSize(png));
            }
            finally { File.Delete(png); if (Directory.Exists(data)) Directory.Delete(data, true); }
        }

        // Job 25: SeatedCamera's fixed pose, looking at the table, 54° in landscape.
        [Fact]
        public void Seated_camera_takes_its_pose_at_the_table()
        {
            using var p = new CozyPlayer();
            p.OpenTable();
            var cam = Camera.main;
            Assert.NotNull(cam.GetComponent<SeatedCamera>());
            Assert.Equal(new Vector3(0, 1.95f, -2.35f), cam.transform.position);
            // The camera must face (0, 0.7, 0.55). A dot product of unit vectors above 0.9999
            // means the angle is under about 0.8°.
            var towards = (new Vector3(0, .7f, .55f) - cam.transform.position).normalized;
            Assert.True(Vector3.Dot(cam.transform.forward, towards) > 0.9999f);
            Assert.Equal(54f, cam.fieldOfView);
        }

        // A change of screen size rebuilds the table for the new orientation; portrait widens the camera to 95°.
        [Fact]
        public void Resizing_to_portrait_rebuilds_the_table_and_widens_the_camera()
        {
            using var p = new CozyPlayer();
            p.OpenTable();
            Assert.Equal(23, Label("Opponent label").fontSize);
            // Two frames after the switch to portrait, the opponent label's font size, the card
            // width and the field of view have their portrait values.
            Engine.SetScreen(1080, 1920);
            p.Step(2);
            Assert.Equal(30, Label("Opponent label").fontSize);
            Assert.Equal(142f, Cards()[0].sizeDelta.x);
            Assert.Equal(95f, Camera.main.fieldOfView);
        }

        // Job 25: the candle's light follows the noise within 1 ± amount and the flame keeps its volume; a baked light
        // is left alone.
        [Fact]
        public void Candle_flickers_its_light_and_flame_unless_the_light_is_baked()
        {
            using var p = new CozyPlayer();
            float baseIntensity = 0;
            Vector3 flame0 = default;
            // Base values are taken in the sceneLoaded callback because frames have already run,
            // and flickered them, by the time OpenTable returns. The handler is removed in
            // finally.
            UnityEngine.Events.UnityAction<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> loaded = (scene, mode) =>
            {
                var c = All<CP_CandleFlicker>().Single();   // after Awake, before the first Update
                baseIntensity = c.candleLight.intensity;
                flame0 = c.flame.localScale;
            };
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += loaded;
            try { p.OpenTable(); } finally { UnityEngine.SceneManagement.SceneManager.sceneLoaded -= loaded; }
            var candle = All<CP_CandleFlicker>().Single();
            var seen = new System.Collections.Generic.HashSet<float>();
            for (int i = 0; i < 40; i++)
            {
                p.Step();
                // The ratio to the base intensity must stay within 1 ± amount, with 1e-4 slack for
                // float error.
                float f = candle.candleLight.intensity / baseIntensity;
                Assert.InRange(f, 1 - candle.amount - 1e-4f, 1 + candle.amount + 1e-4f);
                seen.Add(f);
                var s = candle.flame.localScale;   // taller by f, narrower by 2 - f
                // The flame scale is the base scale times f on y and 2 - f on x and z; for
                // example, f = 1.1 gives 1.1 on y and 0.9 across.
                Assert.True((new Vector3(flame0.x * (2 - f), flame0.y * f, flame0.z * (2 - f)) - s).magnitude < 1e-5f);
            }
            // More than 20 distinct ratios in 40 frames shows that the light really varies.
            Assert.True(seen.Count > 20);

            candle.candleLight.intensity = baseIntensity;
            // Once the light reports itself as baked, ten frames must leave the reset intensity as
            // it is.
            candle.candleLight.bakingOutput = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Baked, isBaked = true };
            p.Step(10);
            Assert.Equal(baseIntensity, candle.candleLight.intensity);
        }

        // Job 25: the rug grows 8 fur shells with their own materials; disabling clears them, enabling rebuilds once.
        [Fact]
        public void Shell_fur_builds_its_shells_and_clears_them_when_disabled()
        {
            using var p = new CozyPlayer();
            p.OpenTable();
            var fur = All<CP_ShellFur>().Single();
            Assert.Equal(8, fur.ShellCount);
            var shells = fur.source.GetComponentsInChildren<MeshRenderer>().Where(r => r != fur.source).ToArray();
            Assert.Equal(8, shells.Length);
            // Shell i of 8 has height i/8, from 1/8 up to 1, and render queue 2450 + i, so outer
            // shells draw later. Each shell shares the source mesh.
            for (int i = 1; i <= 8; i++)
            {
                var m = shells[i - 1].sharedMaterial;
                Assert.Equal(i / 8f, m.GetFloat("_ShellH"));
                Assert.Equal(fur.furLength, m.GetFloat("_FurLength"));
                Assert.Equal(2450 + i, m.renderQueue);
                Assert.Equal("Fur_" + i, m.name);
                Assert.Same(fur.source.GetComponent<MeshFilter>().sharedMesh, shells[i - 1].GetComponent<MeshFilter>().sharedMesh);
            }
            // The base fur material stays at height 0, since each shell has its own material.
            Assert.Equal(0f, fur.furMaterial.GetFloat("_ShellH"));

            // Disabling removes every shell after a frame. Enabling, disabling and enabling again
            // within one frame must end with 8 children, not a double set.
            fur.enabled = false;
            p.Step();
            Assert.Equal(0, fur.ShellCount);
            Assert.Equal(0, fur.source.transform.childCount);
            fur.enabled = true;
            fur.enabled = false;
            fur.enabled = true;
            p.Step();
            Assert.Equal(8, fur.source.transform.childCount);
        }
    }
}
