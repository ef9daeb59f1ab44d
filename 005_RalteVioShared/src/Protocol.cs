namespace RalteVio.Shared
{
    public static class CozyConstants
    {
        public const string ClientVersion = "0.1.0";
        public const int DefaultPort = 7777;
        public const int DefaultCapacity = 4;

        public const string ApiPrefix = "/v1";
        public const string ServerKeyHeader = "X-Server-Key";

        public const string ServerKeyEnv = "COZY_SERVER_KEY";
        public const string BackendUrlEnv = "COZY_BACKEND_URL";
        public const string PublicAddressEnv = "COZY_PUBLIC_ADDRESS";

        /// <summary>
        /// Period between heartbeats; the HTTP timeout below is kept shorter than this interval.
        /// </summary>
        public const float HeartbeatIntervalSeconds = 10f;
        public const int HttpTimeoutSeconds = 5;

        /// <summary>
        /// Limit on a display name's length, counted in C# chars (UTF-16 code units).
        /// </summary>
        public const int MaxDisplayNameChars = 24;

        // Name of the render layer used for the local player's meshes hidden in first person;
        // the project's TagManager must define a user layer with this name.
        public const string LocalFirstPersonLayer = "LocalFirstPerson";
    }

    public enum EmoteCategory
    {
        Reaction,
        Dance,
    }

    public static class Roles
    {
        /// <summary>
        /// Role strings are compared as exact lowercase values.
        /// </summary>
        public const string Owner = "owner";
        public const string Guest = "guest";
    }

    public enum UpdateStatus
    {
        Unknown,
        UpToDate,
        UpdateAvailable,
        UpdateRequired,
    }
}
