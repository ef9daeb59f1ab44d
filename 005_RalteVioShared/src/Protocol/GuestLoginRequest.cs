/*
 * Guest login request body; each field is written under the snake_case JSON key named beside it.
 */
using Newtonsoft.Json;

namespace RalteVio.Shared.Protocol
{
    public sealed class GuestLoginRequest
    {
        [JsonProperty("device_id")]
        public string DeviceId;

        [JsonProperty("display_name")]
        public string DisplayName;

        [JsonProperty("request_id")]
        public string RequestId;
    }
}
