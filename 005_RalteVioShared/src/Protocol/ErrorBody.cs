/*
 * Code and message of one backend error, read from JSON keys.
 */
using Newtonsoft.Json;

namespace RalteVio.Shared.Protocol
{
    public sealed class ErrorBody
    {
        [JsonProperty("code")]
        public string Code;

        [JsonProperty("message")]
        public string Message;
    }
}
