using UnityEngine;

namespace RalteVio.Shared
{
    /// <summary>
    /// A tiny sound facility: named sounds for the whole game (UI, walking, doors, water,
    /// cards, music, ambience). Client code calls <c>CozySound.Play(CozySound.DoorOpen, pos)</c>;
    /// an installed <see cref="IBackend"/> does the actual playing. With no backend installed
    /// every call no-ops, so gameplay code never has to care.
    /// </summary>
    public static class CozySound
    {
        /// <summary>
        /// Implemented on the client; shared code sees only this interface.
        /// </summary>
        public interface IBackend
        {
            /// <summary>One-shot. <paramref name="spatial"/> false = UI sound;
            /// true = a 3D sound at <paramref name="position"/>.</summary>
            void Play(string id, Vector3 position, bool spatial, float volume);

            /// <summary>A continuous loop identified by <paramref name="key"/>; <paramref name="play"/>
            /// false stops it.</summary>
            void Loop(string key, string id, Vector3 position, bool play);

            /// <summary>The background-music track, by id.</summary>
            void Music(string id);

            /// <summary>The ambience bed, by id.</summary>
            void Ambience(string id);
        }

        /// <summary>
        /// Null until a backend is installed; every wrapper below checks it first, so calls before
        /// then are silently dropped.
        /// </summary>
        public static IBackend Backend;

        // ---- the sound ids ---- //

        public const string UiClick = "ui_click";

        public const string UiHover = "ui_hover";

        public const string UiOpen = "ui_open";

        public const string UiClose = "ui_close";

        public const string Notify = "notify";

        public const string ChatMessage = "chat_message";

        public const string CameraShutter = "camera_shutter";

        public const string StepWood = "step_wood";

        public const string StepCarpet = "step_carpet";

        public const string StepTile = "step_tile";

        public const string Jump = "jump";

        public const string Land = "land";

        public const string Sit = "sit";

        public const string Stand = "stand";

        public const string BedLie = "bed_lie";

        public const string EmotePop = "emote_pop";

        public const string Hug = "hug";

        public const string HighFive = "high_five";

        public const string ClothRustle = "cloth_rustle";

        public const string DoorOpen = "door_open";

        public const string DoorClose = "door_close";

        /// <summary>
        /// A loop, so it goes through Loop with a key and is ended by passing play false; WaterOff
        /// is the separate one-shot.
        /// </summary>
        public const string WaterTapLoop = "water_tap_loop";

        public const string WaterOff = "water_off";

        public const string ToiletFlush = "toilet_flush";

        public const string LightSwitch = "light_switch";

        public const string WardrobeOpen = "wardrobe_open";

        public const string FurniturePlace = "furniture_place";

        public const string FurniturePickup = "furniture_pickup";

        public const string FurnitureRotate = "furniture_rotate";

        public const string CardDeal = "card_deal";

        public const string CardPlay = "card_play";

        public const string CardTake = "card_take";

        public const string CardShuffle = "card_shuffle";

        public const string CardsDiscard = "cards_discard";

        public const string DurakWin = "durak_win";

        public const string DurakLose = "durak_lose";

        public const string TurnTick = "turn_tick";

        // ---- the music tracks & the ambience bed (also by id) ---- //

        public const string MusicMenu = "music_menu";

        public const string MusicHomeDay = "music_home_day";

        public const string MusicHomeEvening = "music_home_evening";

        public const string MusicDurak = "music_durak";

        public const string AmbDay = "amb_day";

        public const string AmbEvening = "amb_evening";

        /// <summary>
        /// Always spatial; use PlayUi for non-positional sounds.
        /// </summary>
        public static void Play(string id, Vector3 position, float volume = 1f)
        {
            if (Backend != null)
            {
                Backend.Play(id, position, true, volume);
            }
        }

        public static void PlayUi(string id, float volume = 1f)
        {
            if (Backend != null)
            {
                // The position is ignored for a non-spatial sound, so zero is passed.
                Backend.Play(id, Vector3.zero, false, volume);
            }
        }

        /// <summary>
        /// The key names the loop instance, so the same id can loop at several places and each is
        /// stopped by its own key.
        /// </summary>
        public static void Loop(string key, string id, Vector3 position, bool play)
        {
            if (Backend != null)
            {
                Backend.Loop(key, id, position, play);
            }
        }

        public static void Music(string id)
        {
            if (Backend != null)
            {
                Backend.Music(id);
            }
        }

        public static void Ambience(string id)
        {
            if (Backend != null)
            {
                Backend.Ambience(id);
            }
        }
    }
}
