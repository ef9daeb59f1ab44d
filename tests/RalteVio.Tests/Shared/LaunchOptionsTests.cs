/*
 * Checks how LaunchOptions.Parse merges a JSON config text with command-line arguments, and how
 * its sanitizers and endpoint parser accept or refuse values. The file is applied first and
 * arguments override it. Keys match regardless of case, in both "--key value" and "-key=value"
 * forms. Bad values never throw: the default stays and a Russian warning is added, while unknown
 * keys are ignored. Defaults are profile "default", listen port 7777 and capacity 4.
 */
using RalteVio.Shared;
using Xunit;

namespace RalteVio.Tests.Shared
{
    public class LaunchOptionsTests
    {
        [Fact]
        public void Parse_FileThenArguments_FillsEveryOption()
        {
            // The unknown "extra" member adds no warning, and "server" is split into address and
            // port.
            const string file = "{\"profile\":\"alice\",\"name\":\"  Алиса  \",\"backend\":\"http://127.0.0.1:5080\","
                + "\"server\":\"play.example:7800\",\"port\":7001,\"extra\":true}";
            // Keys arrive in mixed spellings and forms, including an uppercase single-dash key
            // with '='.
            string[] args = { "--profile", "bob", "-NAME=Боб", "--capacity", "8", "--server-id", "srv-1", "--public-address", "home.example" };

            LaunchOptions o = LaunchOptions.Parse(args, file);

            Assert.Equal("bob", o.Profile);            // argument over file
            Assert.Equal("Боб", o.DisplayName);        // "-key=value" keeps the value's case
            Assert.Equal("http://127.0.0.1:5080", o.BackendUrl);
            Assert.Equal("play.example", o.ServerAddress);
            Assert.Equal(7800, o.ServerPort);
            Assert.Equal(7001, o.ListenPort);
            Assert.Equal(8, o.Capacity);
            Assert.Equal("srv-1", o.ServerId);
            Assert.Equal("home.example", o.PublicAddress);
            // Both flags follow from the parsed server and backend values.
            Assert.True(o.HasDirectServer);
            Assert.True(o.HasBackend);
            Assert.Empty(o.Warnings);
        }

        [Fact]
        public void Parse_NothingGiven_KeepsDefaults()
        {
            // Null arguments and a null file are both accepted.
            LaunchOptions o = LaunchOptions.Parse(null, null);
            Assert.Equal(("default", 7777, 4), (o.Profile, o.ListenPort, o.Capacity));
            Assert.Null(o.DisplayName);
            Assert.False(o.HasDirectServer);
            Assert.False(o.HasBackend);
        }

        [Fact]
        public void Parse_ValuesAndKeys_WarnOrSkipWithoutThrowing()
        {
            // A negative number is taken as the value (then refused); a key followed by a flag has no value.
            LaunchOptions o = LaunchOptions.Parse(new[] { "--port", "-5", "--name", "--capacity", "3" }, null);
            // -5 is refused, so the default port stays and a warning is added.
            Assert.Equal(7777, o.ListenPort);
            // --name has no value because the next token is a flag, and that flag is still parsed
            // normally.
            Assert.Null(o.DisplayName);
            Assert.Equal(3, o.Capacity);
            // Warnings appear in argument order.
            Assert.Equal(new[] { "Неверный --port: -5", "Нет значения для --name" }, o.Warnings);

            // Unknown keys and their stray values are skipped silently.
            o = LaunchOptions.Parse(new[] { "--fullscreen", "yes", "stray", "--PORT", "8001" }, null);
            // The uppercase key still matches.
            Assert.Equal(8001, o.ListenPort);
            Assert.Empty(o.Warnings);

            // A bad --server leaves no direct server.
            o = LaunchOptions.Parse(new[] { "--server=host:" }, null);
            Assert.False(o.HasDirectServer);
            Assert.Equal(new[] { "Неверный --server: host:" }, o.Warnings);
        }

        /// <summary>
        /// The port must be 1 to 65535 and the capacity 1 to 16. Each refusal keeps the default and
        /// adds exactly one warning.
        /// </summary>
        [Theory]
        [InlineData("port", "1", true)]
        [InlineData("port", "65535", true)]
        [InlineData("port", "0", false)]
        [InlineData("port", "65536", false)]
        [InlineData("port", "abc", false)]
        [InlineData("capacity", "1", true)]
        [InlineData("capacity", "16", true)]
        [InlineData("capacity", "0", false)]
        [InlineData("capacity", "17", false)]
        public void Parse_PortAndCapacity_Ranges(string key, string value, bool accepted)
        {
            LaunchOptions o = LaunchOptions.Parse(new[] { "--" + key, value }, null);
            int got = key == "port" ? o.ListenPort : o.Capacity;
            int fallback = key == "port" ? 7777 : 4;
            // int.Parse runs only for accepted rows, whose values are numeric.
            Assert.Equal(accepted ? int.Parse(value) : fallback, got);
            Assert.Equal(accepted ? 0 : 1, o.Warnings.Count);
        }

        [Fact]
        public void Parse_BadFile_IsAWarningAndDefaultsStay()
        {
            // Truncated JSON yields one warning prefixed with the file name.
            LaunchOptions o = LaunchOptions.Parse(new string[0], "{\"profile\": ");
            Assert.Single(o.Warnings);
            Assert.StartsWith("raltevio.json: ", o.Warnings[0]);
            Assert.Equal("default", o.Profile);

            // A literal JSON null is treated as an empty file, with no warning.
            o = LaunchOptions.Parse(new string[0], "null");
            Assert.Empty(o.Warnings);
            Assert.Equal("default", o.Profile);

            // The file's port and server go through the same checks as the arguments.
            o = LaunchOptions.Parse(new string[0], "{\"port\":0,\"server\":\"a b\"}");
            Assert.Equal(7777, o.ListenPort);
            // One warning for port 0 and one for the server containing a space.
            Assert.Equal(2, o.Warnings.Count);
        }

        /// <summary>
        /// A bare host takes the given default port, and "localhost" in any case maps to 127.0.0.1.
        /// Every failure leaves host null and port 0: an empty port or host, two colons, a port of
        /// 0 or above 65535, a space inside, or blank input.
        /// </summary>
        [Theory]
        [InlineData("localhost", true, "127.0.0.1", 7777)]
        [InlineData("LocalHost:9000", true, "127.0.0.1", 9000)]
        [InlineData(" play.example:8080 ", true, "play.example", 8080)]
        [InlineData("host:", false, null, 0)]
        [InlineData(":7777", false, null, 0)]
        [InlineData("a:b:9", false, null, 0)]
        [InlineData("host:70000", false, null, 0)]
        [InlineData("host:0", false, null, 0)]
        [InlineData("my host", false, null, 0)]
        [InlineData("  ", false, null, 0)]
        public void TryParseEndpoint_HostAndPort(string value, bool ok, string host, int port)
        {
            Assert.Equal(ok, LaunchOptions.TryParseEndpoint(value, 7777, out string h, out int p));
            Assert.Equal(host, h);
            Assert.Equal(port, p);
        }

        /// <summary>
        /// After trimming, only ASCII letters, digits, '_' and '-' up to 32 characters are kept.
        /// Anything else falls back to "default" as a whole instead of being cut: 32 characters
        /// pass and 33 fail.
        /// </summary>
        [Theory]
        [InlineData("my_profile-2", "my_profile-2")]
        [InlineData("  spaced  ", "spaced")]
        [InlineData("abcdefghijklmnopqrstuvwxyz012345", "abcdefghijklmnopqrstuvwxyz012345")]
        [InlineData("abcdefghijklmnopqrstuvwxyz0123456", "default")]
        [InlineData("профиль", "default")]
        [InlineData("a b", "default")]
        [InlineData("", "default")]
        [InlineData(null, "default")]
        public void SanitizeProfile_AsciiWordUpTo32(string input, string expected)
        {
            Assert.Equal(expected, LaunchOptions.SanitizeProfile(input));
            // Parse applies it to the argument too.
            if (input != null) Assert.Equal(expected, LaunchOptions.Parse(new[] { "--profile=" + input }, null).Profile);
        }

        /// <summary>
        /// Control characters such as tab are removed and the name is cut to 24 characters, then
        /// trimmed again. For example, 23 letters plus a space is cut at 24 and trimmed to 23. An
        /// empty result becomes null.
        /// </summary>
        [Theory]
        [InlineData("  Ann\tie  ", "Annie")]
        [InlineData("\u0001\u0002", null)]
        [InlineData("   ", null)]
        [InlineData("abcdefghijklmnopqrstuvwxyz", "abcdefghijklmnopqrstuvwx")]
        [InlineData("abcdefghijklmnopqrstuvw xyz", "abcdefghijklmnopqrstuvw")]
        [InlineData(null, null)]
        public void SanitizeDisplayName_StripsControlsAndCutsAt24(string input, string expected)
        {
            Assert.Equal(expected, LaunchOptions.SanitizeDisplayName(input));
        }
    }
}
