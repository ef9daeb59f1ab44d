using System;
using System.IO;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Важный шаг первого входа: перед главным меню — обязательное создание
    /// персонажа. Персонаж входит в account-profile.
    ///
    /// <para><b>Источник истины — BACKEND</b>, не локальный файл. Поэтому:</para>
    /// <list type="bullet">
    ///   <item><description>вход — профиль бэкенда говорит, что персонаж создан → в меню;</description></item>
    ///   <item><description>нет — открывается создание персонажа;</description></item>
    ///   <item><description>созданный сохраняется в кэш, и персонаж
    ///     немедленно надевается в этой сессии.</description></item>
    /// </list>
    /// Файл <see cref="LocalFlagFile"/> — лишь кэш; без бэкенда по нему решает гейт.
    /// </summary>
    public static class CharacterGate
    {
        public const string LocalFlagFile = "character_created";

        enum State { Unknown, Checking, Created, Creating }

        static State state = State.Unknown;
        static string checkedFor;
        static bool skipOnce;            // сеть недоступна — не застреваем на Connect, но и не verified
        static PlayerAvatar devSyncedFor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            state = State.Unknown;
            checkedFor = null;
            skipOnce = false;
            devSyncedFor = null;
        }

        /// <summary>Знаем, что персонаж создан — окно гейта можно не рисовать.</summary>
        public static bool KnownCreated => state == State.Created;

        public static bool Busy => state == State.Checking || state == State.Creating;

        /// <summary>true — гейт взял экран под себя (проверяет / создаёт).</summary>
        public static bool Hold(ConnectScreen screen, Action reshow)
        {
            if (screen == null) return false;
            var launch = AppLaunch.Options;
            // Attached before any early return below, so the dev sync also runs when the gate lets
            // the player straight through.
            EnsureDevSync(screen);
            // A direct server connection skips the gate entirely.
            if (launch.HasDirectServer) return false;

            var backend = screen.Backend;
            // Backend accounts are keyed by user id ("?" when missing), local play by "local:"
            // plus the profile name, so the two never compare equal.
            string who = backend != null && backend.IsConfigured
                ? backend.Profile.Data.UserId ?? "?" : "local:" + launch.Profile;

            // Re-entry while a check or the creator is open keeps the screen held, so no second
            // query or creator is started.
            if (state == State.Checking || state == State.Creating) return true;
            // skipOnce is consumed here, so a failed backend check lets exactly one pass reach the
            // menu and the next call checks again.
            if (skipOnce) { skipOnce = false; return false; }
            // A cached "created" only counts for the same identity; switching account or local
            // profile makes who differ and triggers a new check.
            if (state == State.Created && checkedFor == who) return false;

            // Без бэкенда источник истины — локальный файл/кэш(fallback).
            if (backend == null || !backend.IsConfigured)
            {
                if (LocalCreated(backend)) { MarkCreated(who); return false; }
                OpenCreator(screen, backend, null, reshow);
                return true;
            }

            state = State.Checking;
            Debug.Log("[Cozy] character gate: checking");
            QueryCreated(backend, (created, error) =>
            {
                // null means the backend did not answer, which is not the same as "not created",
                // so it must not open the creator.
                if (created == null)
                {
                    Fallback(backend, error, reshow);
                    return;
                }
                if (created.Value)
                {
                    MarkCreated(backend.Profile.Data.UserId ?? "?");
                    WriteLocalFlag(true);
                    Debug.Log("[Cozy] character gate: created → menu");
                    reshow();
                }
                else
                {
                    Debug.Log("[Cozy] character gate: not created → creator");
                    OpenCreator(screen, backend, null, reshow);
                }
            });
            return true;
        }

        /// <summary>`AppearanceCreated` с бэкенда — источник истины.
        /// null — бэкенд не ответил (не состояние «не создан»).</summary>
        public static void QueryCreated(BackendClient backend, Action<bool?, string> done)
        {
            backend.EnsureLoggedIn(DisplayName(backend), (ok, error) =>
            {
                if (!ok) { done(null, error); return; }
                backend.GetMe(me =>
                {
                    if (!me.Ok || me.Data == null) { done(null, me.UserMessage); return; }
                    // AppearanceCreated from the profile decides the gate; a failed GetMe is
                    // reported as null with its user message.
                    done(me.Data.AppearanceCreated, null);
                });
            });
        }

        /// <summary>Бэкенд не ответил: в эту сессию — меню без проверки.</summary>
        static void Fallback(BackendClient backend, string error, Action reshow)
        {
            Debug.LogWarning($"[Cozy] character gate: backend check failed ({error}) — меню без проверки");
            state = State.Unknown;
            checkedFor = null;
            skipOnce = true;     // эта сессия — без гейта; следующая проверит заново
            reshow();
        }

        static void MarkCreated(string who)
        {
            state = State.Created;
            checkedFor = who;
        }

        public static void OpenCreator(ConnectScreen screen, BackendClient backend,
            AppearanceDto initial, Action reshow)
        {
            state = State.Creating;
            CharacterCreatorScreen.Ensure(screen.gameObject).OpenCreate(backend,
                DisplayName(backend), initial, (AppearanceDto saved) =>
                {
                    // The screen may have switched backend while the creator was open; saving then
                    // would mark the wrong account as created.
                    if (backend == screen.Backend)
                    {
                        // Кэш + флаг — мгновенное надевание в этой сессии без ответа сервера.
                        AppearanceCache.Save(AppLaunch.ProfileDirectory, saved);
                        WriteLocalFlag(true);
                        string who = backend == null || !backend.IsConfigured
                            ? "local:" + AppLaunch.Options.Profile : (backend.Profile.Data.UserId ?? "?");
                        MarkCreated(who);
                    }
                    else
                    {
                        // Another account is now active, so its state is unknown and must be
                        // queried again on the next Hold.
                        state = State.Unknown;                  // вернули уже другой аккаунт — спросить заново
                    }
                    reshow?.Invoke();
                });
        }

        public static void Reset()
        {
            // Reset never interrupts an open creator; otherwise a later Hold would open a second
            // creator over the first.
            if (state == State.Creating) return;
            state = State.Unknown;
            checkedFor = null;
        }

        /// <summary>Создатель прерван выходом в меню — переспросить при следующем входе.</summary>
        public static void CreatorInterrupted()
        {
            if (state == State.Creating)
            {
                state = State.Unknown;
                checkedFor = null;
            }
        }

        static string DisplayName(BackendClient backend)
        {
            string name = backend != null
                ? LaunchOptions.SanitizeDisplayName(backend.Profile.Data.DisplayName) : null;
            // Falls back from the sanitized backend name to the launch name, then to a name built
            // from the profile.
            return name ?? AppLaunch.Options.DisplayName ?? "Игрок " + AppLaunch.Options.Profile;
        }

        // ---- локальный кэш (источник истины — бэкенд) ----

        static string FlagPath => Path.Combine(AppLaunch.ProfileDirectory, LocalFlagFile);

        static bool LocalCreated(BackendClient backend)
        {
            // An unreadable file system is treated as "no flag" and falls through to the other
            // local signals.
            try { if (File.Exists(FlagPath)) return true; }
            catch (Exception) { }
            // Профиль помнит, что создатель уже показывался.
            if (backend != null && backend.Profile != null && backend.Profile.Data.CreatorShown) return true;
            // Any one of the flag file, the profile's CreatorShown or a cached look counts as
            // created when the backend is not used.
            return AppearanceCache.Load(AppLaunch.ProfileDirectory) != null;
        }

        static void WriteLocalFlag(bool created)
        {
            try
            {
                // Only the file's existence is read back; the timestamp written into it is never
                // parsed.
                if (created) File.WriteAllText(FlagPath, DateTime.UtcNow.ToString("o"));
                else if (File.Exists(FlagPath)) File.Delete(FlagPath);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Cozy] character_created не записан: {e.Message}");
            }
        }

        // ---- dev: отправка созданного персонажа при локальном подключении ----

        static void EnsureDevSync(ConnectScreen screen)
        {
            if (screen.GetComponent<DevAppearanceSync>() == null)
                screen.gameObject.AddComponent<DevAppearanceSync>().Init(screen);
        }

        /// <summary>
        /// Sends the cached look once per spawned local avatar that still wears the initial
        /// appearance, e.g. in local test play where no backend saved it.
        /// </summary>
        sealed class DevAppearanceSync : MonoBehaviour
        {
            ConnectScreen screen;
            float next;

            public void Init(ConnectScreen s) => screen = s;

            void Update()
            {
                // Проверка раз в секунду, не каждый кадр.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 1f;
                var avatar = PlayerAvatar.Local;
                // devSyncedFor stops repeats for the same avatar; a respawned avatar is a new
                // object and is checked again.
                if (avatar == null || !avatar.IsSpawned || avatar == devSyncedFor) return;
                if (!WardrobeRules.IsInitial(avatar.Appearance.Value))
                {
                    devSyncedFor = avatar;               // уже не начальный — больше не проверять
                    return;
                }
                var cached = AppearanceCache.Load(AppLaunch.ProfileDirectory);
                // Marked before the cache check, so a missing cache is not reloaded every second
                // for this avatar.
                devSyncedFor = avatar;
                if (cached == null) return;              // в кэше нечего отправлять
                // WithDefaults fills fields the cached look lacks before it becomes a network
                // state.
                avatar.RequestAppearanceRpc(AppearanceState.FromDto(
                    AppearanceCatalog.WithDefaults(cached)));
                Debug.Log("[Cozy] dev: created appearance sent to server");
            }
        }
    }
}
