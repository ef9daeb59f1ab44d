/*
 * Drives the client scene end to end against a backend run by ServerRun. Each test feeds typed
 * steps ("type", "key", "click", "wait") through run.Input or waits with run.Until, and asserts
 * that the awaited condition was reached. It then checks what the backend returns, the files
 * written under the profile folder and the state of the UI objects. SignUp is the shared start of
 * most tests: a name on the login screen, then finishing the creator, ends on the main menu. The
 * tests share static engine state, so the "Engine" collection runs them one at a time.
 */
using System.IO;
using RalteVio.Client;
using RalteVio.Player;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using RalteVio.Tests.Server;
using RalteVio.Tests.Shared;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Client
{
    /// <summary>Jobs 1-4, 17, 21 and the main menu, through the Player's client scene on the Player's typed input.</summary>
    [Collection("Engine")]
    public sealed class ClientJobTests
    {
        /// <summary>
        /// These are looked up again on every access, so they follow the scene of the current run;
        /// Creator is null when no creator screen exists, as asserted after a restart below.
        /// </summary>
        static CharacterCreatorScreen Creator => CharacterCreatorScreen.Instance;
        static ConnectScreen Screen => Object.FindAnyObjectByType<ConnectScreen>();
        static BackendClient Backend => Object.FindAnyObjectByType<BackendClient>();

        /// <summary>A new player: a name and Enter on the login screen, the creator's "Готово", the main menu.</summary>
        static void SignUp(ServerRun run, string name)
        {
            // The creator opening means the login accepted the name and found no saved look for
            // the new account.
            Assert.True(run.Input(() => Creator != null && Creator.IsCreating, "type " + name, "key Enter"));
            Assert.True(run.Input(() => Screen.MainMenuVisible, "click Готово"));
        }

        [Fact]
        public void Start_reads_flags_and_raltevio_json_makes_the_profile_folder_builds_the_hud_and_sets_the_title()
        {
            using var run = new ServerRun(backend: true, client: true);
            // The file names a profile, a display name and a backend on port 9, while the start
            // below passes run.Backend as a flag.
            File.WriteAllText(Path.Combine(run.Data, "raltevio.json"), "{\"profile\": \"vera_1\", \"name\": \"Вера\", \"backend\": \"http://127.0.0.1:9\"}");
            run.Start(4, run.Backend);                                            // the flag wins over the file
            // The launch line carries the file's profile and the flag's backend, and "-" where no
            // server was given.
            Assert.True(run.Logged("launch profile=vera_1 backend=" + run.Backend + " server=-"));
            Assert.True(Directory.Exists(Path.Combine(run.Data, "persistent", "profiles", "vera_1")));
            var hud = GameObject.Find("ClientBoot/CozyUI");
            foreach (string part in new[] { "Nameplates", "Chat", "Hud", "MainMenu", "LoginScreen" }) Assert.NotNull(hud.transform.Find(part));
            Assert.True(run.Until(() => PlayerWindow.Title == "RalteVio — vera_1"));
            Assert.True(run.Until(() => ServerRun.Shows("Это ты, Вера!")));            // the file's name: no login screen
        }

        [Fact]
        public void First_run_login_refuses_an_empty_name_and_signs_in_as_a_guest()
        {
            using var run = new ServerRun(backend: true, client: true);
            // With the name field still empty, the guest button only shows the prompt and leaves
            // the client without a token, as the next line checks.
            Assert.True(run.Input(() => ServerRun.Shows("Напиши, как тебя зовут."), "click Играть как гость"));
            Assert.False(Backend.HasToken);
            // The typed text holds a backslash-b between "Ани" and "я"; the name the backend
            // reports afterwards is "Аня", so that step erased the "и".
            Assert.True(run.Input(() => run.Logged("login done provider=guest"), "click Имя", "type Ани\\bя", "click Играть как гость"));
            var profile = Backend.Profile.Data;
            Assert.True(profile.Onboarded);
            // The stored token is used to ask the backend itself, so the check covers the server's
            // record and not just the client's copy.
            var me = run.Call<MeResponse>("GET", "/me", null, profile.AccessToken);
            Assert.Equal(("Аня", profile.UserId), (me.DisplayName, me.UserId));
        }

        [Fact]
        public void Creator_for_a_new_account_random_and_done_save_the_look_and_the_next_start_goes_to_the_menu()
        {
            using var run = new ServerRun(backend: true, client: true);
            Assert.True(run.Input(() => Creator != null && Creator.IsCreating, "type Аня", "key Enter"));
            // The view is taken before Random so the mesh checks below look at the same stage
            // object.
            var view = Creator.Stage.View;
            Assert.True(run.Input(() => Creator.Draft.Hair == "hair_bun_01", "click Волосы", "click пучок"));
            // A serialized snapshot of the draft lets the next step require that Random changed at
            // least one field.
            string picked = CozyJson.Serialize(Creator.Draft);
            Assert.True(run.Input(() => CozyJson.Serialize(Creator.Draft) != picked, "click Случайно"));
            var draft = Creator.Draft;
            // Each of the random top, bottom and shoes must have its mesh switched on in the view.
            foreach (string id in new[] { draft.Top, draft.Bottom, draft.Shoes }) Assert.True(view.IsMeshActive(ModularAvatarView.MeshFor(id)), id);
            Assert.True(run.Input(() => Screen.MainMenuVisible, "click Готово"));

            // The finished look is checked in three places: the created flag on /me, the look from
            // /me/appearance and the local cache in the profile folder.
            string token = Backend.Profile.Data.AccessToken;
            Assert.True(run.Call<MeResponse>("GET", "/me", null, token).AppearanceCreated);
            Assert.Equal(CozyJson.Serialize(draft), CozyJson.Serialize(run.Call<AppearanceDto>("GET", "/me/appearance", null, token)));
            Assert.Equal(CozyJson.Serialize(draft), CozyJson.Serialize(AppearanceCache.Load(AppLaunch.ProfileDirectory)));

            // A restart on the same profile goes through the character gate straight to the menu,
            // so no creator screen is made.
            run.Start(4, run.Backend);
            Assert.True(run.Until(() => run.Logged("character gate: created → menu") && Screen.MainMenuVisible));
            Assert.Null(Creator);
        }

        [Fact]
        public void Update_check_required_blocks_the_login_and_available_shows_a_banner_in_the_menu()
        {
            // A minimum equal to the latest version makes the update required.
            using (var run = new ServerRun(backend: true, client: true, backendOptions: new[] { "--latest", "0.2.0", "--min", "0.2.0" }))
            {
                Assert.True(run.Until(() => ServerRun.Shows("Нужно обновить игру")));
                // The condition is always true, so this only plays the steps; the next line checks
                // that the login never began.
                Assert.True(run.Input(() => true, "type Аня", "click Играть как гость"));
                Assert.False(ServerRun.Shows("Входим…") || run.Logged("login done"));
                Screen.AutoMyHome();                                                  // nor a home behind the window
                Assert.Equal("", Screen.StatusText);
            }
            // With only a latest version and no minimum, the update is optional and sign-up goes
            // through.
            using (var run = new ServerRun(backend: true, client: true, backendOptions: new[] { "--latest", "0.2.0" }))
            {
                SignUp(run, "Аня");
                Assert.Equal(UpdateStatus.UpdateAvailable, UpdateCheck.Status);
                Assert.True(run.Until(() => ServerRun.Shows("Доступна версия 0.2.0 — скачать")));
            }
        }

        [Fact]
        public void Main_menu_shows_my_character_saves_and_applies_settings_and_quits()
        {
            using var run = new ServerRun(backend: true, client: true);
            SignUp(run, "Аня");
            Assert.Equal(UpdateStatus.UpToDate, UpdateCheck.Status);
            Assert.True(run.Input(() => Creator.IsViewing && ServerRun.Shows("Аня"), "click Мой персонаж"));
            Assert.True(ServerRun.Shows(CharacterCreatorScreen.Summary(Creator.Draft)));
            Assert.True(run.Input(() => Screen.MainMenuVisible, "click Назад"));
            // The first of the two Назад presses closes the outer view, whose callback reopens it.
            // The second closes the reopened view, whose callback is null, and the menu shows.
            Creator.OpenView("Аня", Creator.Draft, () => Creator.OpenView("Аня", Creator.Draft, null));   // its closed callback reopens it
            Assert.True(run.Input(() => Screen.MainMenuVisible, "click Назад", "click Назад"));

            // Two presses of ‹ step the quality down to its lowest value, which is 0 both in the
            // settings and in the engine's quality level.
            Assert.True(run.Input(() => ServerRun.Shows("Настройки сохранены."), "click Настройки", "click ‹", "click ‹", "click Применить"));
            Assert.Equal((SettingsData.QualityLow, 0), (GameSettings.Current.Quality, QualitySettings.GetQualityLevel()));
            // Applying writes the settings file as well as setting the engine's quality level.
            Assert.Contains("\"quality\": 0", File.ReadAllText(GameSettings.FilePath));

            Assert.True(run.Input(() => Engine.QuitRequested, "click Назад", "click Выход"));
        }

        [Fact]
        public void Without_a_reachable_backend_the_client_says_so()
        {
            using var run = new ServerRun(backend: false, client: true);
            // A free port has nothing listening on it, so every call to the backend fails.
            run.Start(4, "http://127.0.0.1:" + LocalHttpServer.FreePort());
            Assert.True(run.Input(() => Screen.MainMenuVisible, "type Аня", "key Enter"));
            // The first failure is reported in a longer message that wraps the error text and says
            // the login will be tried again on entering the home.
            Assert.Equal("Сервер входа не ответил (Нет связи с сервером входа.). Попробуем ещё раз при входе в квартиру.", Screen.StatusText);
            // Entering the home tries the backend again and shows only the bare error.
            Assert.True(run.Input(() => Screen.StatusText == "Нет связи с сервером входа.", "click Моя квартира"));
        }
    }
}
