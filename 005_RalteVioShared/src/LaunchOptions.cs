/*
 * Builds startup settings from an optional JSON file and the command line. Parse applies the file
 * first and the arguments second, so an argument overwrites the same setting from the file, and
 * then it sanitises the profile and display name. The file's server and port go through the same
 * Set method as the arguments, so both sources share one set of checks: a bad value keeps the
 * earlier setting and adds a Russian message to Warnings. TryParseEndpoint and the two Sanitize
 * methods are public and can be used on their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace RalteVio.Shared
{
    /// <summary>
    /// Startup configuration shared by client and server. Precedence is
    /// command-line above file above defaults.
    /// </summary>
    public sealed class LaunchOptions
    {
        /// <summary>The profile used when none (or an unusable one) is given.</summary>
        public const string DefaultProfile = "default";

        /// <summary>
        /// SanitizeProfile replaces this at the end of Parse, so an invalid profile quietly becomes
        /// DefaultProfile, without a warning.
        /// </summary>
        public string Profile = DefaultProfile;

        /// <summary>Display name from the file or --name, sanitised; null when none was given.</summary>
        public string DisplayName;

        /// <summary>
        /// Stored as trimmed text with no URL check; HasBackend only tests that it is non-empty.
        /// </summary>
        public string BackendUrl;

        /// <summary>Direct server address from --server ("host" or "host:port").</summary>
        public string ServerAddress;

        /// <summary>
        /// Set only together with ServerAddress by a valid server value; it stays 0 otherwise,
        /// which keeps HasDirectServer false.
        /// </summary>
        public int ServerPort;

        /// <summary>
        /// Both --port and the file's "port" key write here, not to ServerPort; only values from 1
        /// to 65535 are accepted.
        /// </summary>
        public int ListenPort = CozyConstants.DefaultPort;

        /// <summary>
        /// Only --server-id sets this, because LaunchFile has no matching key; the same holds for
        /// PublicAddress.
        /// </summary>
        public string ServerId;

        public string PublicAddress;

        /// <summary>1..16, from --capacity.</summary>
        public int Capacity = CozyConstants.DefaultCapacity;

        /// <summary>
        /// Bad input is recorded here instead of thrown, so callers must read this list after Parse
        /// to find out about it.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();

        public bool HasDirectServer
        {
            get { return !string.IsNullOrEmpty(ServerAddress) && ServerPort > 0; }
        }

        public bool HasBackend
        {
            get { return !string.IsNullOrEmpty(BackendUrl); }
        }

        // -------------------------------------------------------------- parsing

        /// <summary>Unknown keys are skipped and bad values are kept in Warnings rather
        /// than thrown: a launcher that passes extra arguments must not fail to start.</summary>
        public static LaunchOptions Parse(string[] args, string fileJson)
        {
            var options = new LaunchOptions();
            // A blank or whitespace file string counts as no file rather than as a JSON error.
            if (!string.IsNullOrWhiteSpace(fileJson))
            {
                options.ApplyJson(fileJson);
            }

            if (args != null)
            {
                // Arguments are applied after the file so that they override it.
                options.ApplyArgs(args);
            }

            options.Profile = SanitizeProfile(options.Profile);
            if (options.DisplayName != null)
            {
                // Sanitising can turn a name made only of control characters or spaces back into
                // null.
                options.DisplayName = SanitizeDisplayName(options.DisplayName);
            }

            return options;
        }

        private void ApplyJson(string json)
        {
            LaunchFile file;
            try
            {
                // Uses Newtonsoft's default settings, which ignore unknown keys; a document that
                // is just "null" gives a null file, which is skipped.
                file = JsonConvert.DeserializeObject<LaunchFile>(json);
            }
            catch (JsonException ex)
            {
                // Malformed JSON adds one warning and leaves every setting at its default.
                Warnings.Add("raltevio.json: " + ex.Message);
                return;
            }

            if (file == null)
            {
                return;
            }

            // Blank strings in the file are skipped, so they never clear a default.
            if (!string.IsNullOrWhiteSpace(file.Profile))
            {
                Profile = file.Profile.Trim();
            }

            if (!string.IsNullOrWhiteSpace(file.Name))
            {
                DisplayName = file.Name.Trim();
            }

            if (!string.IsNullOrWhiteSpace(file.Backend))
            {
                BackendUrl = file.Backend.Trim();
            }

            if (!string.IsNullOrWhiteSpace(file.Server))
            {
                // Sent through Set so the file's server gets the same endpoint parsing and warning
                // as --server.
                Set("server", file.Server.Trim());
            }

            if (file.Port.HasValue)
            {
                // Formatted with the invariant culture so that Set's invariant int.TryParse reads
                // it back unchanged.
                Set("port", file.Port.Value.ToString(CultureInfo.InvariantCulture));
            }
        }

        private void ApplyArgs(string[] args)
        {
            for (int index = 0; index < args.Length; index++)
            {
                var token = args[index];
                // Tokens without a leading dash, such as stray positional arguments, are skipped.
                if (string.IsNullOrEmpty(token) || token[0] != '-')
                {
                    continue;
                }

                // "--server=host:port" — one token, value embedded.
                string key = token.TrimStart('-').ToLowerInvariant();
                string value = null;
                int equals = key.IndexOf('=');
                if (equals >= 0)
                {
                    // The key is lowercased but the value is cut from the original token, so
                    // "--Name=Ann" gives key "name" and value "Ann".
                    value = token.Substring(token.IndexOf('=') + 1);
                    key = key.Substring(0, equals);
                }

                // An unknown flag is skipped without taking the next token; in "--foo bar", "bar"
                // is then skipped too because it has no dash.
                if (!IsKnownKey(key))
                {
                    continue;
                }

                if (value == null)
                {
                    // The next token is taken as the value unless it is flag-shaped. "--port -5"
                    // takes "-5", which Set rejects with a warning; "--name --port 7777" warns
                    // that name has no value, and --port is handled on the next pass.
                    if (index + 1 < args.Length && !LooksLikeKey(args[index + 1]))
                    {
                        value = args[index + 1];
                        index++;
                    }
                    else
                    {
                        Warnings.Add("Нет значения для --" + key);
                        continue;
                    }
                }

                // "--name=" yields an empty value: for name it is sanitised to null, for profile
                // it becomes the default, and for numeric keys it adds a warning.
                Set(key, value.Trim());
            }
        }

        /// <summary>
        /// "-5" counts as a value and "-x" as a key; a lone "-" is a value because its length is 1.
        /// </summary>
        private static bool LooksLikeKey(string token)
        {
            // A value may itself be negative, so treat a token as a new key
            // only when it is clearly flag-shaped.
            return !string.IsNullOrEmpty(token) && token[0] == '-' && token.Length > 1 && !char.IsDigit(token[1]);
        }

        /// <summary>
        /// Must list the same keys as Set's cases; it is matched after lowercasing and after the
        /// '=' part is removed.
        /// </summary>
        private static bool IsKnownKey(string key)
        {
            switch (key)
            {
                case "profile":
                case "backend":
                case "name":
                case "port":
                case "server":
                case "server-id":
                case "public-address":
                case "capacity":
                    return true;
                default:
                    return false;
            }
        }

        private void Set(string key, string value)
        {
            switch (key)
            {
                case "profile":
                    Profile = value;
                    return;

                case "name":
                    DisplayName = value;
                    return;

                case "backend":
                    BackendUrl = value;
                    return;

                case "server":
                    string host;
                    int port;
                    if (TryParseEndpoint(value, CozyConstants.DefaultPort, out host, out port))
                    {
                        ServerAddress = host;
                        ServerPort = port;
                    }
                    else
                    {
                        Warnings.Add("Неверный --server: " + value);
                    }
                    return;

                case "port":
                    int parsed;
                    // Anything outside 1..65535, or not an integer, keeps the current ListenPort
                    // and adds a warning.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0 && parsed < 65536)
                    {
                        ListenPort = parsed;
                    }
                    else
                    {
                        Warnings.Add("Неверный --port: " + value);
                    }
                    return;

                case "server-id":
                    ServerId = value;
                    return;

                case "public-address":
                    PublicAddress = value;
                    return;

                case "capacity":
                    int capacity;
                    // An out-of-range or non-numeric value keeps the current Capacity and adds a
                    // warning.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out capacity) && capacity > 0 && capacity <= 16)
                    {
                        Capacity = capacity;
                    }
                    else
                    {
                        Warnings.Add("Неверный --capacity: " + value);
                    }
                    return;
            }
        }

        /// <summary>Parses "host" or "host:port"; the host may hold no colon or space, and "localhost" becomes 127.0.0.1.</summary>
        public static bool TryParseEndpoint(string value, int defaultPort, out string host, out int port)
        {
            host = null;
            port = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            // Only the last colon splits host from port. "a:b:80" leaves the host "a:b", which the
            // colon check below rejects, so IPv6 literals fail here.
            int colon = value.LastIndexOf(':');
            string hostPart = colon >= 0 ? value.Substring(0, colon) : value;
            int portPart = defaultPort;
            // "host:" fails because an empty port does not parse, and "host:x" fails the same way.
            if (colon >= 0 && !int.TryParse(value.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out portPart))
            {
                return false;
            }

            // This range check also applies to defaultPort when no port was written.
            if (portPart <= 0 || portPart > 65535)
            {
                return false;
            }

            // The host is trimmed after the split, so "host :80" is accepted as "host".
            hostPart = hostPart.Trim();
            if (hostPart.Length == 0 || hostPart.IndexOf(':') >= 0 || hostPart.IndexOf(' ') >= 0)
            {
                return false;
            }

            if (string.Equals(hostPart, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                hostPart = "127.0.0.1";
            }

            host = hostPart;
            port = portPart;
            return true;
        }

        /// <summary>[A-Za-z0-9_-], 1..32, else the default.</summary>
        public static string SanitizeProfile(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile))
            {
                return DefaultProfile;
            }

            profile = profile.Trim();
            // Over 32 characters falls back to the default, not truncated.
            if (profile.Length > 32)
            {
                return DefaultProfile;
            }

            for (int index = 0; index < profile.Length; index++)
            {
                char c = profile[index];
                // The ranges are ASCII only, so a letter such as 'é' or a space makes the whole
                // profile fall back to the default.
                bool ok = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_' || c == '-';
                if (!ok)
                {
                    return DefaultProfile;
                }
            }

            return profile;
        }

        /// <summary>Strips control characters and caps the length at 24. Empty after trimming is null.</summary>
        public static string SanitizeDisplayName(string name)
        {
            if (name == null)
            {
                return null;
            }

            var builder = new StringBuilder(name.Length);
            for (int index = 0; index < name.Length; index++)
            {
                char c = name[index];
                // Control characters such as tabs and newlines are removed anywhere in the name,
                // not only at the ends: "Ann\tLee" becomes "AnnLee".
                if (!char.IsControl(c))
                {
                    builder.Append(c);
                }
            }

            string clean = builder.ToString().Trim();
            if (clean.Length > CozyConstants.MaxDisplayNameChars)
            {
                // The second Trim removes a space the cut may leave at the end of the kept part.
                clean = clean.Substring(0, CozyConstants.MaxDisplayNameChars).Trim();
            }

            return clean.Length == 0 ? null : clean;
        }

        /// <summary>
        /// Shape of raltevio.json; only these keys are read.
        /// </summary>
        internal sealed class LaunchFile
        {
            [JsonProperty("profile")]
            public string Profile;

            [JsonProperty("name")]
            public string Name;

            [JsonProperty("backend")]
            public string Backend;

            [JsonProperty("server")]
            public string Server;

            /// <summary>
            /// Nullable so that an absent key is told apart from 0; an explicit 0 reaches Set and
            /// produces a warning.
            /// </summary>
            [JsonProperty("port")]
            public int? Port;
        }
    }
}
