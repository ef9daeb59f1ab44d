/*
 * Drives the server through ServerRun. Each test starts a run, with or without a backend service,
 * and joins clients by ticket or by name. It advances the engine with Step and Until, then checks
 * server log lines, scene objects, replicated values and the backend's HTTP answers. Refusals are
 * read from the client's DisconnectReason, and RPCs are sent as a given client inside
 * NetworkManager.As scopes. The Engine collection keeps these tests from running in parallel, and
 * each run is disposed at the end of its test.
 */
using System.Collections.Generic;
using System.Linq;
using RalteVio.Net;
using RalteVio.Net.Apartment;
using RalteVio.Net.Interactables;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Server
{
    /// <summary>Job 1 (batch mode) and the server's part of jobs 5, 12 and 14, through the Player's server scene.</summary>
    [Collection("Engine")]
    public sealed class ServerJobTests
    {
        [Fact]
        public void Batch_start_builds_the_apartment_listens_registers_and_heartbeats()
        {
            using var run = new ServerRun(backend: true);
            // The listening line carries the run's port and a capacity of 4, which a run created
            // without a capacity argument reports.
            Assert.True(run.Logged("listening on 127.0.0.1:" + run.Port + " capacity=4"));
            var root = ApartmentBuilder.Instance.transform.Find("Apartment_studio4_v1");
            // Four sample pieces of the template must each carry a BoxCollider somewhere beneath
            // them.
            foreach (string piece in new[] { "Floor_living", "Ceiling_bathroom", "Wall_0", "Wall_11" })
                Assert.NotNull(root.Find(piece).GetComponentInChildren<BoxCollider>());
            Assert.Empty(root.GetComponentsInChildren<Renderer>(true));            // batch mode: colliders only
            // The template gives three doors, four spawn points, and twelve walls in Walls plus
            // one blocker per door.
            Assert.Equal(3, root.GetComponentsInChildren<DoorInteractable>().Length);
            Assert.Equal(4, SpawnPoint.All.Count);
            Assert.Equal(12 + 3, ApartmentRuntime.Walls.Count);                  // the walls, and each door's blocker
            Assert.Equal("studio4_v1", ApartmentNet.Instance.TemplateId.Value.ToString());
            // Registration and a later successful heartbeat must both appear in the log; the
            // heartbeat wait steps 0.2 seconds at a time.
            Assert.True(run.Until(() => run.Logged("backend: registered at " + run.Backend + "/v1 as server-" + run.Port)));
            Assert.True(run.Until(() => run.Logged("backend: heartbeat ok"), dt: 0.2f));
        }

        [Fact]
        public void Tickets_let_owner_and_guest_in_with_name_look_and_role_at_free_spawn_points()
        {
            using var run = new ServerRun(backend: true);
            var owner = run.User("Аня");
            var look = AppearanceCatalog.WithDefaults(new AppearanceDto { Hair = "hair_bun_01", Top = "top_hoodie_01" });
            // The look is stored on the backend before the owner joins, and the avatar must show
            // it once joined.
            run.Call<AppearanceDto>("PUT", "/me/appearance", look, owner.AccessToken);
            var guest = run.User("Борис");
            var a = run.Join(run.Ticket(owner), "подпись клиента");
            // A ticket made for the owner and a guest lets that guest into the owner's home.
            var b = run.Join(run.Ticket(owner, guest));
            var (ownerAvatar, guestAvatar) = (ServerRun.Avatar(a), ServerRun.Avatar(b));
            Assert.Equal(("Аня", true), (ownerAvatar.DisplayNameText, ownerAvatar.IsHomeOwner.Value));
            Assert.Equal(("Борис", false), (guestAvatar.DisplayNameText, guestAvatar.IsHomeOwner.Value));
            Assert.Equal(AppearanceState.FromDto(look), ownerAvatar.Appearance.Value);
            // Gap is the distance to the nearest spawn point. Both avatars stand within 0.06 of
            // one, and being more than 0.5 apart they cannot share it.
            float Gap(PlayerAvatar p) => SpawnPoint.All.Min(s => Vector3.Distance(s.transform.position, p.transform.position));
            Assert.True(Gap(ownerAvatar) < 0.06f && Gap(guestAvatar) < 0.06f, ownerAvatar.transform.position + " " + guestAvatar.transform.position);
            Assert.True(Vector3.Distance(ownerAvatar.transform.position, guestAvatar.transform.position) > 0.5f);
            // The approval line carries the client id, the name, the role and the backend user id.
            Assert.True(run.Logged("approved client " + b.LocalClientId + " name=Борис role=guest user=" + guest.UserId));
        }

        [Fact]
        public void Each_refusal_reaches_the_client()
        {
            using var run = new ServerRun(backend: true, capacity: 2);
            var owner = run.User("Аня");
            var stranger = run.User("Вера");
            string Refused(NetworkManager m) { Assert.False(m.IsConnectedClient); return m.DisconnectReason; }
            // A payload of a single '{' byte cannot be read and is refused as a bad payload.
            Assert.Equal(DenyReasons.BadPayload, Refused(run.JoinRaw(new byte[] { (byte)'{' })));
            Assert.Equal(DenyReasons.VersionMismatch, Refused(run.Join(run.Ticket(owner), version: "0.0.9")));
            Assert.Equal(DenyReasons.BadTicket, Refused(run.Join(null)));
            Assert.Equal(DenyReasons.BadTicket, Refused(run.Join("no-such-ticket")));
            // A guest ticket is refused while the owner is not in the home.
            Assert.Equal(DenyReasons.HostAbsent, Refused(run.Join(run.Ticket(owner, stranger))));   // nobody in a home without its owner
            string ticket = run.Ticket(owner);
            var a = run.Join(ticket);
            Assert.True(a.IsConnectedClient);
            Assert.Equal(DenyReasons.BadTicket, Refused(run.Join(ticket)));                      // a ticket is good once
            // A ticket for another home is refused once this server holds the owner's.
            Assert.Equal(DenyReasons.WrongHome, Refused(run.Join(run.Ticket(stranger))));
            var b = run.Join(run.Ticket(owner, stranger));
            // With capacity 2, the owner and one guest leave no room for a third join.
            Assert.Equal(DenyReasons.HomeFull, Refused(run.Join(run.Ticket(owner))));
            // The first refused connection has client id 1, as the log line shows.
            Assert.True(run.Logged("refused client 1: bad_payload") && run.Logged(": home_full"));

            run.Start(2, "http://127.0.0.1:" + Shared.LocalHttpServer.FreePort());               // a service that does not answer
            // After the restart against a port with no service, a join fails as BackendUnavailable
            // rather than as a bad ticket.
            Assert.Equal(DenyReasons.BackendUnavailable, Refused(run.Join(run.Ticket(owner))));
        }

        [Fact]
        public void The_guests_wait_for_the_owner_within_the_return_window_and_go_home_after_it()
        {
            using var run = new ServerRun(backend: true);
            var (owner, guest) = (run.User("Аня"), run.User("Борис"));
            var a = run.Join(run.Ticket(owner));
            var b = run.Join(run.Ticket(owner, guest));
            // Shutting down the owner's client starts the wait. Stepping to one second short of
            // ChatServer.ReturnWindowSeconds keeps the guest connected.
            a.Shutdown();
            run.Step(1, ChatServer.ReturnWindowSeconds - 1f);
            Assert.True(b.IsConnectedClient);
            // While the owner is away, new guests are still refused as HostAbsent.
            Assert.Equal(DenyReasons.HostAbsent, run.Join(run.Ticket(owner, run.User("Вера"))).DisconnectReason);
            a = run.Join(run.Ticket(owner));                                                       // back in time: the guest is still there
            run.Step(1, 2f);
            Assert.True(b.IsConnectedClient && ServerRun.Avatar(a).IsHomeOwner.Value);
            // Past its first two lines, the chat history records the owner's disconnect and
            // return, in that order.
            Assert.Equal(new[] { "Хозяйка Аня отключилась — ждём возвращения…", "Аня вернулась" }, ChatServer.History.Skip(2).Select(l => l.Text));

            a.Shutdown();
            // Past the window, the guest is sent away with HostLeft and the home is released; a
            // ticket for the guest's own home then succeeds.
            run.Step(1, ChatServer.ReturnWindowSeconds + 1f);
            run.Step(2);
            Assert.Equal(DenyReasons.HostLeft, b.DisconnectReason);
            Assert.True(run.Logged("home " + owner.HomeId + " released"));
            Assert.True(run.Join(run.Ticket(guest)).IsConnectedClient);                             // the server is free again
        }

        [Fact]
        public void The_same_account_again_replaces_its_session_and_a_stopping_server_tells_its_players()
        {
            using var run = new ServerRun(backend: true);
            var owner = run.User("Аня");
            var first = run.Join(run.Ticket(owner));
            var second = run.Join(run.Ticket(owner));
            // A second join with the same account drops the first connection with SessionReplaced
            // and keeps ownership on the new avatar.
            Assert.Equal((false, DenyReasons.SessionReplaced), (first.IsConnectedClient, first.DisconnectReason));
            Assert.True(ServerRun.Avatar(second).IsHomeOwner.Value);
            // Shutting the engine down disconnects the remaining player with ServerRestarting.
            UnityEngine.StandIn.Engine.Shutdown();                                                   // the batch server's quit
            Assert.Equal(DenyReasons.ServerRestarting, second.DisconnectReason);
        }

        [Fact]
        public void Without_a_backend_dev_joins_come_in_and_the_first_owns_the_home()
        {
            using var run = new ServerRun(backend: false);
            // Without a backend, a null ticket with a name joins in dev mode. The first arrival
            // becomes the owner, and both log lines are marked dev.
            var first = ServerRun.Avatar(run.Join(null, "Аня"));
            var second = ServerRun.Avatar(run.Join(null, "Борис"));
            Assert.Equal(("Аня", true), (first.DisplayNameText, first.IsHomeOwner.Value));
            Assert.Equal(("Борис", false), (second.DisplayNameText, second.IsHomeOwner.Value));
            Assert.True(run.Logged("name=Аня role=owner (dev)") && run.Logged("name=Борис role=guest (dev)"));
            // A ticket cannot be checked without a backend, so it is refused as
            // BackendUnavailable.
            Assert.Equal(DenyReasons.BackendUnavailable, run.Join("some-ticket").DisconnectReason);
        }

        [Fact]
        public void Furniture_placed_moved_and_removed_lands_in_the_layout_and_comes_back_on_restart()
        {
            using var run = new ServerRun(backend: true);
            var owner = run.User("Аня");
            // The instance ids come from the owner's backend inventory, one sofa and one rug.
            var items = run.Call<InventoryResponse>("GET", "/me/inventory", null, owner.AccessToken).Items;
            string sofa = items.Single(i => i.CatalogId == "sofa_01").ItemInstanceId, rug = items.Single(i => i.CatalogId == "rug_01").ItemInstanceId;
            var a = run.Join(run.Ticket(owner));
            var avatar = ServerRun.Avatar(a);
            // Inside the As scope, the RPCs are sent as client a.
            using (NetworkManager.As(a))
            {
                avatar.RequestPlaceFurnitureRpc(FixedStrings.To64(sofa), FixedStrings.To64("sofa_01"), new Vector3(1f, 0f, 1f), 90f);
                avatar.RequestPlaceFurnitureRpc(FixedStrings.To64(rug), FixedStrings.To64("rug_01"), new Vector3(3f, 0f, 3f), 0f);
            }
            // The test steps until both pieces exist before moving one.
            Assert.True(run.Until(() => PlacedFurniture.All.Count == 2));
            using (NetworkManager.As(a)) PlacedFurniture.FindByInstance(sofa).RequestMoveRpc(new Vector3(1.5f, 0f, 3f), 180f);
            Assert.True(run.Until(() => PlacedFurniture.FindByInstance(sofa).transform.position.z == 3f));
            using (NetworkManager.As(a)) PlacedFurniture.FindByInstance(rug).RequestRemoveRpc();
            Assert.True(run.Until(() => PlacedFurniture.All.Count == 1));

            // After two placements, a move and a removal, the layout reports version 4 and holds
            // only the moved sofa; the removed rug is back in the inventory.
            var layout = run.Call<HomeLayoutResponse>("GET", "/homes/" + owner.HomeId + "/layout");
            Assert.Equal(4, layout.Version);
            var saved = Assert.Single(layout.Items);
            Assert.Equal((sofa, 1.5f, 3f, 180f), (saved.ItemInstanceId, saved.Position[0], saved.Position[2], saved.YawDeg));
            Assert.Contains(run.Call<InventoryResponse>("GET", "/me/inventory", null, owner.AccessToken).Items, i => i.ItemInstanceId == rug);

            // Restarting against the same backend starts with no furniture. The saved layout comes
            // back once the owner joins, with the sofa at its moved position.
            run.Start(4, run.Backend);
            Assert.Empty(PlacedFurniture.All);
            run.Join(run.Ticket(owner));
            var back = Assert.Single(PlacedFurniture.All);
            Assert.Equal((sofa, new Vector3(1.5f, 0f, 3f)), (back.ItemInstanceIdText, back.transform.position));
        }
    
        [Fact]
        public void Durak_match_at_a_table_is_played_to_its_end_with_a_timeout_and_reported()
        {
            using var run = new ServerRun(backend: false);
            var a = run.Join(null, "Аня", local: true);                      // the local client: its hands arrive here
            // Neither join passes a ticket, so both come in as dev joins.
            var b = run.Join(null, "Борис");
            var (pa, pb) = (ServerRun.Avatar(a), ServerRun.Avatar(b));
            using (NetworkManager.As(a))
            {
                // Placeholder seats come from the catalog: the toilets' (the only ones it names), facing the table.
                pa.RequestPlaceFurnitureRpc(FixedStrings.To64("t"), FixedStrings.To64("dining_table_01"), new Vector3(2f, 0f, 2f), 0f);
                pa.RequestPlaceFurnitureRpc(FixedStrings.To64("s0"), FixedStrings.To64("toilet_01"), new Vector3(2f, 0f, 1.2f), 0f);
                pa.RequestPlaceFurnitureRpc(FixedStrings.To64("s1"), FixedStrings.To64("toilet_01"), new Vector3(2f, 0f, 2.8f), 180f);
            }
            // The dining table and the two seat items must produce one DurakTable and two
            // SeatAnchors.
            Assert.True(run.Until(() => DurakTable.All.Count == 1 && SeatAnchor.All.Count == 2));
            var table = DurakTable.All[0];
            // SeatOf reads the anchor id of the seat under a placed item.
            int SeatOf(string item) => PlacedFurniture.FindByInstance(item).GetComponentInChildren<SeatAnchor>().Id;
            var events = new List<DurakMatchEvent>();
            System.Action<DurakTable, DurakMatchEvent> onEvent = (t, e) => events.Add(e);
            // MatchEventReceived is static, so the handler is removed in finally to stop later
            // tests from collecting events.
            DurakTable.MatchEventReceived += onEvent;
            try
            {
                // The players take opposite seats, join the table with -1 and mark themselves
                // ready, which starts play.
                using (NetworkManager.As(a)) pa.RequestSitRpc(SeatOf("s1"));
                using (NetworkManager.As(b)) pb.RequestSitRpc(SeatOf("s0"));
                run.Step(2);
                foreach (var m in new[] { a, b })
                    using (NetworkManager.As(m)) { table.RequestJoinTableRpc(-1); table.RequestReadyRpc(true); }
                Assert.True(run.Until(() => table.State.Value.PhaseValue == DurakTablePhase.Playing));

                run.Step(1, DurakTable.TurnSeconds + 1f);                              // nobody leads: the clock does
                run.Step(2);
                // Exactly one turn-timeout event is raised; its target is the Attack command, and
                // one pair lies on the table.
                var timeout = Assert.Single(events, e => e.Type == DurakWire.EventTurnTimeout);
                Assert.Equal((DurakWire.Attack, 1), (timeout.Target, DurakWire.ParsePairs(table.State.Value.Table.ToString()).Count));

                // Аня plays her first allowed move; Борис, who cannot see his cards here, takes, ends bouts and leads by the clock.
                int mine = table.State.Value.SeatOf(a.LocalClientId);
                // The loop stops at 3000 iterations or when play ends, and play must have ended.
                for (int i = 0; i < 3000 && table.State.Value.PhaseValue == DurakTablePhase.Playing; i++)
                {
                    var s = table.State.Value;
                    var hand = table.LastHand;
                    // The local seat moves only when its last hand snapshot carries the current
                    // revision and match number, so it never acts on a stale list. Each command
                    // sends a request id unique to its iteration and the revision it was made for.
                    if (s.TurnSeat == mine && hand != null && hand.Revision == s.Revision && hand.MatchNumber == s.MatchNumber)
                    {
                        var move = hand.Allowed.First(e => e.Type != DurakWire.Leave);
                        using (NetworkManager.As(a)) table.GameCommandRpc("a" + i, s.Revision, move.Type, move.Cards.FirstOrDefault() ?? "", move.Target);
                    }
                    else if (s.TurnSeat == 1 - mine && s.Attacker == mine)
                        using (NetworkManager.As(b)) table.GameCommandRpc("b" + i, s.Revision, DurakWire.Take, "", "");
                    else if (s.TurnSeat == 1 - mine && s.Table.IsEmpty)
                        run.Step(1, DurakTable.TurnSeconds + 1f);
                    else if (s.TurnSeat == 1 - mine)
                        using (NetworkManager.As(b)) table.GameCommandRpc("b" + i, s.Revision, DurakWire.Done, "", "");
                    run.Step(2, 0.06f);                                                  // under the gate's 10 commands a second
                }
                var end = table.State.Value;
                // The match must end by running out of cards, with a result other than None.
                Assert.Equal((DurakTablePhase.Ended, DurakTableFinish.OutOfCards), (end.PhaseValue, end.FinishValue));
                Assert.NotEqual(DurakTableResult.None, end.ResultValue);
                Assert.True(run.Until(() => events.Any(e => e.Type == DurakWire.EventResultRecorded)));
                var recorded = events.Last(e => e.Type == DurakWire.EventResultRecorded);
                // The recorded result names seat 1 and dev in its Card field, and the server logs
                // the match report as JSON.
                Assert.Equal((1, "dev"), (recorded.Seat, recorded.Card));
                Assert.True(run.Logged("match (dev): {\"request_id\""));
            }
            finally { DurakTable.MatchEventReceived -= onEvent; }
        }
    }
}
