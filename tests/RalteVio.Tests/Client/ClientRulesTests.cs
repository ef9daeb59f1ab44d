/*
 * Drives the backend client's EnsureLoggedIn through its token cases on a live server run. The
 * cases are a first guest sign-in, reuse of a good token, a fresh sign-in after a refused token,
 * and two failures that leave the token as it was. Calling Configure with a new address clears the
 * saved token.
 */
using RalteVio.Client;
using RalteVio.Tests.Server;
using RalteVio.Tests.Shared;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Client
{
    /// <summary>Rules the client's sign-in rests on, on the Player's client scene.</summary>
    [Collection("Engine")]
    public sealed class ClientRulesTests
    {
        [Fact]
        public void EnsureLoggedIn_signs_in_once_replaces_only_a_refused_token_and_a_new_backend_drops_it()
        {
            using var run = new ServerRun(backend: true, client: true);
            var backend = Object.FindAnyObjectByType<BackendClient>();
            var profile = backend.Profile.Data;
            (bool ok, string error)? result = null;
            // Clears the previous result and pumps the run until the callback fires, so each
            // assertion reads this call's outcome and not the last one's.
            void Ensure()
            {
                result = null;
                backend.EnsureLoggedIn("Аня", (ok, error) => result = (ok, error));
                Assert.True(run.Until(() => result != null));
            }

            Ensure();                                                        // no token: a guest sign-in
            string first = profile.AccessToken;
            Assert.True(result.Value.ok && first != null);
            Ensure();                                                        // a good token stays
            Assert.Equal((true, first), (result.Value.ok, profile.AccessToken));
            // The server refuses this token, so a new one must replace it instead of the call
            // failing.
            profile.AccessToken = "refused";                                 // 401: signed in anew
            Ensure();
            Assert.True(result.Value.ok && profile.AccessToken != "refused" && profile.AccessToken != null);

            // Nothing listens on a free port, so the request cannot connect. Reconfiguring has
            // already cleared the token, and the one set next must survive the failed attempt.
            backend.Configure("http://127.0.0.1:" + LocalHttpServer.FreePort(), backend.Profile);
            Assert.Null(profile.AccessToken);
            profile.AccessToken = "kept";                                    // no answer: the token stays
            Ensure();
            Assert.Equal((false, "Нет связи с сервером входа.", "kept"), (result.Value.ok, result.Value.error, profile.AccessToken));

            // With no backend address the call fails with its own message and again keeps the
            // token.
            backend.Configure(null, backend.Profile);
            Ensure();
            Assert.Equal((false, "Бэкенд не задан (--backend).", "kept"), (result.Value.ok, result.Value.error, profile.AccessToken));
        }
    }
}
