/*
 * Guest login reply: access token, user id and home id, read from snake_case JSON keys.
 */
using Newtonsoft.Json;

namespace RalteVio.Shared.Protocol
{
    public sealed class GuestLoginResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken;

        [JsonProperty("user_id")]
        public string UserId;

        [JsonProperty("home_id")]
        public string HomeId;
    }
}
