/*
 * Covers the shared wire formats. CozyJson serializes to one line of snake_case and deserializes
 * leniently. ConnectionPayload has a byte form with a size limit. CozyTime holds a clamped global
 * phase and raises change events. CozyTime is static state, so its test sets a known phase first
 * and unsubscribes in finally.
 */
using System.Collections.Generic;
using System.Text;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Xunit;

namespace RalteVio.Tests.Shared
{
    public class ProtocolTests
    {
        [Fact]
        public void CozyJson_SnakeCaseOneLine_NullsOmitted_UnknownMembersIgnored()
        {
            var request = new GuestLoginRequest { DeviceId = "dev-1", DisplayName = "Аня" };
            // No whitespace is written, and the Cyrillic text appears as is rather than escaped.
            Assert.Equal("{\"device_id\":\"dev-1\",\"display_name\":\"Аня\"}", CozyJson.Serialize(request));

            // The unknown "extra" and "trace" members are skipped without error.
            var envelope = CozyJson.Deserialize<ErrorEnvelope>("{\"error\":{\"code\":\"home_full\",\"message\":\"m\",\"extra\":1},\"trace\":[1,2]}");
            Assert.Equal(("home_full", "m"), (envelope.Error.Code, envelope.Error.Message));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("{\"error\":")]
        [InlineData("[1,2]")]
        public void CozyJson_TryDeserialize_BadInputIsNull(string json)
        {
            // Null, empty, truncated or non-object input gives null instead of throwing.
            Assert.Null(CozyJson.TryDeserialize<ErrorEnvelope>(json));
        }

        [Fact]
        public void ConnectionPayload_RoundTripsThroughBytes()
        {
            var hello = new ConnectionPayload { Ticket = "t-123", ClientVersion = CozyConstants.ClientVersion, DisplayName = "Ёжик" };
            byte[] bytes = hello.ToBytes();
            // The expected text pins the constant ClientVersion to "0.1.0".
            Assert.Equal("{\"ticket\":\"t-123\",\"client_version\":\"0.1.0\",\"display_name\":\"Ёжик\"}", Encoding.UTF8.GetString(bytes));

            ConnectionPayload back = ConnectionPayload.FromBytes(bytes);
            Assert.Equal(("t-123", "0.1.0", "Ёжик"), (back.Ticket, back.ClientVersion, back.DisplayName));
        }

        [Fact]
        public void ConnectionPayload_FromBytes_RefusesEmptyOversizedOrBroken()
        {
            const string head = "{\"ticket\":\"", tail = "\"}";
            // The padding is ASCII, so the character count equals the byte count and the payload
            // is exactly total bytes.
            byte[] Sized(int total) => Encoding.UTF8.GetBytes(head + new string('t', total - head.Length - tail.Length) + tail);

            Assert.NotNull(ConnectionPayload.FromBytes(Sized(4096)));
            // 4096 bytes pass and 4097 fail, so the limit includes 4096.
            Assert.Null(ConnectionPayload.FromBytes(Sized(4097)));
            Assert.Null(ConnectionPayload.FromBytes(null));
            Assert.Null(ConnectionPayload.FromBytes(new byte[0]));
            Assert.Null(ConnectionPayload.FromBytes(Encoding.UTF8.GetBytes("{\"ticket\":")));
            // Bytes that are not valid UTF-8 JSON give null.
            Assert.Null(ConnectionPayload.FromBytes(new byte[] { 0xFF, 0xFE, 0x00 }));
        }

        [Fact]
        public void CozyTime_Set_ClampsAndRaisesOnlyOnChange()
        {
            // Starting from 0 makes the first Set(2f) count as a change.
            CozyTime.Set(0f);
            var changed = new List<float>();
            var evening = new List<bool>();
            System.Action<float> onChanged = p => changed.Add(p);
            System.Action<bool> onEvening = e => evening.Add(e);
            CozyTime.Changed += onChanged;
            CozyTime.EveningChanged += onEvening;
            try
            {
                CozyTime.Set(2f);          // clamped to 1, crosses into evening
                CozyTime.Set(0.9f);        // changes, still evening
                CozyTime.Set(0.9f);        // no change
                CozyTime.Set(0.3f);        // back to day
                CozyTime.Set(0.5f);        // 0.5 is evening
                CozyTime.Set(-1f);         // clamped to 0
                // Changed fires with the clamped value, only when the value differs.
                Assert.Equal(new[] { 1f, 0.9f, 0.3f, 0.5f, 0f }, changed);
                // EveningChanged fires only on a crossing: 0.5 and up is evening, so 1 gives true
                // and 0.3 gives false. The move to 0.9 crosses nothing and raises no event.
                Assert.Equal(new[] { true, false, true, false }, evening);
                Assert.Equal(0f, CozyTime.Phase);
                Assert.False(CozyTime.IsEvening);
            }
            finally
            {
                // Unsubscribing keeps these handlers off the static events in later tests.
                CozyTime.Changed -= onChanged;
                CozyTime.EveningChanged -= onEvening;
            }
        }
    }
}
