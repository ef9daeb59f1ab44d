/*
 * Presentation tests for lighting, camera, mirrors, sound and the character screens, run on the
 * Player's scenes. Drag queues a mouse button, moves the pointer horizontally and releases it,
 * stepping frames between each step so that the input system sees each change. Faded looks for
 * wall renderers switched to shadows-only or forced off. Playing matches playing AudioSources by
 * clip-name prefix, and Home combines the music and ambience checks. Tests either drive typed
 * input through run.Input or call the sound API directly and inspect the resulting sources.
 */
using System.Linq;
using System.Reflection;
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Tests.Server;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>Jobs 19–21 on the Player's scenes: the home's presentation (lighting by the owner's time of day with the
    /// window views and room light layers, the third-person camera with wall fading and first person, mirrors), its sound
    /// (read from the audio stand-in's sources), the creator's stage, the menu's backdrop and "Мой персонаж".</summary>
    [Collection("Engine")]
    public sealed class PresentationTests
    {
        static DayNightLighting Lighting => DayNightLighting.Instance;
        static PlayerAvatar Me => PlayerAvatar.Local;
        static CharacterCreatorScreen Creator => CharacterCreatorScreen.Instance;
        static MenuBackdrop Backdrop => Object.FindAnyObjectByType<ConnectScreen>().Backdrop;
        /// <summary>
        /// A loose 6-unit radius is enough to tell which stage the main camera has moved to.
        /// </summary>
        static bool CameraAt(Vector3 origin) => Vector3.Distance(Camera.main.transform.position, origin) < 6f;

        /// <summary>A drag of the mouse with a button held (the ThirdPersonCamera orbits on the right button).</summary>
        static void Drag(ServerRun run, ButtonControl button, float dx)
        {
            var mouse = Mouse.current;
            // Two frames after pressing let the press register before the move. The 30 frames
            // after release let any follow-up motion settle.
            button.Queue(true);
            run.Step(2);
            mouse.MoveTo(mouse.position.ReadValue() + new Vector2(dx, 0f));
            run.Step(2);
            button.Queue(false);
            run.Step(30);
        }

        static bool Faded(string wall) => Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
            .Any(r => r.transform.parent?.name == wall && (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly || r.forceRenderingOff));

        [Fact]
        public void Lighting_and_music_follow_the_owners_time_of_day_through_dusk_with_window_views_and_room_light_layers()
        {
            using var run = ServerRun.Home();
            // This volume's weight tracks the evening phase from 0 to 1.
            var evening = GameObject.Find("Volume_Evening").GetComponent<Volume>();
            var sun = Lighting.Sun;
            // Clicking the time button in the menu switches it from auto to a fixed day.
            Assert.True(run.Input(() => ServerRun.Shows("Время: день"), "key Escape", "click Время: авто"));
            // Waits in 0.25 s steps until the day phase is applied and the day music and ambience
            // are playing.
            Assert.True(run.Until(() => Lighting.AppliedPhase == 0f && Home(false), 0.25f));   // the day's music too
            Assert.True(sun.enabled && sun.intensity == Lighting.daySunIntensity && RenderSettings.ambientLight == Lighting.dayAmbient);
            // In daylight the evening weight is 0 and the vignette is 0.12.
            Assert.Equal((0f, 0.12f), (evening.weight, VolumeManager.instance.stack.GetComponent<Vignette>().intensity.value));
            Assert.Equal((4, 0f, "T_WindowView_Day"), (Lighting.Views.ViewCount, Lighting.Views.CurrentNightBlend, Lighting.Views.Material.GetTexture("_DayTex").name));

            // The button moves on from day to evening, and the transition starts.
            Assert.True(run.Input(() => ServerRun.Shows("Время: вечер"), "click Время: день"));
            Assert.True(run.Until(() => Lighting.AppliedPhase >= 0.5f, 0.25f));   // dusk: a weaker sun, half the evening grade
            // Halfway through dusk the sun is in (1, 1.1], the evening weight is about 0.5 and the
            // window views are part-blended.
            Assert.True(sun.enabled && sun.intensity is > 1f and <= 1.1f && evening.weight is >= 0.5f and < 0.53f);
            Assert.InRange(Lighting.Views.CurrentNightBlend, 0.35f, 0.43f);
            // The transition must end with phase 1, the evening music and ambience, and the day
            // ambience stopped.
            Assert.True(run.Until(() => Lighting.AppliedPhase == 1f && Home(true) && !Playing("Ambience/amb_day"), 0.25f));
            Assert.True(!sun.enabled && Lighting.Views.CurrentNightBlend == 1f);
            // Colours are compared as formatted text, so float differences below the printed
            // precision still pass.
            Assert.Equal(Lighting.eveningAmbient.ToString(), RenderSettings.ambientLight.ToString());
            // At full evening the volume weight is 1 and the vignette has grown to 0.28.
            Assert.Equal((1f, 0.28f), (evening.weight, VolumeManager.instance.stack.GetComponent<Vignette>().intensity.value));

            var layers = Lighting.Layers;                                       // a bit a room; the avatar carries its room's
            Assert.Equal(4, layers.RoomCount);
            for (int i = 0; i < 4; i++)
                Assert.Equal(layers.RoomBit(i), GameObject.Find("Floor_" + layers.RoomName(i)).GetComponent<Renderer>().renderingLayerMask);
            // RoomAt gives the index of the room she stands in at spawn, and its bit is what her
            // renderers should take.
            uint living = layers.RoomBit(layers.RoomAt(Me.transform.position, 0f));
            Assert.True(run.Until(() => Me.GetComponentsInChildren<Renderer>().All(r => r.renderingLayerMask == living)));
            // The sun's rendering layers cover the low eight bits, so it reaches every room bit.
            Assert.Equal(0xFFu, (uint)sun.GetComponent<UniversalAdditionalLightData>().renderingLayers);
            Assert.Equal(0xFu, layers.LampMaskAt(Me.transform.position));      // its lamps reach kitchen and bedroom, not the bathroom
        }

        [Fact]
        public void Camera_follows_orbits_on_the_right_button_fades_the_walls_between_and_V_hides_the_own_head()
        {
            using var run = ServerRun.Home();
            var cam = Camera.main.transform;
            run.Step(30);
            // The orbit pivot sits 1.55 above the avatar's feet.
            Vector3 pivot = Me.transform.position + Vector3.up * 1.55f;
            Assert.InRange(Vector3.Distance(cam.position, pivot), 0.6f, 5f);       // behind, looking at the head
            // The camera looks straight at the pivot with a yaw of 90°.
            Assert.True(Vector3.Dot(cam.forward, (pivot - cam.position).normalized) > 0.99f && Mathf.Abs(Mathf.DeltaAngle(cam.eulerAngles.y, 90f)) < 1f);
            Assert.True(Faded("Wall_7") && !Faded("Wall_10"));                    // the wall at the camera's back

            // 1200 px × 0.15° = 180°, which turns the yaw from 90° to 270°. After the drag the
            // cursor is unlocked.
            Drag(run, Mouse.current.rightButton, 1200f);                           // 0.15° a pixel: round to the other side
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(cam.eulerAngles.y, 270f)) < 1f && Cursor.lockState == CursorLockMode.None);
            // Wall_7 is no longer behind the camera, so it unfades.
            Assert.True(run.Until(() => !Faded("Wall_7")));
            Drag(run, Mouse.current.leftButton, -1200f);                           // the left button does not orbit
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(cam.eulerAngles.y, 270f)) < 1f);

            var body = Me.GetComponent<FirstPersonBody>();
            int firstPerson = LayerMask.NameToLayer("LocalFirstPerson");
            Assert.True(run.Input(() => ThirdPersonCamera.FirstPersonView && body.Applied, "key V"));
            // "_FPShadow" renderers are shadow copies and are left out of the layer check.
            var shown = Me.GetComponentsInChildren<Renderer>().Where(r => !r.name.EndsWith("_FPShadow")).ToList();
            foreach (var r in shown)
                Assert.True((r.gameObject.layer == firstPerson) == (r.name.StartsWith("Hair_") || r.name.StartsWith("Face_") || r.name.StartsWith("Acc_") || r.name.StartsWith("Base_Body")), r.name);
            Assert.Contains(shown, r => r.name.StartsWith("Hair_") || r.name == "Acc_beanie_01");
            // There is one shadow copy per hidden renderer.
            Assert.Equal(body.HiddenRendererCount, Me.GetComponentsInChildren<Renderer>().Count(r => r.name.EndsWith("_FPShadow")));
            // V toggles back, and "wait 30" gives the body time to restore every renderer.
            Assert.True(run.Input(() => !ThirdPersonCamera.FirstPersonView && body.FullyRestored(), "key V", "wait 30"));
        }

        [Fact]
        public void Mirror_placed_by_the_owner_reflects_while_the_camera_is_in_front_of_it()
        {
            using var run = ServerRun.Home();
            Assert.True(run.Input(() => ServerRun.Shows("Напольное зеркало"), "click Обустроить", "click Спальня 7", "wait 60"));
            // The floor point is projected with the camera as it is before the placement clicks.
            Vector3 floor = Camera.main.WorldToScreenPoint(new Vector3(2.5f, 0f, 2.8f));
            // Q turns the mirror. A click at screen (1800, 540) falls outside the room and is
            // refused.
            Assert.True(run.Input(() => ServerRun.Shows("Нельзя ставить за пределами комнаты."), "click Напольное зеркало", "key Q", "click 1800 540"));
            Assert.True(run.Input(() => PlacedFurniture.All.Count == 1, $"click {floor.x:F0} {floor.y:F0}", "wait 30", "click Готово"));

            Assert.True(run.Until(() => MirrorSurface.All.Count == 1 && MirrorSurface.All[0].ShowsReflection));
            var mirror = MirrorSurface.All[0];
            Assert.True(mirror.TryGetFrame(out var frame) && frame.normal == Vector3.left);   // turned to the room by Q
            // The reflection target is 427 × 1024.
            Assert.Equal((427, 1024), (mirror.ReflectionTexture.width, mirror.ReflectionTexture.height));

            Drag(run, Mouse.current.rightButton, 1200f);                           // the camera behind the glass
            // The 180° orbit puts the camera behind the glass, so rendering is skipped with reason
            // "behind".
            Assert.True(run.Until(() => !mirror.ShowsReflection && mirror.LastSkipReason == "behind"));
        }

        /// <summary>Whether a source plays a clip of this bank folder and sound id now (e.g. "Music/music_menu").</summary>
        static bool Playing(string clip) => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .Any(a => a.isPlaying && a.clip.name.StartsWith(clip + "_"));

        static bool Home(bool evening) => Playing(evening ? "Music/music_home_evening" : "Music/music_home_day")
            && Playing(evening ? "Ambience/amb_evening" : "Ambience/amb_day");

        [Fact]
        public void Music_and_ambience_follow_menu_and_home_by_its_time_and_effects_play_from_ui_avatar_and_door()
        {
            using var run = ServerRun.Home();
            // The home's music must match the current time of day, and the menu music must have
            // stopped.
            Assert.True(run.Until(() => Home(CozyTime.IsEvening) && !Playing("Music/music_menu")));
            Assert.True(run.Input(() => Playing("UI/ui_hover"), "key Escape", "click Продолжить"));

            Assert.True(run.Input(() => Playing("Avatar/jump") && Playing("Avatar/land"), "key Space"));
            Assert.True(run.Input(() => Playing("Home/door_open"), "key E"));
            // W stays held until a wood step plays, and is then released.
            Keyboard.current.Press(Key.W);                                          // walking on the living room's parquet
            Assert.True(run.Until(() => Playing("Steps/step_wood")));
            Keyboard.current.Release(Key.W);

            Assert.True(run.Input(() => Playing("Music/music_menu") && !Playing("Ambience/amb_evening"), "click Выйти"));
            // The Music source's volume is 0.5 × 0.8 = 0.4, compared to three decimals.
            Assert.Equal(0.5f * 0.8f, Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(a => a.name == "Music").volume, 3);   // the bank's by the music setting
        }

        [Fact]
        public void Audio_device_drops_repeats_within_the_cooldown_and_past_the_instance_limit_and_spreads_3D_pitch_around_one()
        {
            using var run = new ServerRun(backend: true, client: true);
            AudioSource[] Sources(string clip) => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Where(a => a.isPlaying && a.clip.name.StartsWith(clip + "_")).ToArray();
            CozySound.PlayUi(CozySound.UiHover);
            // The second call comes within the 0.08 s cooldown, so only one source plays.
            CozySound.PlayUi(CozySound.UiHover);                                   // within its 0.08 s
            var hover = Assert.Single(Sources("UI/ui_hover"));
            // A UI sound plays at volume 0.35, with pitch 1 and a spatial blend of 0 (fully 2D).
            Assert.Equal((0.35f, 1f, 0f), (hover.volume, hover.pitch, hover.spatialBlend));   // the bank's volume, flat, 2D
            run.Step(6);
            CozySound.PlayUi(CozySound.UiHover);
            // Six frames later the cooldown has passed, and a second hover plays alongside the
            // first.
            Assert.Equal(2, Sources("UI/ui_hover").Length);

            CozySound.Play(CozySound.CardShuffle, Vector3.zero);                   // one at a time, a 1 s clip
            run.Step(36);
            CozySound.Play(CozySound.CardShuffle, Vector3.zero);
            Assert.Single(Sources("Cards/card_shuffle"));
            run.Step(30);
            CozySound.Play(CozySound.CardShuffle, Vector3.zero);
            // At both later points a new shuffle is dropped, leaving a single source.
            Assert.Single(Sources("Cards/card_shuffle"));

            CozySound.Play(CozySound.StepWood, new Vector3(1f, 0f, 2f));
            var step = Assert.Single(Sources("Steps/step_wood"));
            // A 3D sound gets a pitch within ±0.06 of 1, a spatial blend of 1 and a max distance
            // of 12.
            Assert.True(step.pitch is >= 0.94f and <= 1.06f && step.spatialBlend == 1f && step.maxDistance == 12f);
            // The source is placed at the requested world point.
            Assert.Equal(new Vector3(1f, 0f, 2f), step.transform.position);
        }

        [Fact]
        public void Creator_stage_turns_the_doll_on_a_drag_the_menu_backdrop_wears_and_acts_my_look_as_my_character_view_does()
        {
            // Resets MenuAssets' private static `loaded` flag through reflection, so the menu
            // assets load again for this run.
            typeof(MenuAssets).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);   // as in a new process
            using var run = new ServerRun(backend: true, client: true);
            // Typing a name and pressing Enter opens the creator with the camera on its stage.
            Assert.True(run.Input(() => Creator != null && Creator.IsCreating && CameraAt(CreatorStage.Origin), "type Аня", "key Enter"));
            var stage = GameObject.Find("CharacterCreatorStage").transform;
            var doll = stage.Find("CreatorCharacter");
            Assert.Equal(0.14f, doll.localPosition.y, 3);                           // on the podium
            foreach (string prop in new[] { "plant_02", "plant_03", "wardrobe_01", "lamp_floor_02", "laundry_basket_01" })
                Assert.NotNull(stage.Find("Prop_" + prop));
            Mouse.current.MoveTo(new Vector2(1500f, 600f));                        // a drag over the side card turns nothing
            Drag(run, Mouse.current.leftButton, 100f);
            // A drag that starts over the side card at x = 1500 leaves the yaw at 180°.
            Assert.Equal(180f, doll.localEulerAngles.y, 1);
            Mouse.current.MoveTo(new Vector2(700f, 540f));
            Drag(run, Mouse.current.leftButton, 100f);
            // 100 px × 0.35° = 35°, so the yaw goes 180 → 145, and any coasting takes it further
            // below 146.
            Assert.True(doll.localEulerAngles.y < 146f);                           // 0.35° a pixel, and a little coasting

            // Готово hides the creator and shows the menu backdrop, with the camera moved to it.
            Assert.True(run.Input(() => Backdrop.Shown && CameraAt(MenuBackdrop.Origin), "click Готово"));
            var look = GameObject.Find("MenuCharacter").GetComponent<ModularAvatarView>();
            // The menu character must show the draft's top mesh, and its applied key must contain
            // the draft's hair between "|" separators.
            Assert.True(run.Until(() => look.IsMeshActive(ModularAvatarView.MeshFor(Creator.Draft.Top)) && look.AppliedKey.Contains("|" + Creator.Draft.Hair + "|")));
            // Checked in 0.5 s steps until the backdrop character starts an emote or a dance.
            Assert.True(run.Until(() => Backdrop.Acting, 0.5f));                    // an emote or a dance every 7–11 s

            Assert.True(run.Input(() => Creator.IsViewing && Creator.Stage.Shown && CameraAt(CreatorStage.Origin), "click Мой персонаж"));
            // Мой персонаж shows the same applied look as the menu backdrop.
            Assert.Equal(look.AppliedKey, Creator.Stage.View.AppliedKey);
            // Назад returns to the backdrop, and the camera goes back with it.
            Assert.True(run.Input(() => !Creator.Stage.Shown && Backdrop.Shown && CameraAt(MenuBackdrop.Origin), "click Назад"));
        }
    }
}
