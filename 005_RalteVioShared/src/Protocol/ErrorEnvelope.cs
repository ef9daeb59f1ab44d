using Newtonsoft.Json;

namespace RalteVio.Shared.Protocol
{
    /// <summary>
    /// The error envelope a failed backend call answers with.
    /// </summary>
    public sealed class ErrorEnvelope
    {
        /// <summary>
        /// Used by JsonHttp only when error and its code are present.
        /// </summary>
        [JsonProperty("error")]
        public ErrorBody Error;
    }
}
