using Newtonsoft.Json;

namespace RalteVio.Shared
{
    /// <summary>
    /// The single place client and server agree on how JSON is written.
    /// </summary>
    public static class CozyJson
    {
        /// <summary>Nulls omitted on write, unknown members ignored on read.</summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        /// <summary>
        /// No indentation, so the output is a single line.
        /// </summary>
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.None, Settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        /// <summary>
        /// Only for reference types, because failure is reported as null.
        /// </summary>
        public static T TryDeserialize<T>(string json) where T : class
        {
            // Null or empty input is treated like bad JSON and gives null, not an exception.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                // Only JsonException is caught; other exceptions still propagate.
                return JsonConvert.DeserializeObject<T>(json, Settings);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
