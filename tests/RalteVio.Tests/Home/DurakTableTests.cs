using System.Collections.Generic;
using System.Linq;
using RalteVio.Client;
using RalteVio.Client.Cards;
using RalteVio.Net;
using RalteVio.Player;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using RalteVio.Tests.Server;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>Job 14 and the Durak seat camera of job 19: Durak at a table against the other player, through the
    /// Player's scenes on its typed input (cards clicked in the 3D view by their label).</summary>
    [Collection("Engine")]
    public sealed class DurakTableTests
    {
        static DurakTable Table => DurakTable.All[0];
        static DurakPublicState State => Table.State.Value;
        static int Mine => State.SeatOf(PlayerAvatar.Local.OwnerClientId);

        /// <summary>The owner places a coffee table from her inventory, a chair on each side facing it.</summary>
        static void Furnish(ServerRun run)
        {
            string token = Object.FindObjectsByType<BackendClient>(FindObjectsSortMode.None).First(b => b.GetComponent<OtherPlayer>() == null).Profile.Data.AccessToken;
            var items = run.Call<InventoryResponse>("GET", "/me/inventory", null, token).Items;
            foreach (var (id, x, yaw) in new[] { ("coffee_table_01", 2.65f, 0f), ("chair_01", 1.9f, 90f), ("chair_02", 3.4f, 270f) })
                PlayerAvatar.Local.RequestPlaceFurnitureRpc(FixedStrings.To64(items.First(i => i.CatalogId == id).ItemInstanceId), FixedStrings.To64(id), new Vector3(x, 0f, 2.8f), yaw);
            Assert.True(run.Until(() => DurakTable.All.Count == 1 && SeatAnchor.All.Count == 2));
        }

        /// <summary>The user's next click: the target of a selected card; «Беру» the first time she defends; the first
        /// playable card; «Бито» / «Хватит»; «Беру».</summary>
        static string MyClick(DurakTablePanel panel, DurakPrivateHand hand, HashSet<string> did)
        {
            if (panel.SelectedCard != null) return "click " + DurakCardText.Label(hand.Allowed.First(e => e.Type == DurakWire.Defend && e.Cards.Contains(panel.SelectedCard)).Target);
            var move = hand.Allowed.FirstOrDefault(e => e.Cards.Count > 0);
            if (move == null || hand.Has(DurakWire.Take) && !did.Contains(DurakWire.Take)) move = hand.Allowed.First(e => e.Type == DurakWire.Done || e.Type == DurakWire.Take);
            did.Add(move.Type);
            return "click " + (move.Cards.Count > 0 ? DurakCardText.Label(move.Cards[0]) : move.Type == DurakWire.Take ? "Беру" : State.Taking ? "Хватит" : "Бито");
        }

        /// <summary>The other player defends or attacks with its first card, else ends the bout or takes.</summary>
        static string[] OtherMove(DurakPrivateHand hand)
        {
            var move = hand.Allowed.FirstOrDefault(e => e.Type == DurakWire.Defend || e.Type == DurakWire.Attack);
            return move != null ? new[] { "durak", move.Type, move.Cards[0], move.Target } : new[] { "durak", hand.Has(DurakWire.Done) ? DurakWire.Done : DurakWire.Take };
        }

        [Fact]
        public void Sit_join_ready_play_by_clicks_to_the_end_rematch_and_leave_under_the_seat_camera()
        {
            using var run = ServerRun.Home(other: true);
            Furnish(run);
            var panel = DurakTablePanel.Instance;
            var seatCamera = Camera.main.GetComponent<DurakSeatCamera>();
            Assert.True(run.Input(() => ServerRun.Shows("Сесть за стол — дурак"), "key E"));
            Assert.True(run.Input(() => ServerRun.Shows("Ждём второго игрока за столом"), "click Сесть за стол — дурак"));
            Assert.Null(run.Other("durak", "join"));
            Assert.True(run.Input(() => ServerRun.Shows("Ждём, пока Боря нажмёт «Готов»"), "wait 10", "click Готов"));
            Assert.Null(run.Other("durak", "ready"));
            Assert.True(run.Until(() => State.PhaseValue == DurakTablePhase.Playing && seatCamera.Amount == 1f && DurakSeatCamera.AnyActive));
            Assert.True(Vector3.Angle(Camera.main.transform.forward, panel.CurrentView.Geometry.Center - Camera.main.transform.position) < 30f);

            // Every move once by her clicks (a match ending first is followed by a rematch), the other answering.
            var did = new HashSet<string>();
            for (int i = 0; i < 300 && did.Count < 5; i++)
            {
                var (s, hand, other) = (State, Table.LastHand, OtherPlayer.Current.DurakHand);
                if (s.PhaseValue == DurakTablePhase.Ended) Assert.True(run.Input(() => ServerRun.Shows("Не ждать"), "click Ещё партию") && run.Other("durak", "ready") == null);
                else if (s.TurnSeat == Mine && hand?.Revision >= s.Revision && !panel.CommandPending) run.Input(() => true, MyClick(panel, hand, did), "wait 6");
                else if (s.TurnSeat == 1 - Mine && other?.Revision >= s.Revision) Assert.Null(run.Other(OtherMove(other)));
                else run.Step();
            }
            Assert.Equal(5, did.Count);

            // The rest of the match in quick moves straight through the table's RPC: the first allowed move of each.
            for (int i = 0; i < 3000 && State.PhaseValue == DurakTablePhase.Playing; i++)
            {
                var s = State;
                bool my = s.TurnSeat == Mine;
                var move = (my ? Table.LastHand : OtherPlayer.Current.DurakHand) is { } h && h.Revision == s.Revision ? h.Allowed.First(e => e.Type != DurakWire.Leave) : null;
                if (move != null) using (NetworkManager.As(my ? NetworkManager.Singleton : OtherPlayer.Current.Manager)) Table.GameCommandRpc("q" + i, s.Revision, move.Type, move.Cards.FirstOrDefault() ?? "", move.Target);
                run.Step(2, 0.06f);                                                                   // under the gate's 10 a second
            }
            Assert.Equal(DurakTableFinish.OutOfCards, State.FinishValue);
            Assert.True(run.Until(() => panel.Hud.ResultText.Contains("Итог сохранён.") && ServerRun.Shows(panel.Hud.ResultText) && ServerRun.Shows(panel.Hud.ResultTitle)));
            Assert.Contains(panel.Hud.ResultTitle, new[] { "Победа!", "Вы — дурак", "Ничья" });

            uint match = State.MatchNumber;
            Assert.True(run.Input(() => ServerRun.Shows("Не ждать"), "wait 10", "click Ещё партию"));
            Assert.Null(run.Other("durak", "ready"));
            Assert.True(run.Until(() => State.PhaseValue == DurakTablePhase.Playing && State.MatchNumber == match + 1));
            Assert.True(run.Input(() => ServerRun.Shows("Встать из-за стола?"), "key E", "click Встать из-за стола"));  // mid-match: asked first
            Assert.True(run.Input(() => !ServerRun.Shows("Встать из-за стола?"), "click Остаться"));
            Assert.True(PlayerAvatar.Local.IsSeated && State.PhaseValue == DurakTablePhase.Playing);

            Assert.Null(run.Other("durak", "leave"));                                                // the other gives up
            Assert.True(run.Until(() => ServerRun.Shows("Победа!") && ServerRun.Shows("Соперник встал из-за стола.\nИтог сохранён.\nСоперник ушёл из-за стола.")));
            Assert.Equal(2, run.Log.Count(l => l.StartsWith("[CozyServer] match reported: m_")));
            Assert.False(run.Logged("нет текстуры карт"));                                            // the atlas' placeholder
            Assert.True(run.Input(() => !PlayerAvatar.Local.IsSeated && seatCamera.Amount == 0f, "wait 10", "click Встать из-за стола"));
            Assert.True(State.PhaseValue == DurakTablePhase.Lobby && !DurakSeatCamera.AnyActive && Object.FindObjectsByType<CardView>(FindObjectsSortMode.None).Length == 0);
        }
    }
}
