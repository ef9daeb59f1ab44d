using System.Collections.Generic;
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Tests.Client;
using RalteVio.Tests.Server;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>What the Durak table panel sends for a card or a button, from the hand the server sent it, and how it
    /// shows a refusal: the table's authority records the commands and refuses one.</summary>
    [Collection("Engine")]
    public sealed class DurakTablePanelTests
    {
        sealed class Recorder : IDurakTableAuthority
        {
            public DurakTable Table;
            public NetworkManager Server;
            public readonly List<string> Commands = new List<string>();
            public void OnCommand(ulong sender, string commandId, int revision, string type, string card, string target)
            {
                Commands.Add(revision + " " + type + " " + card + ">" + target);
                Table.ServerCommandResult(sender, commandId, card == "6S" ? DurakWire.StatusRejected : DurakWire.StatusOk, "cannot_beat");
            }
            public void OnJoin(ulong sender, int wantedSeat) { }
            public void OnReady(ulong sender, bool ready) { }
            public void OnLeave(ulong sender) { }
            public void OnSync(ulong sender) { }
            public void Tick(float now) { }
            public void OnDespawn() { }
        }

        [Fact]
        public void Cards_and_buttons_map_to_moves_with_their_targets_and_a_refusal_is_shown()
        {
            var recorder = new Recorder();
            var wired = DurakTable.ServerAuthorityFactory;
            DurakTable.ServerAuthorityFactory = t => { (recorder.Table, recorder.Server) = (t, NetworkManager.Singleton); return recorder; };
            DurakTable table;
            try { table = DurakTableViewTests.Seated().table; }
            finally { DurakTable.ServerAuthorityFactory = wired; }
            var toast = new GameObject("Toast").AddComponent<Toast>();
            var canvas = UiFactory.CreateCanvas("CozyUI", 10).transform;
            toast.Build(canvas);
            var panel = new GameObject("Panel").AddComponent<DurakTablePanel>();
            panel.Build(canvas, toast);
            var state = table.State.Value;
            void Hand(int revision, string hand, string allowed)
            {
                using (NetworkManager.As(recorder.Server)) table.ServerSendPrivateHand(state.Seat0Client, 1, revision, 0, hand, allowed);
                Engine.StepFrames(12, 1f / 60f);                                           // past the panel's 0.15 s between requests
            }

            // Defending 8S and 9S: a card for one attack defends it, one for both is selected first, then let go.
            Hand(3, "6S,10S,JS", "defend=10S>8S;defend=JS>8S;defend=JS>9S;take");
            Assert.True(panel.Hud.Take && !panel.Hud.Bito && !panel.Hud.Enough);
            Assert.Null(panel.UiPlayCard("JS"));
            Assert.Equal("JS", panel.SelectedCard);
            Assert.Null(panel.UiPlayCard("JS"));
            Assert.Null(panel.SelectedCard);
            Assert.NotNull(panel.UiPlayCard("10S"));
            Hand(3, "6S,10S,JS", "defend=6S>8S;take");                                  // a refused card: shown, the hand asked again
            Assert.NotNull(panel.UiPlayCard("6S"));
            Engine.StepFrames(12, 1f / 60f);
            Assert.True(ServerRun.Shows("Этой картой не побить.") && !panel.CommandPending);
            panel.UiTake();

            // Attacking while the other takes: a card of a rank on the table is thrown in; «Хватит» is the done.
            using (NetworkManager.As(recorder.Server)) { state.Attacker = 0; state.Taking = true; state.Revision = 4; table.ServerSetState(state); }
            Hand(4, "6S,6C", "throw_in=6C;done");
            Assert.True(panel.Hud.Enough && !panel.Hud.Bito && !panel.Hud.Take);
            Assert.NotNull(panel.UiPlayCard("6C"));
            Engine.StepFrames(12, 1f / 60f);
            panel.UiDone();
            Engine.StepFrames(3, 1f / 60f);
            Assert.Equal(new[] { "3 defend 10S>8S", "3 defend 6S>8S", "3 take >", "4 throw_in 6C>", "4 done >" }, recorder.Commands);
        }
    }
}
