/*
 * Builds the list of login providers the login screen shows: one working guest provider, followed
 * by placeholders whose login always fails. Find looks a provider up by its id. Guest login cleans
 * up the typed name and saves it with the provider id into the local profile. If a configured
 * backend is present, it then asks the backend to log in. That path still reports success when the
 * server call fails, and a warning goes in Message.
 */
using System;
using System.Collections.Generic;
using RalteVio.Shared;

namespace RalteVio.Client
{
    /// <summary>
    /// Каталог провайдеров входа. Сегодня в списке осмысленный только гость.
    /// Остальные перечислены, чтобы экран входа уже умел их показывать и гасить.
    /// Новый способ входа = новый класс + одна строка в Create.
    /// </summary>
    public static class AuthProviders
    {
        public const string Guest = "guest";
        public const string Telegram = "telegram";
        public const string GameCenter = "game_center";
        public const string Steam = "steam";
        public const string Apple = "apple";
        public const string Email = "email";

        /// <summary>
        /// Each call creates new provider instances, with the guest provider always first in the
        /// list.
        /// </summary>
        public static List<IAuthProvider> Create(AuthContext context)
        {
            List<IAuthProvider> list = new List<IAuthProvider>();
            list.Add(new GuestAuthProvider(context));
            list.Add(new ComingSoonAuthProvider(Telegram, "Telegram"));
            list.Add(new ComingSoonAuthProvider(GameCenter, "Game Center"));
            list.Add(new ComingSoonAuthProvider(Steam, "Steam"));
            list.Add(new ComingSoonAuthProvider(Apple, "Apple"));
            list.Add(new ComingSoonAuthProvider(Email, "Почта и пароль"));
            return list;
        }

        /// <summary>
        /// Returns the first provider whose Id matches, skipping null entries. A null list or no
        /// match gives null.
        /// </summary>
        public static IAuthProvider Find(List<IAuthProvider> list, string id)
        {
            if (list == null)
            {
                return null;
            }
            foreach (IAuthProvider provider in list)
            {
                if (provider != null && provider.Id == id)
                {
                    return provider;
                }
            }
            return null;
        }
    }

    /// <summary>Входа нет: берём имя, которое уже вводит экран входа.</summary>
    public sealed class GuestAuthProvider : IAuthProvider
    {
        readonly AuthContext context;

        public GuestAuthProvider(AuthContext ctx)
        {
            context = ctx;
        }

        public string Id { get { return AuthProviders.Guest; } }
        public string Title { get { return "Играть как гость"; } }
        /// <summary>
        /// The guest provider is the only one that reports itself as available.
        /// </summary>
        public bool IsAvailable { get { return true; } }

        /// <summary>
        /// The callback runs synchronously on the local paths. When the backend is used, it runs
        /// from the EnsureLoggedIn delegate instead.
        /// </summary>
        public void Login(Action<AuthResult> callback)
        {
            string name = LaunchOptions.SanitizeDisplayName(context.DisplayName);
            // A null name means the sanitizer rejected the input, so nothing is saved and the
            // login fails.
            if (name == null)
            {
                callback(AuthResult.Fail(Id, "Напиши, как тебя зовут."));
                return;
            }
            // The profile is saved before any network call, so the name and provider persist even
            // if the server later fails.
            BackendClient backend = context.Backend;
            ProfileStore store = backend != null ? backend.Profile : null;
            if (store != null)
            {
                store.Data.DisplayName = name;
                store.Data.AuthProvider = Id;
                store.Save();
            }
            // With no backend, or one that is not configured, login succeeds immediately with no
            // message.
            if (backend == null || !backend.IsConfigured)
            {
                callback(AuthResult.Success(Id, name, null));
                return;
            }
            // Сервер не ответил — всё равно пускаем, но с предупреждением.
            backend.EnsureLoggedIn(name, delegate (bool ok, string error)
            {
                // Both branches return Ok = true. Callers must check Message to tell a server
                // failure apart from a clean login.
                if (ok)
                {
                    callback(AuthResult.Success(Id, name, null));
                }
                else
                {
                    callback(AuthResult.Success(Id, name,
                        "Сервер входа не ответил (" + error + "). Попробуем ещё раз при входе в квартиру."));
                }
            });
        }
    }

    /// <summary>Заглушка для входов, которые ещё не подключены.</summary>
    public sealed class ComingSoonAuthProvider : IAuthProvider
    {
        readonly string id;
        readonly string title;

        public ComingSoonAuthProvider(string providerId, string providerTitle)
        {
            id = providerId;
            title = providerTitle;
        }

        public string Id { get { return id; } }
        public string Title { get { return title; } }
        /// <summary>
        /// Always false, so the login screen can list this provider but disable it.
        /// </summary>
        public bool IsAvailable { get { return false; } }

        public void Login(Action<AuthResult> callback)
        {
            // Fails at once with a message built from the title, without any network call.
            callback(AuthResult.Fail(id, "Вход через «" + title + "» появится позже."));
        }
    }
}
