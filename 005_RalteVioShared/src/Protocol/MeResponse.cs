/*
 * The current user's profile, mapped from snake_case JSON keys. If appearance_created is absent,
 * AppearanceCreated stays false, the default for a bool field.
 */
using Newtonsoft.Json;

namespace RalteVio.Shared.Protocol
{
    public sealed class MeResponse
    {
        [JsonProperty("user_id")]
        public string UserId;

        [JsonProperty("display_name")]
        public string DisplayName;

        [JsonProperty("home_id")]
        public string HomeId;

        /// <summary>The user's public friend code.</summary>
        [JsonProperty("friend_code")]
        public string FriendCode;

        [JsonProperty("appearance_created")]
        public bool AppearanceCreated;
    }
}
