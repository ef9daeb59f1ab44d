using System.Collections.Generic;
using RalteVio.Backend;
using RalteVio.Net;
using RalteVio.Rules;
using RalteVio.Server;
using RalteVio.Server.Durak;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Xunit;

namespace RalteVio.Tests.Server
{
    /// <summary>The rules the server adds: approval order, layout versions, the Durak wire mapping and match log.</summary>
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

            var ticket = new TicketRedeemResponse { HomeId = "h1" };
            Assert.Null(ServerApproval.Redeemed(new HttpResult { Ok = true, Status = 200 }, ticket, null));
            Assert.Null(ServerApproval.Redeemed(new HttpResult { Ok = true, Status = 200 }, ticket, "h1"));
            Assert.Equal(DenyReasons.WrongHome, ServerApproval.Redeemed(new HttpResult { Ok = true, Status = 200 }, ticket, "h2"));
            Assert.Equal(DenyReasons.BadTicket, ServerApproval.Redeemed(new HttpResult { Status = 404 }, null, "h2"));
            foreach (long status in new long[] { 0, 401, 500 })
                Assert.Equal(DenyReasons.BackendUnavailable, ServerApproval.Redeemed(new HttpResult { Status = status }, null, null));
        }

        [Fact]
        public void Layout_edits_follow_the_version_and_move_items_between_inventory_and_home()
        {
            var store = new Store("127.0.0.1", 7777, System.TimeSpan.FromMinutes(15), "k");
            var owner = store.GuestLogin(new GuestLoginRequest { DeviceId = "d1", DisplayName = "Аня" });
            var user = store.Authenticate("Bearer " + owner.AccessToken);
            string item = user.Inventory[0].ItemInstanceId, catalog = user.Inventory[0].CatalogId;
            LayoutUpdateRequest Edit(int version, string op, string by = null) => new LayoutUpdateRequest
            {
                ExpectedVersion = version, ByUserId = by ?? owner.UserId,
                Changes = { new LayoutChangeDto { Op = op, ItemInstanceId = item, CatalogId = catalog, Position = new[] { 1f, 0f, 2f } } },
            };
            Assert.Equal(1, store.UpdateLayout(owner.HomeId, Edit(0, "add")).Version);
            Assert.DoesNotContain(user.Inventory, i => i.ItemInstanceId == item);
            Assert.Equal(409, Assert.Throws<ApiError>(() => store.UpdateLayout(owner.HomeId, Edit(1, "add"))).Status);   // not in the inventory now
            Assert.Equal(DenyReasons.VersionConflict, Assert.Throws<ApiError>(() => store.UpdateLayout(owner.HomeId, Edit(0, "update"))).Code);
            Assert.Equal(403, Assert.Throws<ApiError>(() => store.UpdateLayout(owner.HomeId, Edit(1, "update", "u_other"))).Status);
            Assert.Equal(2, store.UpdateLayout(owner.HomeId, Edit(1, "remove")).Version);
            Assert.Contains(user.Inventory, i => i.ItemInstanceId == item);
            Assert.Empty(store.Layout(owner.HomeId).Items);

            // The server's reading of a failed save.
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
