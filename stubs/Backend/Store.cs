// Stand-in for the account service (the HTTP backend behind BackendClient.cs and UpdateCheck.cs, not in this
// repository): its in-memory state — users and bearer tokens, friend codes, friend requests, home invites and invite
// codes, appearance, inventory, presence; for the game servers their registrations, the tickets sessions hand out,
// each home's furniture layout with its version, and match results — and the work each route of Program.cs does on it.
// Nothing is saved: a restart forgets everything. Callers hold the Store's lock around every call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalteVio.Shared;
using RalteVio.Shared.Apartment;
using RalteVio.Shared.Protocol;

namespace RalteVio.Backend
{
    /// <summary>A refusal: HTTP status, and the code and Russian message of the envelope JsonHttp reads.</summary>
    public sealed class ApiError : Exception
    {
        public readonly int Status;
        public readonly string Code;

        public ApiError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        public static ApiError BadInput()
        {
            return new ApiError(400, DenyReasons.BadInput, DenyReasons.ToRussian(DenyReasons.BadInput));
        }
    }

    public sealed class User
    {
        public string Id, DeviceId, HomeId, FriendCode, DisplayName;
        public AppearanceDto Appearance; // null until the creator saved one
        public readonly List<InventoryItemDto> Inventory = new List<InventoryItemDto>();
        public readonly List<string> Friends = new List<string>(); // user ids, in the order they became friends
        public readonly HashSet<string> Admitted = new HashSet<string>(); // homes let into by code or friend invite
        public string PresenceHome; // null: in the menu
        public DateTime SeenAt = DateTime.MinValue;
    }

    public sealed class FriendRequest
    {
        public string Id, From, To;
        public DateTime CreatedAt;
    }

    public sealed class FriendInvite
    {
        public string Id, HomeId, From, To;
        public DateTime ExpiresAt;
    }

    public sealed class CodeInvite
    {
        public string Code, HomeId;
        public DateTime ExpiresAt;
        public readonly HashSet<string> Guests = new HashSet<string>(); // users who came in by this code
    }

    public sealed class GameServer
    {
        public string Id, Address, HomeId;
        public int Port, Capacity;
        public DateTime SeenAt;
    }

    /// <summary>One join handed out by a session, an invite code or a friend invite: redeemed once by a game server.</summary>
    public sealed class Ticket
    {
        public string Id, UserId, HomeId;
    }

    public sealed class HomeLayout
    {
        public int Version;
        public string TemplateId = ApartmentTemplate.DefaultId;
        public readonly List<LayoutItemDto> Items = new List<LayoutItemDto>();
    }

    public sealed class Store
    {
        /// <summary>Presence counts as online this long after the last POST /me/presence (the client posts every 20 s).</summary>
        public const int PresenceTtlSec = 60;
        public const int FriendInviteTtlSec = 120;
        /// <summary>Guests one code lets in: the home's capacity less its owner.</summary>
        public const int CodeGuests = CozyConstants.DefaultCapacity - 1;

        private readonly string gameAddress;
        private readonly int gamePort;
        private readonly TimeSpan codeLifetime;
        private readonly Random random = new Random();

        private readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private readonly Dictionary<string, User> byDevice = new Dictionary<string, User>();
        private readonly Dictionary<string, User> byToken = new Dictionary<string, User>();
        private readonly Dictionary<string, User> byFriendCode = new Dictionary<string, User>();
        private readonly Dictionary<string, User> homeOwners = new Dictionary<string, User>();
        private readonly List<FriendRequest> requests = new List<FriendRequest>();
        private readonly List<FriendInvite> invites = new List<FriendInvite>();
        private readonly Dictionary<string, CodeInvite> codes = new Dictionary<string, CodeInvite>();
        private readonly string serverKey;
        private readonly Dictionary<string, GameServer> servers = new Dictionary<string, GameServer>();
        private readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>();
        private readonly Dictionary<string, HomeLayout> layouts = new Dictionary<string, HomeLayout>();
        private readonly Dictionary<string, MatchRequest> matches = new Dictionary<string, MatchRequest>();

        public Store(string gameAddress, int gamePort, TimeSpan codeLifetime, string serverKey)
        {
            this.gameAddress = gameAddress;
            this.gamePort = gamePort;
            this.codeLifetime = codeLifetime;
            this.serverKey = serverKey;
        }

        // ---------- вход ----------

        public GuestLoginResponse GuestLogin(GuestLoginRequest body)
        {
            if (string.IsNullOrWhiteSpace(body.DeviceId)) throw ApiError.BadInput();
            string name = LaunchOptions.SanitizeDisplayName(body.DisplayName);
            if (!byDevice.TryGetValue(body.DeviceId, out User user))
            {
                user = new User { Id = "u_" + NewId(), DeviceId = body.DeviceId, HomeId = "h_" + NewId(), FriendCode = NewCode(byFriendCode.ContainsKey) };
                user.DisplayName = name ?? "Игрок";
                foreach (string catalogId in FurnitureCatalog.Ids)
                {
                    user.Inventory.Add(new InventoryItemDto { ItemInstanceId = "ii_" + NewId(), CatalogId = catalogId });
                }
                users[user.Id] = user;
                byDevice[user.DeviceId] = user;
                byFriendCode[user.FriendCode] = user;
                homeOwners[user.HomeId] = user;
            }
            else if (name != null)
            {
                user.DisplayName = name;
            }
            string token = NewId();
            byToken[token] = user;
            return new GuestLoginResponse { AccessToken = token, UserId = user.Id, HomeId = user.HomeId };
        }

        /// <summary>The user of "Authorization: Bearer &lt;token&gt;"; missing or unknown → 401.</summary>
        public User Authenticate(string authorization)
        {
            const string prefix = "Bearer ";
            if (authorization != null && authorization.StartsWith(prefix, StringComparison.Ordinal)
                && byToken.TryGetValue(authorization.Substring(prefix.Length).Trim(), out User user))
            {
                return user;
            }
            throw new ApiError(401, "unauthorized", "Нужно войти заново.");
        }

        // ---------- профиль ----------

        public MeResponse Me(User user)
        {
            return new MeResponse { UserId = user.Id, DisplayName = user.DisplayName, HomeId = user.HomeId, FriendCode = user.FriendCode, AppearanceCreated = user.Appearance != null };
        }

        public MeResponse Rename(User user, MeUpdateRequest body)
        {
            string name = LaunchOptions.SanitizeDisplayName(body.DisplayName);
            if (name == null) throw ApiError.BadInput();
            user.DisplayName = name;
            return Me(user);
        }

        public AppearanceDto GetAppearance(User user)
        {
            if (user.Appearance == null) throw new ApiError(404, "appearance_not_found", "Облик ещё не создан.");
            return AppearanceCatalog.WithDefaults(user.Appearance);
        }

        /// <summary>The first save sets everything; later ones may change clothes only.</summary>
        public AppearanceDto PutAppearance(User user, AppearanceDto body)
        {
            AppearanceDto next = AppearanceCatalog.WithDefaults(body);
            if (!AppearanceCatalog.IsValid(next)) throw ApiError.BadInput();
            if (user.Appearance != null && !AppearanceCatalog.SameLocked(user.Appearance, next))
            {
                throw new ApiError(409, "appearance_locked", "Тело, лицо и волосы менять нельзя — только одежду и аксессуары.");
            }
            user.Appearance = next;
            return AppearanceCatalog.WithDefaults(next);
        }

        public InventoryResponse Inventory(User user)
        {
            return new InventoryResponse { Items = new List<InventoryItemDto>(user.Inventory) };
        }

        // ---------- присутствие и оповещения ----------

        public NotificationsResponse Presence(User user, PresenceRequest body)
        {
            user.PresenceHome = string.IsNullOrEmpty(body.HomeId) ? null : body.HomeId;
            user.SeenAt = DateTime.UtcNow;
            return Notifications(user);
        }

        public NotificationsResponse Notifications(User user)
        {
            DateTime now = DateTime.UtcNow;
            var reply = new NotificationsResponse { Status = Status(user), PresenceTtlSec = PresenceTtlSec };
            foreach (FriendRequest request in requests)
            {
                if (request.To == user.Id) reply.FriendRequests.Add(RequestDto(request, users[request.From]));
            }
            foreach (FriendInvite invite in invites)
            {
                if (invite.To != user.Id || invite.ExpiresAt <= now) continue;
                reply.HomeInvites.Add(new HomeInviteDto { Id = invite.Id, HomeId = invite.HomeId, FromUserId = invite.From, DisplayName = users[invite.From].DisplayName, ExpiresAt = Iso(invite.ExpiresAt) });
            }
            return reply;
        }

        private static bool Online(User user)
        {
            return (DateTime.UtcNow - user.SeenAt).TotalSeconds < PresenceTtlSec;
        }

        private string Status(User user)
        {
            if (!Online(user)) return FriendDto.Offline;
            if (user.PresenceHome == null) return FriendDto.Menu;
            return user.PresenceHome == user.HomeId ? FriendDto.Home : FriendDto.Visiting;
        }

        // ---------- друзья ----------

        public FriendsResponse Friends(User user)
        {
            var reply = new FriendsResponse();
            foreach (string id in user.Friends) reply.Friends.Add(FriendOf(users[id]));
            return reply;
        }

        public FriendRequestsResponse Requests(User user)
        {
            var reply = new FriendRequestsResponse();
            foreach (FriendRequest request in requests)
            {
                if (request.To == user.Id) reply.Incoming.Add(RequestDto(request, users[request.From]));
                else if (request.From == user.Id) reply.Outgoing.Add(RequestDto(request, users[request.To]));
            }
            return reply;
        }

        /// <summary>A request to someone who already asked us is their request accepted.</summary>
        public FriendRequestCreateResponse SendRequest(User user, FriendCodeRequest body)
        {
            if (!byFriendCode.TryGetValue(FriendCode.Normalize(body.FriendCode), out User target))
            {
                throw new ApiError(404, "friend_code_not_found", "Игрок с таким ID не найден.");
            }
            if (target == user) throw new ApiError(409, "cannot_add_self", "Это твой собственный ID.");
            if (user.Friends.Contains(target.Id)) throw new ApiError(409, "already_friends", "Вы уже друзья.");
            if (requests.Any(r => r.From == user.Id && r.To == target.Id))
            {
                throw new ApiError(409, "already_requested", "Запрос уже отправлен — ждём ответа.");
            }
            var reply = new FriendRequestCreateResponse { UserId = target.Id, DisplayName = target.DisplayName, FriendCode = target.FriendCode };
            FriendRequest theirs = requests.FirstOrDefault(r => r.From == target.Id && r.To == user.Id);
            if (theirs != null)
            {
                requests.Remove(theirs);
                MakeFriends(user, target);
                reply.Status = "accepted";
                reply.Id = theirs.Id;
                return reply;
            }
            var request = new FriendRequest { Id = "fr_" + NewId(), From = user.Id, To = target.Id, CreatedAt = DateTime.UtcNow };
            requests.Add(request);
            reply.Status = "pending";
            reply.Id = request.Id;
            return reply;
        }

        public FriendDto AcceptRequest(User user, string requestId)
        {
            FriendRequest request = requests.FirstOrDefault(r => r.Id == requestId && r.To == user.Id);
            if (request == null) throw RequestNotFound();
            requests.Remove(request);
            User from = users[request.From];
            MakeFriends(user, from);
            return FriendOf(from);
        }

        /// <summary>The addressee declines, or the sender takes the request back.</summary>
        public void DeclineRequest(User user, string requestId)
        {
            if (requests.RemoveAll(r => r.Id == requestId && (r.To == user.Id || r.From == user.Id)) == 0) throw RequestNotFound();
        }

        public void RemoveFriend(User user, string userId)
        {
            if (!user.Friends.Remove(userId)) throw new ApiError(404, "not_friends", "Вы больше не друзья.");
            users[userId].Friends.Remove(user.Id);
        }

        private static ApiError RequestNotFound()
        {
            return new ApiError(404, "friend_request_not_found", "Запрос уже не действует.");
        }

        private static void MakeFriends(User a, User b)
        {
            if (!a.Friends.Contains(b.Id)) a.Friends.Add(b.Id);
            if (!b.Friends.Contains(a.Id)) b.Friends.Add(a.Id);
        }

        private FriendDto FriendOf(User friend)
        {
            var dto = new FriendDto { UserId = friend.Id, DisplayName = friend.DisplayName, FriendCode = friend.FriendCode, Online = Online(friend), Status = Status(friend) };
            if (dto.Online && friend.PresenceHome != null)
            {
                dto.HomeId = friend.PresenceHome;
                if (homeOwners.TryGetValue(friend.PresenceHome, out User host))
                {
                    dto.HostUserId = host.Id;
                    dto.HostDisplayName = host.DisplayName;
                }
            }
            return dto;
        }

        private static FriendRequestDto RequestDto(FriendRequest request, User other)
        {
            return new FriendRequestDto { Id = request.Id, UserId = other.Id, DisplayName = other.DisplayName, FriendCode = other.FriendCode, CreatedAt = Iso(request.CreatedAt) };
        }

        // ---------- приглашение друга в гости ----------

        public InviteFriendResponse InviteFriend(User user, string homeId, InviteFriendRequest body)
        {
            OwnHome(user, homeId);
            if (body.UserId == null || !user.Friends.Contains(body.UserId)) throw new ApiError(403, "not_friends", "Вы больше не друзья.");
            User friend = users[body.UserId];
            if (!Online(friend)) throw new ApiError(409, "friend_offline", "Друг не в сети.");
            if (friend.PresenceHome == homeId) throw new ApiError(409, "already_in_home", "Друг уже у тебя в гостях.");
            if (!IsOpen(homeId)) throw new ApiError(409, "home_not_open", "Сначала открой свою квартиру.");
            // A new invite to the same friend replaces the one still pending.
            invites.RemoveAll(i => i.From == user.Id && i.To == friend.Id && i.HomeId == homeId);
            var invite = new FriendInvite { Id = "fi_" + NewId(), HomeId = homeId, From = user.Id, To = friend.Id, ExpiresAt = DateTime.UtcNow.AddSeconds(FriendInviteTtlSec) };
            invites.Add(invite);
            return new InviteFriendResponse { Id = invite.Id, ExpiresAt = Iso(invite.ExpiresAt) };
        }

        public InviteJoinResponse AcceptInvite(User user, string inviteId)
        {
            FriendInvite invite = TakeInvite(user, inviteId);
            if (invite.ExpiresAt <= DateTime.UtcNow) throw InviteNotFound();
            if (!IsOpen(invite.HomeId)) throw new ApiError(409, "home_not_open", "Хозяин уже вышел из квартиры.");
            return Join(user, invite.HomeId);
        }

        public void DeclineInvite(User user, string inviteId)
        {
            TakeInvite(user, inviteId);
        }

        private FriendInvite TakeInvite(User user, string inviteId)
        {
            FriendInvite invite = invites.FirstOrDefault(i => i.Id == inviteId && i.To == user.Id);
            if (invite == null) throw InviteNotFound();
            invites.Remove(invite);
            return invite;
        }

        private static ApiError InviteNotFound()
        {
            return new ApiError(404, "friend_invite_not_found", "Приглашение уже не действует.");
        }

        /// <summary>A home is open while its owner is online and reports being in it.</summary>
        private bool IsOpen(string homeId)
        {
            User owner = homeOwners[homeId];
            return Online(owner) && owner.PresenceHome == homeId;
        }

        // ---------- сессия дома и коды приглашения ----------

        /// <summary>The owner's own home, or a home the user was let into before (a reconnect asks again).</summary>
        public HomeSessionResponse OpenSession(User user, string homeId)
        {
            if (!homeOwners.TryGetValue(homeId ?? string.Empty, out User owner)) throw HomeNotFound();
            if (owner != user && !user.Admitted.Contains(homeId)) throw NotOwner();
            InviteJoinResponse join = Join(user, homeId);
            return new HomeSessionResponse { Address = join.Address, Port = join.Port, Ticket = join.Ticket };
        }

        public InviteCreateResponse CreateCode(User user, string homeId)
        {
            OwnHome(user, homeId);
            var invite = new CodeInvite { Code = NewCode(codes.ContainsKey), HomeId = homeId, ExpiresAt = DateTime.UtcNow + codeLifetime };
            codes[invite.Code] = invite;
            return new InviteCreateResponse { Code = invite.Code, ExpiresAt = Iso(invite.ExpiresAt) };
        }

        public void RevokeCode(User user, string code)
        {
            if (!codes.TryGetValue(InviteCode.Normalize(code), out CodeInvite invite)) throw CodeNotFound();
            OwnHome(user, invite.HomeId);
            codes.Remove(invite.Code);
        }

        /// <summary>Unknown 404, expired 410, all its guests used 409 invite_full (InviteCode.ErrorRussian).</summary>
        public InviteJoinResponse JoinCode(User user, string code)
        {
            if (!codes.TryGetValue(InviteCode.Normalize(code), out CodeInvite invite)) throw CodeNotFound();
            if (invite.ExpiresAt <= DateTime.UtcNow) throw new ApiError(410, "invite_expired", "Код неверный или устарел.");
            bool owner = homeOwners[invite.HomeId] == user;
            if (!owner && !invite.Guests.Contains(user.Id))
            {
                if (invite.Guests.Count >= CodeGuests) throw new ApiError(409, "invite_full", "По этому коду уже вошло много гостей. Попроси новый код.");
                invite.Guests.Add(user.Id);
            }
            return Join(user, invite.HomeId);
        }

        private static ApiError CodeNotFound()
        {
            return new ApiError(404, "invite_not_found", "Код неверный или устарел.");
        }

        /// <summary>A fresh ticket for this user in this home, with the game server's address.</summary>
        private InviteJoinResponse Join(User user, string homeId)
        {
            if (homeOwners[homeId] != user) user.Admitted.Add(homeId);
            var ticket = new Ticket { Id = NewId(), UserId = user.Id, HomeId = homeId };
            tickets[ticket.Id] = ticket;
            return new InviteJoinResponse { Address = gameAddress, Port = gamePort, Ticket = ticket.Id, HomeId = homeId };
        }

        private void OwnHome(User user, string homeId)
        {
            if (!homeOwners.TryGetValue(homeId ?? string.Empty, out User owner)) throw HomeNotFound();
            if (owner != user) throw NotOwner();
        }

        private static ApiError HomeNotFound()
        {
            return new ApiError(404, "home_not_found", "Квартира не найдена.");
        }

        private static ApiError NotOwner()
        {
            return new ApiError(403, "not_home_owner", DenyReasons.ToRussian(DenyReasons.NotOwner));
        }

        // ---------- игровые серверы ----------

        /// <summary>The X-Server-Key header must be the service's key; without a key set every server call is refused.</summary>
        public void CheckServerKey(string key)
        {
            if (string.IsNullOrEmpty(serverKey) || key != serverKey) throw new ApiError(401, "bad_server_key", "Неверный ключ сервера.");
        }

        /// <summary>Registration (any time) or heartbeat (only of a registered server: else 404, and it registers again).</summary>
        public object RegisterServer(ServerRegisterRequest body, bool register)
        {
            if (string.IsNullOrWhiteSpace(body.ServerId) || body.Port <= 0 || body.Port > 65535 || body.Capacity <= 0) throw ApiError.BadInput();
            if (!servers.TryGetValue(body.ServerId, out GameServer server))
            {
                if (!register) throw new ApiError(404, "server_not_registered", "Сервер не зарегистрирован.");
                servers[body.ServerId] = server = new GameServer { Id = body.ServerId };
            }
            server.Address = body.Address;
            server.Port = body.Port;
            server.Capacity = body.Capacity;
            server.HomeId = body.HomeId;
            server.SeenAt = DateTime.UtcNow;
            if (register) Console.WriteLine("[Cozy] backend: game server " + server.Id + " registered at " + server.Address + ":" + server.Port + ", capacity " + server.Capacity);
            return null;
        }

        /// <summary>A ticket is good once: the server learns who comes, with which look and role, into which home.</summary>
        public TicketRedeemResponse Redeem(TicketRedeemRequest body)
        {
            if (body.Ticket == null || !tickets.Remove(body.Ticket, out Ticket ticket))
            {
                throw new ApiError(404, "ticket_not_found", DenyReasons.ToRussian(DenyReasons.BadTicket));
            }
            User user = users[ticket.UserId];
            if (body.ServerId != null && servers.TryGetValue(body.ServerId, out GameServer server)) server.HomeId = ticket.HomeId;
            return new TicketRedeemResponse
            {
                UserId = user.Id, DisplayName = user.DisplayName, HomeId = ticket.HomeId,
                Appearance = user.Appearance != null ? AppearanceCatalog.WithDefaults(user.Appearance) : null,
                Role = homeOwners[ticket.HomeId] == user ? Roles.Owner : Roles.Guest,
            };
        }

        public void Release(string homeId, HomeReleaseRequest body)
        {
            if (!homeOwners.ContainsKey(homeId ?? string.Empty)) throw HomeNotFound();
            if (body.ServerId == null || !servers.TryGetValue(body.ServerId, out GameServer server)) throw new ApiError(404, "server_not_registered", "Сервер не зарегистрирован.");
            if (server.HomeId == homeId) server.HomeId = null;
        }

        public HomeLayoutResponse Layout(string homeId)
        {
            HomeLayout layout = LayoutOf(homeId);
            return new HomeLayoutResponse { Version = layout.Version, TemplateId = layout.TemplateId, Items = new List<LayoutItemDto>(layout.Items) };
        }

        /// <summary>
        /// The owner's edits against the version they were made on (else 409 version_conflict), all or none: "add"
        /// takes an item out of the owner's inventory, "update" moves a placed one, "remove" puts it back.
        /// </summary>
        public LayoutUpdateResponse UpdateLayout(string homeId, LayoutUpdateRequest body)
        {
            HomeLayout layout = LayoutOf(homeId);
            User owner = homeOwners[homeId];
            if (body.ByUserId != owner.Id) throw NotOwner();
            if (body.ExpectedVersion != layout.Version) throw new ApiError(409, DenyReasons.VersionConflict, DenyReasons.ToRussian(DenyReasons.VersionConflict));
            var items = new List<LayoutItemDto>(layout.Items);
            var inventory = new List<InventoryItemDto>(owner.Inventory);
            foreach (LayoutChangeDto change in body.Changes ?? new List<LayoutChangeDto>())
            {
                int placed = items.FindIndex(i => i.ItemInstanceId == change?.ItemInstanceId);
                switch (change?.Op)
                {
                    case "add":
                        int owned = inventory.FindIndex(i => i.ItemInstanceId == change.ItemInstanceId && i.CatalogId == change.CatalogId);
                        if (owned < 0 || placed >= 0 || change.Position?.Length != 3) throw new ApiError(409, "item_not_available", "Этого предмета нет в инвентаре.");
                        inventory.RemoveAt(owned);
                        items.Add(new LayoutItemDto { ItemInstanceId = change.ItemInstanceId, CatalogId = change.CatalogId, Position = change.Position, YawDeg = change.YawDeg ?? 0f });
                        break;
                    case "update":
                    case "remove":
                        if (placed < 0) throw new ApiError(404, "item_not_placed", "Этот предмет не расставлен.");
                        LayoutItemDto item = items[placed];
                        items.RemoveAt(placed);
                        if (change.Op == "remove")
                        {
                            inventory.Add(new InventoryItemDto { ItemInstanceId = item.ItemInstanceId, CatalogId = item.CatalogId });
                            break;
                        }
                        if (change.Position != null && change.Position.Length != 3) throw ApiError.BadInput();
                        items.Insert(placed, new LayoutItemDto { ItemInstanceId = item.ItemInstanceId, CatalogId = item.CatalogId, Position = change.Position ?? item.Position, YawDeg = change.YawDeg ?? item.YawDeg });
                        break;
                    default:
                        throw ApiError.BadInput();
                }
            }
            layout.Items.Clear();
            layout.Items.AddRange(items);
            owner.Inventory.Clear();
            owner.Inventory.AddRange(inventory);
            layout.Version++;
            return new LayoutUpdateResponse { Version = layout.Version };
        }

        public MatchResponse RecordMatch(MatchRequest body)
        {
            if (string.IsNullOrEmpty(body.Outcome)) throw ApiError.BadInput();
            string id = "m_" + NewId();
            matches[id] = body;
            Console.WriteLine("[Cozy] backend: match " + id + " recorded: " + body.Game + " " + body.Outcome + (body.WinnerUserId != null ? ", winner " + body.WinnerUserId : "") + ", home " + body.HomeId);
            return new MatchResponse { MatchId = id };
        }

        private HomeLayout LayoutOf(string homeId)
        {
            if (!homeOwners.ContainsKey(homeId ?? string.Empty)) throw HomeNotFound();
            if (!layouts.TryGetValue(homeId, out HomeLayout layout)) layouts[homeId] = layout = new HomeLayout();
            return layout;
        }

        // ---------- id и коды ----------

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>Six characters of the code alphabet that <paramref name="taken"/> does not know yet.</summary>
        private string NewCode(Func<string, bool> taken)
        {
            while (true)
            {
                var chars = new char[InviteCode.Length];
                for (int i = 0; i < chars.Length; i++) chars[i] = InviteCode.Alphabet[random.Next(InviteCode.Alphabet.Length)];
                string code = new string(chars);
                if (!taken(code)) return code;
            }
        }

        private static string Iso(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
