/*
 * Checks photo mode, the pause menu and the home's time of day on a running home scene, and
 * PhotoStorage's file naming on its own without a scene. PhotoStorage.ForceProfileFolder is a
 * static flag shared by all tests. Each test that sets it clears it in a finally block, so an
 * assert that fails cannot leave photos going to the profile folder for later tests.
 */
using System;
using System.IO;
using System.Linq;
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Net.Lighting;
using RalteVio.Player;
using RalteVio.Shared;
using RalteVio.Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>Jobs 16 and 18: photo mode, the pause menu and the time of day, through the Player's scenes on its
    /// typed input; PhotoStorage's naming rules.</summary>
    [Collection("Engine")]
    public sealed class PhotoPauseTests
    {
        /// <summary>
        /// This is looked up on each access, because each run builds a new scene.
        /// </summary>
        static PauseMenu Pause => UnityEngine.Object.FindAnyObjectByType<PauseMenu>();

        /// <summary>Width and height from a PNG's header.</summary>
        static (int, int) PngSize(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(b, 1, 3));
            return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
        }

        [Fact]
        public void Photo_refused_over_a_window_taken_with_P_and_the_shutter_png_and_thumbnail_saved_the_gallery_shows_and_opens_them()
        {
            using var run = ServerRun.Home();
            PhotoStorage.ForceProfileFolder = true;                                // not the machine's Pictures folder
            try
            {
                // While the window opened by O is still up, P is refused and the refusal is
                // logged.
                Assert.True(run.Input(() => run.Logged("photo: enter refused — Сначала закройте окно"), "key O", "key P"));
                // Escape closes the window. Entering photo mode then hides at least one canvas.
                Assert.True(run.Input(() => PhotoMode.Active && PhotoMode.Instance.HiddenCanvasCount > 0, "key Escape", "key P"));
                // Space and the Снимок button are two ways to shoot; each adds one to the saved
                // count.
                Assert.True(run.Input(() => PhotoMode.Instance.SavedCount == 1, "key Space"));
                Assert.True(run.Input(() => PhotoMode.Instance.SavedCount == 2, "click Снимок"));
                string photo = PhotoMode.Instance.LastSavedPath;
                Assert.Equal(Path.Combine(AppLaunch.ProfileDirectory, "photos"), Path.GetDirectoryName(photo));
                // The thumbnail is one eighth of the photo on each side: 1920 / 8 = 240 and 1080 /
                // 8 = 135.
                Assert.Equal((1920, 1080), PngSize(photo));
                Assert.Equal((240, 135), PngSize(PhotoStorage.ThumbPathFor(photo)));

                // In photo mode, Escape only leaves photo mode; it does not also open the pause
                // menu.
                Assert.True(run.Input(() => !PhotoMode.Active && !Pause.IsOpen, "key Escape"));
                // Entering photo mode from the pause menu shows the gallery. After a short wait,
                // both saved shots must show as active thumbnails with loaded textures.
                Assert.True(run.Input(() => PhotoMode.Active && UnityEngine.Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None)
                    .Count(r => r.name == "Thumb" && r.isActiveAndEnabled && r.texture != null) == 2, "key Escape", "click Фоторежим", "wait 5"));
                // Clicking that screen position must log the path of the last photo saved.
                Assert.True(run.Input(() => run.Logged("[Cozy] photo: open " + photo), "click 546 197"));   // the newest thumbnail
            }
            finally { PhotoStorage.ForceProfileFolder = false; }
        }

        [Fact]
        public void Photo_storage_numbers_a_second_shot_of_the_same_second_lists_its_own_newest_first_and_keeps_thumbnails_apart()
        {
            // A unique temporary data folder keeps the listing free of other photos; the finally
            // block deletes it.
            string data = Path.Combine(Path.GetTempPath(), "raltevio-photos-" + Guid.NewGuid().ToString("N"));
            Engine.SetDataFolder(data, false);
            PhotoStorage.ForceProfileFolder = true;
            try
            {
                var at = new DateTime(2024, 3, 3, 14, 5, 9);
                string first = PhotoStorage.NewPhotoPath(at), folder = Path.GetDirectoryName(first);
                // A photo's name is the prefix plus the date and time to the second, placed in the
                // profile's photos folder.
                Assert.Equal(Path.Combine(AppLaunch.ProfileDirectory, "photos", "RalteVio_2024-03-03_14-05-09.png"), first);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(first, new byte[1]);
                string second = PhotoStorage.NewPhotoPath(at);
                // When the first name already exists, a second shot in the same second gets "_2".
                Assert.Equal(Path.Combine(folder, "RalteVio_2024-03-03_14-05-09_2.png"), second);
                File.WriteAllBytes(second, new byte[1]);
                // This file lacks the photo name pattern, and Latest leaves it out, as the next
                // assert shows.
                File.WriteAllBytes(Path.Combine(folder, "notes.png"), new byte[1]);
                File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddMinutes(1));  // edited later: the newest
                // Latest orders by last write time, newest first, and returns at most the count
                // asked for.
                Assert.Equal(new[] { first, second }, PhotoStorage.Latest(12));
                Assert.Equal(new[] { first }, PhotoStorage.Latest(1));

                string thumb = PhotoStorage.ThumbPathFor(first);
                Assert.Equal(PhotoStorage.ThumbFolder, Path.GetDirectoryName(thumb));
                // The thumbnail name inserts eight hex digits before "_thumb".
                Assert.Matches("^RalteVio_2024-03-03_14-05-09_[0-9a-f]{8}_thumb\\.png$", Path.GetFileName(thumb));
                Assert.Equal(thumb, PhotoStorage.ThumbPathFor(first));
                // The hex part changes with the photo's folder, so two photos with the same name
                // do not share a thumbnail.
                Assert.NotEqual(thumb, PhotoStorage.ThumbPathFor(Path.Combine(data, Path.GetFileName(first))));   // same name, other folder
            }
            finally
            {
                PhotoStorage.ForceProfileFolder = false;
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void Pause_menu_buttons_and_the_time_of_day_the_owner_changes_a_guest_cannot()
        {
            using var run = ServerRun.Home(other: true);
            var settings = UnityEngine.Object.FindAnyObjectByType<SettingsWindow>();
            // The home starts in automatic time, which the pause menu shows to the owner as a
            // button.
            Assert.True(run.Input(() => Pause.IsOpen && ServerRun.Shows("Время: авто"), "key Escape"));
            Assert.True(run.Input(() => ServerRun.Shows("Время: день"), "click Время: авто"));
            Assert.True(run.Until(() => CozyTime.Phase == 0f, 0.25f));            // the light follows the home, not the clock
            // run.Other returns this text for the refused request, while the accepted guest
            // commands later in this test return null.
            Assert.Equal("time of day stays день: refused", run.Other("time", "вечер"));   // the guest's request
            Assert.True(run.Input(() => settings.IsOpen && !Pause.IsOpen, "click Настройки"));
            Assert.True(run.Input(() => Pause.IsOpen && !settings.IsOpen, "click Назад"));
            Assert.True(run.Input(() => !Pause.IsOpen, "click Продолжить"));
            // After Continue, Escape reopens the pause and a second Escape closes it again; the
            // log shows two pause openings by then.
            Assert.True(run.Input(() => !Pause.IsOpen && run.Log.Count(l => l == "[Cozy] pause open") == 2, "key Escape", "key Escape"));

            Assert.True(run.Input(() => ServerRun.Screen.MainMenuVisible, "key Escape", "click Выйти в меню"));
            run.Step(1, ChatServer.ReturnWindowSeconds + 1f);                      // her guest goes home after the return window
            // Once the guest is back in a home of its own, it is the owner there, so its change of
            // time and its invite are both accepted.
            Assert.Null(run.Other("home"));                                        // now her visit: the next home starts at auto
            // A newly started home begins in automatic time.
            Assert.Equal(TimeOfDayMath.Auto, HomeTimeOfDay.Instance.Mode.Value);
            Assert.Null(run.Other("time", "вечер"));
            Assert.Null(run.Other("invite"));
            Assert.True(run.Input(() => PlayerAvatar.Local != null, "click Войти по коду", "type " + OtherPlayer.Current.InviteCode, "key Enter"));
            // As a guest, the pause menu names the owner's choice of time as text and shows no
            // button to change it.
            Assert.True(run.Input(() => ServerRun.Shows("Время суток: вечер (выбирает хозяин)") && !ServerRun.Shows("Время: вечер"), "key Escape"));
            Assert.True(run.Until(() => Mathf.Approximately(CozyTime.Phase, 1f), 0.25f));   // the swing stops within float error of the end
            // Quitting from the pause menu sets the engine's quit request after the wait.
            Assert.True(run.Input(() => Engine.QuitRequested, "click Выйти из игры", "wait 30"));
        }
    }
}
