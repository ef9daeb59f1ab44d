/*
 * JSON contracts between the client, the dedicated server and the backend, with snake_case wire
 * names fixed by JsonProperty so that renaming a C# field leaves the format unchanged. Groups
 * cover appearance and catalogue items, inventory, home sessions and invites, account name,
 * friends and presence, notifications, server registration and ticket redemption, house layout,
 * match results and client versions. List fields start as empty lists, so a payload that omits the
 * key deserialises to an empty collection rather than null. Only ConnectionPayload has behaviour:
 * it turns itself into UTF-8 JSON bytes and back, with a size cap on input.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RalteVio.Shared.Protocol
{
    // ---- Общее ----
    public sealed class AppearanceDto
    {
        /// <summary>
        /// Every appearance slot is carried as a plain string. No value is checked or parsed in
        /// this class.
        /// </summary>
        [JsonProperty("body")]        public string Body;
        [JsonProperty("skin")]        public string Skin;
        [JsonProperty("head")]        public string Head;       // catalog_id, например "fur_hood"
        [JsonProperty("face")]        public string Face;
        [JsonProperty("eyes")]        public string Eyes;
        [JsonProperty("hair")]        public string Hair;
        [JsonProperty("hair_color")]  public string HairColor;
        [JsonProperty("top")]         public string Top;
        [JsonProperty("bottom")]      public string Bottom;
        [JsonProperty("shoes")]       public string Shoes;
        [JsonProperty("top_color")]    public string TopColor;
        [JsonProperty("bottom_color")] public string BottomColor;
        [JsonProperty("shoes_color")]  public string ShoesColor;
        [JsonProperty("accessories")] public List<string> Accessories = new List<string>();
    }

    public sealed class CatalogItemDto
    {
        [JsonProperty("catalog_id")] public string CatalogId;
        [JsonProperty("kind")]       public string Kind;
        [JsonProperty("slot")]       public string Slot;
        /// <summary>
        /// Variants is a list of strings with no further structure defined here.
        /// </summary>
        [JsonProperty("variants")]   public List<string> Variants = new List<string>();
    }

    public sealed class InventoryResponse
    {
        /// <summary>
        /// The list of owned items. Each entry pairs an instance id with the catalogue id it was
        /// made from.
        /// </summary>
        [JsonProperty("items")] public List<InventoryItemDto> Items = new List<InventoryItemDto>();
    }

    public sealed class InventoryItemDto
    {
        [JsonProperty("item_instance_id")] public string ItemInstanceId;
        [JsonProperty("catalog_id")]       public string CatalogId;
    }

    // request_id - идемпотентность мутаций
    public sealed class RequestIdBody
    {
        /// <summary>
        /// A body for mutations that need nothing but a request id. Several requests below carry
        /// the same request_id field inline.
        /// </summary>
        [JsonProperty("request_id")] public string RequestId;
    }

    // ---- Сессия дома ----
    public sealed class HomeSessionResponse
    {
        /// <summary>
        /// Connection data for a home server. ConnectionPayload and TicketRedeemRequest each carry
        /// a ticket field of the same name.
        /// </summary>
        [JsonProperty("address")] public string Address;
        [JsonProperty("port")]    public int Port;
        [JsonProperty("ticket")]  public string Ticket;
    }

    public sealed class InviteCreateResponse
    {
        [JsonProperty("code")]       public string Code;
        /// <summary>
        /// ExpiresAt stays a raw string, since no date parsing happens in these contracts.
        /// </summary>
        [JsonProperty("expires_at")] public string ExpiresAt;
    }

    public sealed class InviteJoinResponse
    {
        [JsonProperty("address")] public string Address;
        [JsonProperty("port")]    public int Port;
        [JsonProperty("ticket")]  public string Ticket;
        /// <summary>
        /// The same address, port and ticket as HomeSessionResponse, plus the home id.
        /// </summary>
        [JsonProperty("home_id")] public string HomeId;
    }

    // Payload hello-сообщения при подключении. Кодируется JSON'ом в байты.
    public sealed class ConnectionPayload
    {
        [JsonProperty("ticket")]         public string Ticket;
        [JsonProperty("client_version")] public string ClientVersion;
        // Показываемое имя игрока.
        [JsonProperty("display_name")]   public string DisplayName;

        public byte[] ToBytes()
        {
            // Serialisation goes through CozyJson, and FromBytes reverses it from the same UTF-8
            // form.
            return System.Text.Encoding.UTF8.GetBytes(CozyJson.Serialize(this));
        }

        // null - пустой, слишком большой или битый payload: решение дальше принимает вызывающий.
        public static ConnectionPayload FromBytes(byte[] data)
        {
            // Верхняя граница размера payload.
            if (data == null || data.Length == 0 || data.Length > 4096)
            {
                // The null check comes first, so data.Length is never read on null. Anything over
                // 4096 bytes is rejected before decoding.
                return null;
            }
            string json;
            // An ArgumentException from UTF-8 decoding becomes null instead of reaching the
            // caller.
            try { json = System.Text.Encoding.UTF8.GetString(data); }
            catch (System.ArgumentException) { return null; }
            // Whatever TryDeserialize yields is returned unchanged.
            return CozyJson.TryDeserialize<ConnectionPayload>(json);
        }
    }

    // ---- Аккаунт: имя ----
    public sealed class MeUpdateRequest
    {
        [JsonProperty("display_name")] public string DisplayName;
        /// <summary>
        /// Carries the new display name together with a request id for the mutation.
        /// </summary>
        [JsonProperty("request_id")]   public string RequestId;
    }

    // ---- Друзья ----
    public sealed class FriendCodeRequest
    {
        [JsonProperty("friend_code")] public string FriendCode;
        [JsonProperty("request_id")]  public string RequestId;
    }

    public sealed class FriendRequestCreateResponse
    {
        [JsonProperty("status")]      public string Status;
        /// <summary>
        /// The response repeats the other user's id, name and friend code next to the request id
        /// and status.
        /// </summary>
        [JsonProperty("id")]          public string Id;
        [JsonProperty("user_id")]     public string UserId;
        [JsonProperty("display_name")] public string DisplayName;
        [JsonProperty("friend_code")] public string FriendCode;
    }

    public sealed class FriendRequestDto
    {
        [JsonProperty("id")]           public string Id;
        [JsonProperty("user_id")]      public string UserId;
        [JsonProperty("display_name")] public string DisplayName;
        [JsonProperty("friend_code")]  public string FriendCode;
        [JsonProperty("created_at")]   public string CreatedAt;
    }

    public sealed class FriendRequestsResponse
    {
        /// <summary>
        /// Incoming and outgoing requests use the same FriendRequestDto shape.
        /// </summary>
        [JsonProperty("incoming")] public List<FriendRequestDto> Incoming = new List<FriendRequestDto>();
        [JsonProperty("outgoing")] public List<FriendRequestDto> Outgoing = new List<FriendRequestDto>();
    }

    public sealed class FriendDto
    {
        // Статусы присутствия.
        public const string Offline = "offline";
        /// <summary>
        /// These constants are the expected values of Status. Online is a separate boolean and is
        /// not derived from them.
        /// </summary>
        public const string Menu    = "menu";
        public const string Home    = "home";
        public const string Visiting = "visiting";

        [JsonProperty("user_id")]          public string UserId;
        [JsonProperty("display_name")]     public string DisplayName;
        [JsonProperty("friend_code")]      public string FriendCode;
        [JsonProperty("online")]           public bool Online;
        [JsonProperty("status")]           public string Status;
        // Дом, в котором сейчас находится друг (не обязательно свой), и его хозяин.
        [JsonProperty("home_id")]          public string HomeId;
        /// <summary>
        /// The host fields describe the owner of HomeId, which may be the friend themselves.
        /// </summary>
        [JsonProperty("host_user_id")]     public string HostUserId;
        [JsonProperty("host_display_name")] public string HostDisplayName;
    }

    public sealed class FriendsResponse
    {
        [JsonProperty("friends")] public List<FriendDto> Friends = new List<FriendDto>();
    }

    // Присутствие: клиент сообщает home_id текущего дома (пусто - в меню).
    public sealed class PresenceRequest
    {
        [JsonProperty("home_id")] public string HomeId;
    }

    // ---- Оповещения ----
    public sealed class HomeInviteDto
    {
        [JsonProperty("id")]           public string Id;
        [JsonProperty("home_id")]      public string HomeId;
        [JsonProperty("from_user_id")] public string FromUserId;
        [JsonProperty("display_name")] public string DisplayName;
        [JsonProperty("expires_at")]   public string ExpiresAt;
    }

    public sealed class NotificationsResponse
    {
        [JsonProperty("status")]            public string Status;
        /// <summary>
        /// The presence lifetime is given in whole seconds.
        /// </summary>
        [JsonProperty("presence_ttl_sec")]  public int PresenceTtlSec;
        [JsonProperty("friend_requests")]   public List<FriendRequestDto> FriendRequests = new List<FriendRequestDto>();
        /// <summary>
        /// Friend requests and home invites come back in one response, each list defaulting to
        /// empty.
        /// </summary>
        [JsonProperty("home_invites")]      public List<HomeInviteDto> HomeInvites = new List<HomeInviteDto>();
    }

    public sealed class InviteFriendRequest
    {
        /// <summary>
        /// Names the friend to invite by user id, with a request id for the mutation.
        /// </summary>
        [JsonProperty("user_id")]    public string UserId;
        [JsonProperty("request_id")] public string RequestId;
    }

    public sealed class InviteFriendResponse
    {
        [JsonProperty("id")]         public string Id;
        [JsonProperty("expires_at")] public string ExpiresAt;
    }

    // ---- Выделенный сервер ----
    public sealed class ServerRegisterRequest
    {
        /// <summary>
        /// What a dedicated server reports about itself: id, endpoint, capacity and the home it
        /// holds.
        /// </summary>
        [JsonProperty("server_id")] public string ServerId;
        [JsonProperty("address")]   public string Address;
        [JsonProperty("port")]      public int Port;
        [JsonProperty("capacity")]  public int Capacity;
        [JsonProperty("home_id")]   public string HomeId;
    }

    public sealed class HomeReleaseRequest
    {
        /// <summary>
        /// Identifies only the server. No home id is sent here.
        /// </summary>
        [JsonProperty("server_id")] public string ServerId;
    }

    public sealed class TicketRedeemRequest
    {
        [JsonProperty("ticket")]    public string Ticket;
        /// <summary>
        /// The ticket is paired with the id of the server presenting it. The response returns
        /// identity, appearance, home id and role.
        /// </summary>
        [JsonProperty("server_id")] public string ServerId;
    }

    public sealed class TicketRedeemResponse
    {
        [JsonProperty("user_id")]      public string UserId;
        [JsonProperty("display_name")] public string DisplayName;
        [JsonProperty("appearance")]   public AppearanceDto Appearance;
        [JsonProperty("home_id")]      public string HomeId;
        [JsonProperty("role")]         public string Role;
    }

    // Макет дома
    public sealed class HomeLayoutResponse
    {
        /// <summary>
        /// Version travels with the layout. LayoutUpdateRequest.ExpectedVersion and
        /// LayoutUpdateResponse.Version are plain ints of the same kind.
        /// </summary>
        [JsonProperty("version")]     public int Version;
        [JsonProperty("template_id")] public string TemplateId;
        [JsonProperty("items")]       public List<LayoutItemDto> Items = new List<LayoutItemDto>();
    }

    public sealed class LayoutItemDto
    {
        [JsonProperty("item_instance_id")] public string ItemInstanceId;
        [JsonProperty("catalog_id")]       public string CatalogId;
        [JsonProperty("position")]         public float[] Position; // [x, y, z]
        [JsonProperty("yaw_deg")]          public float YawDeg;
    }

    public sealed class LayoutUpdateRequest
    {
        [JsonProperty("request_id")]       public string RequestId;
        [JsonProperty("expected_version")] public int ExpectedVersion;
        /// <summary>
        /// Records the user on whose behalf the layout change is sent.
        /// </summary>
        [JsonProperty("by_user_id")]       public string ByUserId;
        [JsonProperty("changes")]          public List<LayoutChangeDto> Changes = new List<LayoutChangeDto>();
    }

    public sealed class LayoutChangeDto
    {
        [JsonProperty("op")]               public string Op; // "add", "update", "remove"
        [JsonProperty("item_instance_id")] public string ItemInstanceId;
        [JsonProperty("catalog_id")]       public string CatalogId;
        [JsonProperty("position")]         public float[] Position; // [x, y, z]
        /// <summary>
        /// YawDeg is nullable, so an omitted yaw can be told apart from 0 degrees. LayoutItemDto
        /// uses a plain float instead.
        /// </summary>
        [JsonProperty("yaw_deg")]          public float? YawDeg;
    }

    public sealed class LayoutUpdateResponse
    {
        [JsonProperty("version")] public int Version;
    }

    // ---- Результат матча ----
    public sealed class MatchRequest
    {
        [JsonProperty("request_id")] public string RequestId;
        [JsonProperty("home_id")]    public string HomeId;
        [JsonProperty("outcome")]    public string Outcome;
        [JsonProperty("winner_user_id")] public string WinnerUserId;
        /// <summary>
        /// Seed is a 64-bit integer. The log hash is carried as a string.
        /// </summary>
        [JsonProperty("seed")]       public long Seed;
        [JsonProperty("log_hash")]   public string LogHash;
        /// <summary>
        /// Game defaults to "durak" when the sender leaves it unset, and deserialisation keeps that
        /// default if the key is missing.
        /// </summary>
        [JsonProperty("game")]       public string Game = "durak";
        [JsonProperty("players")]    public List<string> Players = new List<string>();
    }

    public sealed class MatchResponse
    {
        [JsonProperty("match_id")] public string MatchId;
    }

    // ---- Версия клиента ----
    public sealed class VersionInfoResponse
    {
        /// <summary>
        /// All versions and URLs are plain strings. No comparison of them is done in these
        /// contracts.
        /// </summary>
        [JsonProperty("latest")]       public string Latest;
        [JsonProperty("min")]          public string Min;
        [JsonProperty("download_url")] public string DownloadUrl;
        [JsonProperty("notes_url")]    public string NotesUrl;
    }
}
