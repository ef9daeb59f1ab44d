using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Rules;
using RalteVio.Server;
using RalteVio.Server.Durak;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Xunit;

namespace RalteVio.Tests.Server
{
    /// <summary>The rules the server adds: approval order, failed layout saves, the Durak wire mapping and match log.</summary>
    public class ServerRulesTests
    {
        static ConnectionPayload Payload(string ticket, string version = CozyConstants.ClientVersion) =>
            new ConnectionPayload { Ticket = ticket, ClientVersion = version };

        [Fact]
        public void Approval_checks_payload_version_capacity_then_ticket()
        {
            Assert.Equal(DenyReasons.BadPayload, ServerApproval.Check(null, 9, 1, true));
            Assert.Equal(DenyReasons.VersionMismatch, ServerApproval.Check(Payload(null, "0.2.0"), 9, 1, true));
            Assert.Equal(DenyReasons.HomeFull, ServerApproval.Check(Payload(null), 4, 4, true));
            Assert.Equal(DenyReasons.BadTicket, ServerApproval.Check(Payload(""), 3, 4, true));
            Assert.Equal(DenyReasons.BackendUnavailable, ServerApproval.Check(Payload("t"), 3, 4, false));
            Assert.Null(ServerApproval.Check(Payload(null), 3, 4, false));

            var ok = new HttpResult { Ok = true, Status = 200 };
            var (ticket, guest) = (new TicketRedeemResponse { HomeId = "h1", Role = Roles.Owner }, new TicketRedeemResponse { HomeId = "h1", Role = Roles.Guest });
            Assert.Null(ServerApproval.Redeemed(ok, ticket, null, false));
            Assert.Null(ServerApproval.Redeemed(ok, guest, "h1", true));
            Assert.Equal(DenyReasons.HostAbsent, ServerApproval.Redeemed(ok, guest, null, false));
            Assert.Equal(DenyReasons.HostAbsent, ServerApproval.Redeemed(ok, guest, "h1", false));
            Assert.Equal(DenyReasons.WrongHome, ServerApproval.Redeemed(ok, ticket, "h2", true));
            Assert.Equal(DenyReasons.BadTicket, ServerApproval.Redeemed(new HttpResult { Status = 404 }, null, "h2", true));
            foreach (long status in new long[] { 0, 401, 500 })
                Assert.Equal(DenyReasons.BackendUnavailable, ServerApproval.Redeemed(new HttpResult { Status = status }, null, null, true));
        }

        [Fact]
        public void A_failed_layout_save_reads_as_a_refusal()
        {
            Assert.Equal(DenyReasons.VersionConflict, HomeFurniture.SaveRefusal(new HttpResult { Status = 409, ErrorCode = DenyReasons.VersionConflict }, null));
            Assert.Equal(DenyReasons.BackendRejected, HomeFurniture.SaveRefusal(new HttpResult { Status = 409, ErrorCode = "item_not_available" }, null));
            Assert.Equal(DenyReasons.BackendRejected, HomeFurniture.SaveRefusal(new HttpResult { ErrorCode = "network_error" }, null));
        }

        [Fact]
        public void Durak_wire_commands_allowed_moves_and_events_map_to_the_engine()
        {
            var defend = DurakTableAuthority.ToCommand("defend", "7H", "6H");
            Assert.Equal((DurakCommandType.Defend, "7H", "6H"), (defend.Type, defend.Card, defend.Target));
            var take = DurakTableAuthority.ToCommand("take", "", "");
            Assert.Equal((DurakCommandType.Take, null, null), (take.Type, take.Card, take.Target));
            Assert.Null(DurakTableAuthority.ToCommand("pass", "", ""));
            var allowed = new List<AllowedAction>
            {
                new AllowedAction(DurakCommandType.Defend, new List<string> { "7H", "AS" }, new List<string> { "6H" }),
                new AllowedAction(DurakCommandType.Take, null, null),
            };
            Assert.Equal("defend=7H,AS>6H;take", DurakTableAuthority.AllowedText(allowed));
            Assert.Equal(DurakWire.EventBoutDiscarded, DurakTableAuthority.WireName(DurakEventType.BoutDiscarded));
            Assert.Equal(DurakWire.EventThrownIn, DurakTableAuthority.WireName(DurakEventType.ThrownIn));
            Assert.Equal(DurakTableFinish.Left, DurakTableAuthority.FinishOf(DurakFinishReason.Leave));
            Assert.Equal(DurakTableResult.Seat1Won, DurakTableAuthority.ResultOf(DurakResult.Seat1Won));
        }

        [Fact]
        public void The_reported_match_log_replays_to_the_same_state()
        {
            var log = new MatchLog(-42);
            var state = DurakEngine.NewMatch(-42);
            for (int i = 0; i < 12 && state.Phase == DurakPhase.Playing; i++)
            {
                int seat = DurakEngine.DecisionSeat(state);
                var command = DurakEngine.TimeoutCommand(state);
                state = DurakEngine.Apply(state, seat, command).NewState;
                log.Append(seat, command);
            }
            string text = DurakTableAuthority.LogText(log);
            Assert.StartsWith("seed=-42\n", text);
            Assert.True(MatchLog.TryParse(text, out var parsed));
            Assert.Equal(state.ToCanonicalString(), parsed.Replay().ToCanonicalString());
            Assert.Equal(64, DurakTableAuthority.LogHash(log).Length);
        }
    }
}
