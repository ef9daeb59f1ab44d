using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Выбирает музыку и фон: меню, дом днём или вечером, идущая партия в дурака.
    /// Заодно вешает на каждого аватара источник его звуков.
    /// </summary>
    public sealed class CozyAudioDirector : MonoBehaviour
    {
        public const float PollSeconds = 0.5f;

        /// <summary>Какая музыка должна быть сейчас без ручного выбора.</summary>
        public string AutoMusic { get; private set; }

        /// <summary>Какой фон должен быть сейчас без ручного выбора.</summary>
        public string AutoAmbience { get; private set; }

        /// <summary>
        /// context is -1 before the first poll, 0 in the menu and 1 once the local avatar is
        /// spawned.
        /// </summary>
        public bool InHome { get { return context == 1; } }

        void OnDestroy()
        {
            CozyTime.EveningChanged -= OnEveningChanged;
        }

        private CozyAudioSystem system;

        /// <remarks>Не null, когда трек задан вручную.</remarks>
        string manualMusic;
        string manualAmbience;

        /// <summary>Задан ли трек вручную.</summary>
        bool manualMusicSet;
        bool manualAmbienceSet;

        private float nextPoll;
        private int context = -1;

        public void Bind(CozyAudioSystem owner)
        {
            system = owner;
            CozyTime.EveningChanged += OnEveningChanged;
        }

        void OnEveningChanged(bool evening)
        {
            // Zero forces the next Update to re-evaluate at once instead of waiting out
            // PollSeconds.
            nextPoll = 0f; // на следующем тике
        }

        public void SetManualMusic(string id)
        {
            // Null or empty clears the manual choice and returns control to the automatic track.
            manualMusicSet = !string.IsNullOrEmpty(id);
            manualMusic = manualMusicSet ? id : null;
            nextPoll = 0f;
        }

        public void SetManualAmbience(string id)
        {
            manualAmbienceSet = !string.IsNullOrEmpty(id);
            manualAmbience = manualAmbienceSet ? id : null;
            nextPoll = 0f;
        }

        private void Update()
        {
            if (system == null) return;
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + PollSeconds;

            PlayerAvatar local = PlayerAvatar.Local;
            int next = local != null && local.IsSpawned ? 1 : 0;
            if (next != context)
            {
                context = next;
                // Manual choices last only within one context; entering or leaving home clears
                // them.
                manualMusicSet = manualAmbienceSet = false;
                manualMusic = manualAmbience = null;
                // Смена контекста: прежние петли не тянутся дальше.
                system.StopAllLoops();
            }

            if (context == 0)
            {
                AutoMusic = "music_menu";
                AutoAmbience = null;
            }
            else
            {
                bool evening = CozyTime.IsEvening;
                // A running durak match overrides the day and evening music but not the ambience.
                AutoMusic = LocalDurakPlaying()
                    ? "music_durak"
                    : evening ? "music_home_evening" : "music_home_day";
                AutoAmbience = evening ? "amb_evening" : "amb_day";
            }

            system.SetMusicTrack(manualMusicSet ? manualMusic : AutoMusic);
            system.SetAmbienceTrack(manualAmbienceSet ? manualAmbience : AutoAmbience);

            // Каждому аватару — свой источник звуков, в том числе появившимся позже.
            IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar avatar = all[i];
                // Added through the poll, so avatars that spawn later get an emitter within
                // PollSeconds.
                if (avatar != null && avatar.GetComponent<AvatarSoundEmitter>() == null)
                    avatar.gameObject.AddComponent<AvatarSoundEmitter>();
            }
        }

        /// <summary>Партия Дурака играется: стол, в котором участвует локальный клиент, в фазе игры.</summary>
        public static bool LocalDurakPlaying()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsConnectedClient) return false;
            DurakTable table = DurakTable.ForParticipant(net.LocalClientId);
            return table != null && table.State.Value.PhaseValue == DurakTablePhase.Playing;
        }
    }
}
