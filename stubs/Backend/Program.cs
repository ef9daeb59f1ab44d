// Stand-in for the account service (the HTTP backend behind BackendClient.cs and UpdateCheck.cs, not in this
// repository): an ASP.NET Core minimal-API program serving under /v1 exactly the routes the client and the game server
// (006) call, on the in-memory Store, with 005's Protocol types written and read through CozyJson. Start:
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --game-server 127.0.0.1:7777
// Settings: --game-server host:port (default 127.0.0.1:7777), --latest and --min (default the client's version),
// --download-url (default none), --invite-ttl seconds of an invite code (default 900, as the client counts),
// --server-key (default the environment's COZY_SERVER_KEY): the key game servers send in X-Server-Key; without one the
// server routes refuse every call.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;

namespace RalteVio.Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            WebApplication app = Build(args);
            if (app == null) return 2;
            app.Run();
            return 0;
        }

        /// <summary>The service on its settings, not started (null, the reason printed, when a setting is unusable).</summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // no line per request
            var config = builder.Configuration;
            if (!LaunchOptions.TryParseEndpoint(config["game-server"] ?? "127.0.0.1:" + CozyConstants.DefaultPort, CozyConstants.DefaultPort, out string host, out int port))
            {
                Console.Error.WriteLine("[Cozy] backend: неверный --game-server (host:port): " + config["game-server"]);
                return null;
            }
            if (!int.TryParse(config["invite-ttl"] ?? "900", NumberStyles.None, CultureInfo.InvariantCulture, out int inviteTtl) || inviteTtl <= 0)
            {
                Console.Error.WriteLine("[Cozy] backend: неверный --invite-ttl (секунды): " + config["invite-ttl"]);
                return null;
            }
            var version = new VersionInfoResponse
            {
                Latest = config["latest"] ?? CozyConstants.ClientVersion,
                Min = config["min"] ?? CozyConstants.ClientVersion,
                DownloadUrl = config["download-url"],
            };
            string serverKey = config["server-key"] ?? config[CozyConstants.ServerKeyEnv];
            var store = new Store(host, port, TimeSpan.FromSeconds(inviteTtl), serverKey);
            Console.WriteLine("[Cozy] backend stand-in: game server " + host + ":" + port + ", version latest=" + version.Latest + " min=" + version.Min
                + (string.IsNullOrEmpty(serverKey) ? ", no server key (--server-key or " + CozyConstants.ServerKeyEnv + "): server routes refused" : ", server key set"));

            WebApplication app = builder.Build();
            RouteGroupBuilder api = app.MapGroup(CozyConstants.ApiPrefix);

            Map(api, store, "POST", "/auth/guest", c => store.GuestLogin(c.Body<GuestLoginRequest>()), false);
            Map(api, store, "GET", "/version", c => version, false);

            Map(api, store, "GET", "/me", c => store.Me(c.User));
            Map(api, store, "PATCH", "/me", c => store.Rename(c.User, c.Body<MeUpdateRequest>()));
            Map(api, store, "POST", "/me/presence", c => store.Presence(c.User, c.Body<PresenceRequest>()));
            Map(api, store, "GET", "/me/notifications", c => store.Notifications(c.User));
            Map(api, store, "GET", "/me/appearance", c => store.GetAppearance(c.User));
            Map(api, store, "PUT", "/me/appearance", c => store.PutAppearance(c.User, c.Body<AppearanceDto>()));
            Map(api, store, "GET", "/me/inventory", c => store.Inventory(c.User));

            Map(api, store, "GET", "/friends", c => store.Friends(c.User));
            Map(api, store, "GET", "/friends/requests", c => store.Requests(c.User));
            Map(api, store, "POST", "/friends/requests", c => store.SendRequest(c.User, c.Body<FriendCodeRequest>()));
            Map(api, store, "POST", "/friends/requests/{id}/accept", c => store.AcceptRequest(c.User, c.Route("id")));
            Map(api, store, "POST", "/friends/requests/{id}/decline", c => { store.DeclineRequest(c.User, c.Route("id")); return null; });
            Map(api, store, "DELETE", "/friends/{userId}", c => { store.RemoveFriend(c.User, c.Route("userId")); return null; });

            Map(api, store, "POST", "/homes/{homeId}/invite-friend", c => store.InviteFriend(c.User, c.Route("homeId"), c.Body<InviteFriendRequest>()));
            Map(api, store, "POST", "/friend-invites/{id}/accept", c => store.AcceptInvite(c.User, c.Route("id")));
            Map(api, store, "POST", "/friend-invites/{id}/decline", c => { store.DeclineInvite(c.User, c.Route("id")); return null; });

            Map(api, store, "POST", "/homes/{homeId}/session", c => store.OpenSession(c.User, c.Route("homeId")));
            Map(api, store, "POST", "/homes/{homeId}/invites", c => store.CreateCode(c.User, c.Route("homeId")));
            Map(api, store, "DELETE", "/invites/{code}", c => { store.RevokeCode(c.User, c.Route("code")); return null; });
            Map(api, store, "POST", "/invites/{code}/join", c => store.JoinCode(c.User, c.Route("code")));

            // Game server routes (006): each call carries the server key.
            MapServer(api, store, "POST", "/servers/register", c => store.RegisterServer(c.Body<ServerRegisterRequest>(), true));
            MapServer(api, store, "POST", "/servers/heartbeat", c => store.RegisterServer(c.Body<ServerRegisterRequest>(), false));
            MapServer(api, store, "POST", "/tickets/redeem", c => store.Redeem(c.Body<TicketRedeemRequest>()));
            MapServer(api, store, "POST", "/homes/{homeId}/release", c => { store.Release(c.Route("homeId"), c.Body<HomeReleaseRequest>()); return null; });
            MapServer(api, store, "GET", "/homes/{homeId}/layout", c => store.Layout(c.Route("homeId")));
            MapServer(api, store, "POST", "/homes/{homeId}/layout", c => store.UpdateLayout(c.Route("homeId"), c.Body<LayoutUpdateRequest>()));
            MapServer(api, store, "POST", "/matches", c => store.RecordMatch(c.Body<MatchRequest>()));
            return app;
        }

        /// <summary>One route: the reply object is written with CozyJson (200), null gives 204, a refusal the envelope.</summary>
        private static void Map(RouteGroupBuilder api, Store store, string method, string pattern, Func<Call, object> handler, bool auth = true)
        {
            api.MapMethods(pattern, new[] { method }, new RequestDelegate(http => Run(http, store, auth, handler)));
        }

        /// <summary>A game server's route: the X-Server-Key header must hold the service's server key.</summary>
        private static void MapServer(RouteGroupBuilder api, Store store, string method, string pattern, Func<Call, object> handler)
        {
            Map(api, store, method, pattern, c => { store.CheckServerKey(c.Header(CozyConstants.ServerKeyHeader)); return handler(c); }, false);
        }

        private static async Task Run(HttpContext http, Store store, bool auth, Func<Call, object> handler)
        {
            string body;
            using (var reader = new StreamReader(http.Request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            object reply;
            int status = 200;
            try
            {
                lock (store)
                {
                    User user = auth ? store.Authenticate(http.Request.Headers.Authorization.ToString()) : null;
                    reply = handler(new Call(http, body, user));
                }
            }
            catch (ApiError error)
            {
                status = error.Status;
                reply = new ErrorEnvelope { Error = new ErrorBody { Code = error.Code, Message = error.Message } };
            }
            if (reply == null)
            {
                http.Response.StatusCode = 204;
                return;
            }
            http.Response.StatusCode = status;
            http.Response.ContentType = "application/json; charset=utf-8";
            await http.Response.WriteAsync(CozyJson.Serialize(reply), Encoding.UTF8);
        }

        /// <summary>What a handler gets: the signed-in user, the route values and the JSON body.</summary>
        private sealed class Call
        {
            private readonly HttpContext http;
            private readonly string body;
            public readonly User User;

            public Call(HttpContext http, string body, User user)
            {
                this.http = http;
                this.body = body;
                User = user;
            }

            public string Route(string name)
            {
                return http.Request.RouteValues[name] as string;
            }

            public string Header(string name)
            {
                return http.Request.Headers[name].ToString();
            }

            /// <summary>The body as T; a missing or unreadable body is a bad_input refusal.</summary>
            public T Body<T>() where T : class
            {
                return CozyJson.TryDeserialize<T>(body) ?? throw ApiError.BadInput();
            }
        }
    }
}
