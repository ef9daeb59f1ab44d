using System;
using System.Collections;
using System.Collections.Generic;
using RalteVio.Shared;

namespace RalteVio.Server
{
    /// <summary>
    /// The account service's server routes (README, "Account service"), every request with the server key header.
    /// Each call is a coroutine; done gets the result and, on success, the reply read as T (null otherwise).
    /// </summary>
    public sealed class ServerBackend
    {
        public const string RegisterPath = "/servers/register";
        public const string HeartbeatPath = "/servers/heartbeat";
        public const string RedeemPath = "/tickets/redeem";
        public const string MatchesPath = "/matches";

        /// <summary>The service's base URL with its /v1 prefix.</summary>
        public readonly string Root;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public ServerBackend(string url, string serverKey)
        {
            Root = BackendUrl.Normalize(url);
            // Without a key the header is left out: the service then refuses, and the log says why.
            if (!string.IsNullOrEmpty(serverKey)) headers[CozyConstants.ServerKeyHeader] = serverKey;
        }

        public static string HomePath(string homeId, string route)
        {
            return "/homes/" + Uri.EscapeDataString(homeId ?? string.Empty) + "/" + route;
        }

        public IEnumerator Call<T>(string method, string path, object body, Action<HttpResult, T> done) where T : class
        {
            return JsonHttp.Send(method, BackendUrl.Combine(Root, path), body != null ? CozyJson.Serialize(body) : null, headers,
                result => done(result, result.Ok ? CozyJson.TryDeserialize<T>(result.Text) : null));
        }
    }
}
