/*
 * Drives a live server, backend and client through ServerRun with scripted input lines (clicks by
 * label or by screen coordinates, keys, typing, holds and waits). Each test then checks the shown
 * UI text, the local avatar's state or the server log. The tests share the Me and Him shortcuts,
 * the Shown scan of active Text components, and Place, which puts furniture from the local owner's
 * inventory through the server's placement RPC. The long chat test is one ordered session: the
 * other player speaks before she joins, so that line must reach her as history. One test needs no
 * server: it checks line formatting, the log's cap of 120 and the emote wheel's sectors.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Player;
using RalteVio.Shared.Protocol;
using RalteVio.Tests.Server;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>Jobs 7 to 10: chat, moving and seats, emotes, pair actions, through the Player's scenes on its typed input.</summary>
    [Collection("Engine")]
    public sealed class ChatMovesEmotesPairsTests
    {
        /// <summary>
        /// Him is the avatar of OtherPlayer.Current, the second player that run.Other commands
        /// drive.
        /// </summary>
        static PlayerAvatar Me => PlayerAvatar.Local;
        static PlayerAvatar Him => OtherPlayer.Current.Avatar;

        /// <summary>Some text shown now holds this part (chat log lines carry their rich-text colours).</summary>
        static bool Shown(string part) => Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.isActiveAndEnabled && t.text.Contains(part));

        /// <summary>The owner places an item of her inventory through the server's own placement (HomeFurniture).</summary>
        static void Place(ServerRun run, string catalogId, float x, float z, float yaw)
        {
            // Both players' BackendClients are in the scene, so the local one is the one that is
            // not the other player's.
            var backend = Object.FindObjectsByType<BackendClient>(FindObjectsSortMode.None).First(b => b != OtherPlayer.Current.Backend);
            // The inventory instance id is what both the placement RPC and
            // PlacedFurniture.FindByInstance key on.
            string item = run.Call<InventoryResponse>("GET", "/me/inventory", null, backend.Profile.Data.AccessToken).Items.First(i => i.CatalogId == catalogId).ItemInstanceId;
            Me.RequestPlaceFurnitureRpc(new FixedString64Bytes(item), new FixedString64Bytes(catalogId), new Vector3(x, 0f, z), yaw);
            // Placement completes on the server, so the test waits until the placed piece with
            // that instance exists.
            Assert.True(run.Until(() => PlacedFurniture.FindByInstance(item) != null));
        }

        [Fact]
        public void Chat_history_on_join_send_denial_filter_bubbles_settings_and_join_leave_lines()
        {
            using var run = new ServerRun(backend: true, client: true);
            // run.Other returns null when the command succeeded; he goes home, says a line with a
            // word the filter masks, and creates an invite, all before she joins.
            Assert.Null(run.Other("home"));
            Assert.Null(run.Other("say", "ну ты сука"));
            Assert.Null(run.Other("invite"));
            // The name screen is answered through ConsoleInput lines queued ahead, which the run
            // then consumes.
            foreach (string line in new[] { "type Аня", "key Enter", "click Готово" }) ConsoleInput.Enqueue(line);
            Assert.True(run.Until(() => ConsoleInput.Idle && ServerRun.Screen.MainMenuVisible, 0.1f));   // the creator's wait: 10 frames a second
            // The predicate waits until her avatar exists after she joins by his invite code.
            Assert.True(run.Input(() => Me != null, "click Войти по коду", "type " + OtherPlayer.Current.InviteCode, "key Enter"));
            Assert.True(run.Until(() => Shown("Аня приш") && Shown("Боря дома")));                 // пришла or пришёл: the body decides
            // The history line arrives masked while the filter is still on.
            Assert.True(Shown("<b>Боря</b></color>: ну ты ****") && ChatBubbles.Instance.TextOver(Him) == null);   // history pops no bubble

            // Chat is opened and "Ку" is sent, then "Ещё" is sent straight after and trips the
            // rate limit, shown as a local line in its own colour.
            Assert.True(run.Input(() => Shown("<color=#FF9E8A>Не так быстро — подожди секунду.</color>"),
                "key Enter", "type Ку", "key Enter", "key Enter", "type Ещё", "key Enter"));       // the second line too soon
            // The denied line never reaches the log, and her accepted line shows as her bubble.
            Assert.True(Shown("<b>Аня</b></color>: Ку") && !Shown(": Ещё") && ChatBubbles.Instance.TextOver(Me) == "Ку");
            Assert.Null(run.Other("say", "сука"));
            // A live line from him, unlike history, does pop a bubble, masked like the log.
            Assert.True(run.Until(() => ChatBubbles.Instance.TextOver(Him) == "****"));

            // The chat rows of the settings: filter off, bubbles off, the font one size up.
            Assert.True(run.Input(() => GameSettings.Current.ChatFontSize == 2, "key Escape", "click Настройки", "click Профиль",
                "click 1419 433", "click 1419 505", "click 1419 361", "click Применить", "click Назад", "click Продолжить"));
            // After the settings the unmasked text shows, his bubble is hidden, and font step 2 is
            // read back as size 30.
            Assert.True(Shown(": ну ты сука") && !ChatBubbles.Instance.IsShowing(Him) && ChatSettings.FontSize == 30);

            // Scrolled up one line as the log keeps its 120: new lines keep the view on the oldest, not past it.
            Assert.True(run.Input(() => ChatUi.Instance.IsOpen, "key Enter"));
            // 120 lines fill the log to its cap.
            for (int i = 0; i < 120; i++) ChatLog.AddLocal("строка " + i);
            // Vector2Control's non-public Add is invoked by reflection to push a scroll delta of
            // (0, 1) into the mouse.
            typeof(InputControl).Assembly.GetType("UnityEngine.InputSystem.Controls.Vector2Control").GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Mouse.current.scroll, new object[] { new Vector2(0f, 1f) });
            run.Step(2);
            // 120 more lines push every earlier line out of the log.
            for (int i = 0; i < 120; i++) ChatLog.AddLocal("новая " + i);
            run.Step(2);
            Assert.True(Shown(">новая 0</color>") && !Shown("новая 1"));

            // She leaves (the menu shows no chat) and comes back: her leave line and return line, and the earlier lines again.
            Assert.True(run.Input(() => ServerRun.Screen.MainMenuVisible, "key Escape", "click Выйти"));
            var ui = new System.IO.StringWriter();
            var console = System.Console.Out;
            // Console.Out is redirected to capture the "ui" command's screen dump, and the finally
            // restores it even if the assert throws.
            System.Console.SetOut(ui);
            try { Assert.True(run.Input(() => true, "wait 30", "ui")); } finally { System.Console.SetOut(console); }
            Assert.Contains("Войти по коду", ui.ToString());
            // The menu dump must hold no chat line.
            Assert.DoesNotContain("новая 119", ui.ToString());
            Assert.True(run.Input(() => Shown("Аня вернул") && Shown("Аня уш"), "click Войти по коду", "key Enter"));
            // Her earlier line comes back, now flagged as history.
            Assert.NotNull(ChatLog.FindPlayerLine("Ку", fromHistory: true));
            run.Other("leave");                                                  // his home closes, she goes home: a new chat
            // One step longer than ChatServer.ReturnWindowSeconds lets the return window run out.
            run.Step(1, ChatServer.ReturnWindowSeconds + 1f);
            // Back in her own home the chat is new, so "Ку" is gone from the log.
            Assert.True(run.Until(() => Shown("Аня дома") && !ChatLog.Lines.Any(l => l.Text == "Ку")));
        }

        [Fact]
        public void Chat_lines_render_escaped_by_kind_the_log_keeps_120_newest_found_first_and_the_wheel_maps_its_sectors()
        {
            var sb = new StringBuilder();
            ChatUi.AppendLine(sb, new ChatLine { Kind = ChatLineKind.Player, Name = "<b>Ян", Text = "ну <i>сука", Filtered = "ну <i>****", Color = 0xFFB38AFFu }, true);
            // Each '<' in the name and text gets a zero-width space after it so the tags render
            // literally; with the flag true the filtered text is used, and colour 0xFFB38AFF
            // prints as #FFB38A.
            Assert.Equal("<color=#FFB38A><b><\u200Bb>Ян</b></color>: ну <\u200Bi>****", sb.ToString());
            sb.Clear();
            ChatUi.AppendLine(sb, new ChatLine { Kind = ChatLineKind.System, Text = "Ян ушёл" }, true);
            ChatUi.AppendLine(sb, new ChatLine { Kind = ChatLineKind.Local, Text = "<b>" }, false);
            // A system line is italic in #EBD7B4, and a local line is in #FF9E8A and escaped the
            // same way.
            Assert.Equal("<color=#EBD7B4><i>Ян ушёл</i></color><color=#FF9E8A><\u200Bb></color>", sb.ToString());

            ChatLog.Clear();
            ChatLog.Add(new ChatLine { Kind = ChatLineKind.Player, Text = "раз", Name = "старое" });
            ChatLog.Add(new ChatLine { Kind = ChatLineKind.Player, Text = "раз", Name = "новое" });
            ChatLog.Add(new ChatLine { Kind = ChatLineKind.Player, Text = "раз", Name = "из истории", FromHistory = true });
            // With false, the history line is skipped, and of the two live matches the newer one
            // is returned.
            Assert.Equal("новое", ChatLog.FindPlayerLine("раз", false).Name);
            // Three player lines plus 118 local lines make 121, one more than the cap.
            for (int i = 0; i < 118; i++) ChatLog.AddLocal("строка " + i);
            Assert.Equal(120, ChatLog.Lines.Count);
            Assert.Equal("новое", ChatLog.Lines[0].Name);                                        // the 121st dropped the oldest
            Assert.Equal(ChatLineKind.Local, ChatLog.Lines[119].Kind);
            ChatLog.Clear();

            // A short offset yields -1, and with 0 sectors even a long offset does.
            Assert.Equal(-1, EmoteWheel.SectorFromOffset(new Vector2(0f, 69f), 9, EmoteWheel.DeadZone));
            Assert.Equal(-1, EmoteWheel.SectorFromOffset(Vector2.up * 200f, 0, EmoteWheel.DeadZone));
            Assert.Equal(0, EmoteWheel.SectorFromOffset(new Vector2(-35f, 200f), 8, EmoteWheel.DeadZone));   // 350° wraps to the top
            // Each sector's own direction at Radius maps back to that sector.
            for (int i = 0; i < 9; i++) Assert.Equal(i, EmoteWheel.SectorFromOffset(EmoteWheel.SectorDirection(i, 9) * EmoteWheel.Radius, 9, EmoteWheel.DeadZone));
        }

        [Fact]
        public void Walk_run_jump_sit_on_a_free_seat_lie_on_a_bed_and_stand_up()
        {
            using var run = ServerRun.Home(other: true);
            Place(run, "armchair_01", 3.4f, 2.8f, 270f);
            Place(run, "bed_01", 0.6f, 0.9f, 0f);
            Assert.Null(run.Other("sit"));                                                        // he takes the armchair
            float x = Me.transform.position.x;
            // Holding W for 60 frames takes her to the armchair he sits in, and E there is
            // refused.
            Assert.True(run.Input(() => Shown("Место занято"), "hold W 60", "key E", "wait 20"));
            Assert.InRange(Me.transform.position.x - x, 1.2f, 1.45f);                            // a second's walk at 1.3 m/s
            Assert.False(Me.IsSeated);

            // Once he stands the armchair is free, so the next E seats her.
            Assert.Null(run.Other("stand"));
            Assert.True(run.Input(() => Me.IsSeated && Shown("E / Пробел — встать"), "key E"));
            Assert.True(run.Input(() => !Me.IsSeated, "wait 20", "key Space"));                   // Space stands up, no jump
            // JumpSeq still at 0 shows that no jump was started.
            Assert.Equal(0, Me.Social.Value.JumpSeq);
            x = Me.transform.position.x;
            // Holding S with LeftShift for 30 frames runs her back.
            Assert.True(run.Input(() => true, "hold S LeftShift 30"));
            Assert.InRange(x - Me.transform.position.x, 1.2f, 1.45f);                            // half a second's run at 2.6 m/s
            Assert.True(run.Input(() => Me.IsAirborne && Me.transform.position.y > 0.3f, "key Space"));
            Assert.True(run.Until(() => !Me.IsAirborne && Me.transform.position.y < 0.01f));

            // She walks right to the bed; E there lies her down instead of seating her.
            Assert.True(run.Input(() => Me.IsLying && Shown("E / Пробел — встать"), "hold D 60", "key E"));
            Assert.Equal(AvatarAnimatorDriver.ActionKind.Bed, Me.GetComponent<AvatarAnimatorDriver>().CurrentActionKind);
            // E while lying starts the getting-up state, which ends on its own.
            Assert.True(run.Input(() => Me.Social.Value.GettingUp, "wait 20", "key E"));
            Assert.True(run.Until(() => !Me.IsSeated && !Me.Social.Value.GettingUp));
        }

        [Fact]
        public void Emotes_on_keys_1_to_4_the_wheel_by_click_and_by_holding_T_and_the_other_players()
        {
            using var run = ServerRun.Home(other: true);
            var driver = Me.GetComponent<AvatarAnimatorDriver>();
            // Digit1 plays the wave clip and shows its text over her head.
            Assert.True(run.Input(() => Shown("Привет!") && driver.CurrentSocialClip == "AN_Wave", "key Digit1"));   // over her head
            // The HUD button opens the wheel, and clicking "Танец 2" starts looping emote 8.
            Assert.True(run.Input(() => Shown("Танцую!") && Me.Social.Value.LoopEmote == 8 && driver.CurrentSocialClip == "AN_Dance_02",
                "wait 60", "click Эмоции (T)", "click Танец 2"));
            // T held and let go with the pointer over a sector (here where the HUD button left it: "Не знаю").
            Assert.True(run.Input(() => !EmoteWheel.IsOpen && driver.CurrentSocialClip == "AN_Shrug" && Shown("Не знаю…"),
                "wait 60", "click Эмоции (T)", "click Эмоции (T)", "hold T 20"));
            // His emote 3 plays the clap on his avatar and shows its text to her.
            Assert.Null(run.Other("emote", "3"));
            Assert.True(run.Until(() => Him.GetComponent<AvatarAnimatorDriver>().CurrentSocialClip == "AN_Clap" && Shown("Браво!")));

            // Digit4 pressed straight after Space, while she is in the air, is refused.
            Assert.True(run.Input(() => Shown("Сейчас это сделать нельзя."), "wait 60", "key Space", "key Digit4"));   // no dance in the air
            Assert.True(run.Input(() => !EmoteWheel.IsOpen && !Shown("Пауза"), "click Эмоции (T)", "key Escape"));            // Esc closes the wheel only
        }

        [Fact]
        public void Pair_actions_request_decline_accept_invites_answered_by_keys_and_cancel()
        {
            using var run = ServerRun.Home(other: true);
            // He walks toward her until the pair prompt appears.
            Assert.Null(run.Other("move", "-1", "0", "40"));                                      // he walks up to her
            Assert.True(run.Until(() => Shown("F — действия с Боря")));
            // F opens the actions, and Digit1 sends a request that waits for his answer.
            Assert.True(run.Input(() => Shown("Ждём ответа: Боря…  (Esc — отменить)"), "key F", "key Digit1"));
            Assert.Null(run.Other("decline"));
            Assert.True(run.Until(() => Shown("Игрок отказался.") && Shown("F — действия с Боря")));
            // A request sent soon after a decline is refused as too frequent.
            Assert.True(run.Input(() => Shown("Слишком часто."), "wait 30", "key F", "key Digit1"));     // asked again too soon

            Assert.Null(run.Other("pair", "handshake"));
            Assert.True(run.Until(() => Shown("Боря предлагает пожать руку")));
            // Y accepts his handshake; the log line names the starter first.
            Assert.True(run.Input(() => Me.IsInPair && run.Logged("pair Handshake started 2+1"), "key Y"));
            // The pair action ends by itself without further input.
            Assert.True(run.Until(() => !Me.IsInPair, 0.1f));
            // Digit2 requests a high five; the log line shows it going from client 1 to client 2.
            Assert.True(run.Input(() => run.Logged("pair request HighFive 1→2"), "key F", "key Digit2"));
            Assert.Null(run.Other("accept"));
            Assert.True(run.Until(() => Him.IsInPair && Me.GetComponent<AvatarAnimatorDriver>().CurrentActionKind == AvatarAnimatorDriver.ActionKind.Pair));
            Assert.True(run.Until(() => !Me.IsInPair, 0.1f));

            Assert.Null(run.Other("pair", "hug"));
            Assert.True(run.Until(() => Shown("Боря предлагает обняться")));
            // N declines his hug and removes the accept prompt.
            Assert.True(run.Input(() => run.Logged("pair Hug declined by 1") && !Shown("Принять (Y)"), "key N"));
            // Ten steps of 0.1 s let the request cooldown pass before she asks again.
            run.Step(10, 0.1f);
            Assert.True(run.Input(() => Shown("Ждём ответа"), "key F", "key Digit3"));
            Assert.True(run.Input(() => Shown("F — действия с Боря") && !Shown("Пауза"), "key Escape"));   // Esc cancels, no pause menu
        }
    }
}
