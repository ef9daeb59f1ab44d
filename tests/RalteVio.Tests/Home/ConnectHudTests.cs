/*
 * Runs the connect screen and the in-home HUD against a live server through scripted input,
 * checking status lines, HUD text and server log lines. The first test is one ordered session:
 * leaving home, code checks, joining a guest home, being sent home when the host leaves,
 * reconnecting after a drop, a full home, and a direct dev connection by address. The second test
 * checks the HUD hints in both camera modes and an invite code's life: copied, kept over a drop,
 * revoked and dropped on leave.
 */
using System.IO;
using RalteVio.Net;
using RalteVio.Player;
using RalteVio.Tests.Server;
using RalteVio.Tests.Shared;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>Jobs 5 and 6: connect and the in-home HUD, through the Player's scenes on its typed input.</summary>
    [Collection("Engine")]
    public sealed class ConnectHudTests
    {
        /// <summary>
        /// The hint line for the third-person view, appended after the name, role and profile line.
        /// </summary>
        const string Hints = "\nWASD — ходить, ПКМ — камера, V — 1-е лицо, 1–4 — эмоции, Esc — пауза, P — фото";
        static RalteVio.Client.ConnectScreen Screen => ServerRun.Screen;
        /// <summary>
        /// Owner is false until the local avatar exists.
        /// </summary>
        static bool Owner => PlayerAvatar.Local != null && PlayerAvatar.Local.IsHomeOwner.Value;

        [Fact]
        public void Connect_my_home_leave_code_join_host_left_reconnect_home_full_and_direct()
        {
            using var run = ServerRun.Home();
            Assert.True(Owner);
            Assert.True(run.Input(() => Screen.MainMenuVisible && Screen.StatusText == "Вы вышли.", "click Выйти"));

            Assert.Null(run.Other("home"));
            Assert.Null(run.Other("invite"));
            // A three-character code is refused with the length hint.
            Assert.True(run.Input(() => Screen.StatusText == "Код — 6 символов, например K7MX4R.", "click Войти по коду", "type K7M", "key Enter"));
            // The field is clicked by its current text, the three \b entries clear K7M, and six Ks
            // are well-formed but match no invite.
            Assert.True(run.Input(() => Screen.StatusText == "Код неверный или устарел.", "click K7M", "type \\b\\b\\bKKKKKK", "click Войти"));
            Assert.True(run.Input(() => PlayerAvatar.Local != null, "click KKKKKK", "type \\b\\b\\b\\b\\b\\b" + OtherPlayer.Current.InviteCode, "key Enter"));
            // As a guest she gets neither the invite button nor the furnish button.
            Assert.True(ServerRun.Shows("Аня · гость · профиль default" + Hints) && !ServerRun.Shows("Пригласить") && !ServerRun.Shows("Обустроить"));

            run.Other("leave");                                                    // the host leaves: back to my home
            // Stepping past the return window lets the client go back to her own home.
            run.Step(1, ChatServer.ReturnWindowSeconds + 1f);
            Assert.True(run.Until(() => Owner && run.Logged("toast: Хозяин вышел из квартиры — возвращаемся домой.")));
            // "drop" cuts the connection, and the status shows the first of five attempts.
            Assert.True(run.Input(() => Screen.StatusText == "Связь потеряна. Переподключаемся… (1/5)", "drop"));
            Assert.True(run.Until(() => Owner && run.Logged("reconnected, attempt 1")));

            // The server restarts with one place, which the other player then takes.
            run.Start(1, run.Backend);                                             // one place, taken by the other player
            Assert.Null(run.Other("home"));
            Assert.True(run.Input(() => Screen.StatusText == "В квартире нет мест.", "click Моя квартира"));

            // The config file points the backend at a free local port.
            File.WriteAllText(Path.Combine(run.Data, "raltevio.json"), "{\"backend\": \"http://127.0.0.1:" + LocalHttpServer.FreePort() + "\"}");
            // "--server" connects by address with no service and no ticket.
            run.Start(4, null, "--server", "127.0.0.1:" + run.Port);               // dev: no service, no ticket
            Assert.True(run.Until(() => Owner) && run.Logged("approved client 1 name=Аня role=owner (dev)"));
            Assert.True(run.Until(() => !PlayerAvatar.Local.Appearance.Value.Body.IsEmpty));   // the profile's cached look, sent by the dev sync
            Assert.Null(run.Other("join"));
            // The log is cleared so that Logged sees only the reconnect after this drop.
            run.Log.Clear();
            Assert.True(run.Input(() => run.Logged("reconnected, attempt 1") && Owner, "drop"));   // by the last address
        }

        [Fact]
        public void Hud_shows_name_role_hints_and_the_owner_invites_and_revokes_a_code()
        {
            using var run = ServerRun.Home(other: true);
            string code = Screen.ActiveInviteCode;
            // The new invite code is also put in the system clipboard.
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            Assert.True(ServerRun.Shows("Аня · хозяин · профиль default" + Hints) && ServerRun.Shows("Обустроить"));
            Assert.False(OtherPlayer.Current.Avatar.IsHomeOwner.Value);
            Assert.True(run.Input(() => ServerRun.Shows("Аня · хозяин · профиль default\nWASD — ходить, мышь — взгляд, V — 3-е лицо, Alt — курсор, Esc — пауза, P — фото"), "key V"));

            Assert.True(run.Input(() => Owner && run.Logged("reconnected"), "drop"));
            Assert.Equal(code, Screen.ActiveInviteCode);                                       // a silent drop keeps the code
            Assert.True(run.Input(() => ServerRun.Shows("Код " + code + " отменён."), "click Отменить " + code));
            Assert.True(ServerRun.Shows("Пригласить"));
            run.Other("leave");
            // After the revoke, his join with that code fails with 404.
            Assert.Equal("404 invite_not_found: Код неверный или устарел.", run.Other("join", code));

            Assert.True(run.Input(() => Screen.ActiveInviteCode != null, "click Пригласить"));
            Assert.True(run.Input(() => Screen.MainMenuVisible && Screen.ActiveInviteCode == null, "click Выйти"));   // a leave drops it
        }
    }
}
