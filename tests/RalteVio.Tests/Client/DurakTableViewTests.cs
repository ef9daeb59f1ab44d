/*
 * Sets up a server and a client NetworkManager in one process. It spawns a Durak table on the
 * server with a fixed public state and a private hand for the client, then checks how
 * DurakTableView lays out the cards and resolves rays and points to cards. Expected positions come
 * from DurakTableLayout's pose functions applied to the view's own Geometry, so the tests follow
 * the layout rules rather than fixed coordinates. Pending plays are checked through each
 * CardView's HomePosition one frame after the change.
 */
using System.Collections.Generic;
using RalteVio.Client;
using RalteVio.Net;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Client
{
    /// <summary>The 3D table laid out from a table's state and the own hand, as the server sends them.</summary>
    [Collection("Engine")]
    public class DurakTableViewTests
    {
        const float Frame = 1f / 60f;

        /// <summary>
        /// Each manager gets its own UnityTransport on the same loopback address and port, so the
        /// client started second connects to the server.
        /// </summary>
        static NetworkManager Manager(string name)
        {
            var go = new GameObject(name);
            var transport = go.AddComponent<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", 7796);
            var manager = go.AddComponent<NetworkManager>();
            manager.NetworkConfig.NetworkTransport = transport;
            return manager;
        }

        /// <summary>A table 1 m across at (0, 0.75, 1), the local client at seat 0 holding AS, 6C and 10H; 6H/7H and 8S on the table.</summary>
        internal static (DurakTableView view, DurakTable table) Seated()
        {
            Engine.Reset();
            NetworkManager server;
            using (NetworkManager.NewSide()) server = Manager("Server");
            server.NetworkConfig.PlayerPrefab = Engine.CreatePrefab("Player", go => { go.AddComponent<NetworkObject>(); go.AddComponent<PlayerAvatar>(); });
            Assert.True(server.StartServer());
            var client = Manager("Client");
            Assert.True(client.StartClient());
            // One frame lets the client connect before the table exists, so the LocalClientId
            // written into the seat state is the id it was assigned.
            Engine.Step(Frame);
            DurakTable table;
            using (NetworkManager.As(server))
            {
                var go = new GameObject("Table");
                go.transform.position = new Vector3(0f, 0f, 1f);
                var top = new GameObject("Top", typeof(MeshFilter), typeof(MeshRenderer));
                top.transform.SetParent(go.transform, false);
                // The top's bounds are centred at 0.725 and are 0.05 tall, so its upper face is at
                // 0.75, the height Geometry.Center must report.
                top.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.725f, 0f), new Vector3(1f, 0.05f, 1f)) };
                var no = go.AddComponent<NetworkObject>();
                table = go.AddComponent<DurakTable>();
                no.Spawn();
                // The table string holds two pairs, the second being 8S alone, which is why 8S is
                // expected at attack index 1 of 2.
                table.ServerSetState(new DurakPublicState
                {
                    Phase = (byte)DurakTablePhase.Playing, MatchNumber = 1, Revision = 3, Attacker = 1, TurnSeat = 0,
                    Seat0Taken = true, Seat0Client = client.LocalClientId, Seat1Taken = true, Seat1Client = 42,
                    Hand0Count = 3, Hand1Count = 4, StockCount = 5, Table = new FixedString64Bytes("6H/7H,8S"),
                });
                // The hand's allowed plays match the pending plays tried in the second test: 6C as
                // an attack and 10H over 8S.
                table.ServerSendPrivateHand(client.LocalClientId, 1, 3, 0, "AS,6C,10H", "attack=6C;defend=10H>8S");
            }
            Engine.StepFrames(2, Frame);
            // The view is created only after the state and hand have arrived, and MySeat is set
            // before the two frames in which it builds the layout.
            var view = DurakTableView.Create(table);
            view.MySeat = 0;
            Engine.StepFrames(2, Frame);
            return (view, table);
        }

        /// <summary>
        /// Cards are found by their object name Card_&lt;id&gt;, giving null when no such card
        /// exists.
        /// </summary>
        static Transform Card(string id) => GameObject.Find("Card_" + id)?.transform;

        static Vector3 Attack(DurakTableView view, int i, int count, string id)
        {
            DurakTableLayout.AttackPose(view.Geometry, i, count, id, out Vector3 p, out _);
            return p;
        }

        [Fact]
        public void LaysOutTablePairsHandsDeck_AndPicksTheAttackUnderTheRay()
        {
            var (view, _) = Seated();
            Assert.True(view.Geometry.Valid);
            Assert.Equal(0.75f, view.Geometry.Center.y, 3);                 // the top of the largest renderer
            Assert.Equal(Attack(view, 1, 2, "8S"), Card("8S").position);    // the second pair's attack
            // Three hand cards and three table cards make up the six face-up CardViews subtracted
            // in the next check.
            foreach (string id in new[] { "AS", "6C", "10H", "6H", "7H" }) Assert.NotNull(Card(id));
            // Backs: four in the other hand and five in the deck.
            Assert.Equal(9, Object.FindObjectsByType<RalteVio.Client.Cards.CardView>(FindObjectsSortMode.None).Length - 6);

            Vector3 at = Card("8S").position;
            // A ray straight down onto 8S picks it. The same ray moved 0.2 sideways hits no attack
            // card and returns null.
            Assert.Equal("8S", view.PickTableAttack(new Ray(at + Vector3.up, Vector3.down)));
            Assert.Null(view.PickTableAttack(new Ray(at + new Vector3(0.2f, 1f, 0f), Vector3.down)));
            // NearestTarget only considers ids in Targets, so 8S is added first. A point 0.05 away
            // is within the 0.12 radius; one 0.2 away is not.
            view.Targets.Add("8S");
            Assert.Equal("8S", view.NearestTarget(at + view.Geometry.Right * 0.05f, 0.12f));
            Assert.Null(view.NearestTarget(at + view.Geometry.Right * 0.2f, 0.12f));
            // The held cards overlap: the one nearest along the ray is picked, from either side.
            Transform c6 = Card("6C");
            // From the front, 6C is met first; from behind, AS is met first, so AS lies behind 6C
            // in the fanned hand.
            Assert.Equal("6C", view.PickMyCard(new Ray(c6.position + c6.forward * 0.5f, -c6.forward)));
            Assert.Equal("AS", view.PickMyCard(new Ray(c6.position - c6.forward * 0.5f, c6.forward)));
        }

        [Fact]
        public void PendingCard_LiesOnTheTableUntilTakenBackOrPlayed()
        {
            var (view, _) = Seated();
            // An attack from the hand is shown as a new pair after the two already on the table,
            // hence index 2 of 3.
            view.SetPending("6C", DurakWire.Attack, null);
            Engine.Step(Frame);
            Assert.Equal(Attack(view, 2, 3, "6C"), Card("6C").GetComponent<RalteVio.Client.Cards.CardView>().HomePosition);   // a third pair
            // Taking the card back returns it to the hand, away from that pose.
            view.ClearPending("6C");
            Engine.Step(Frame);
            Assert.NotEqual(Attack(view, 2, 3, "6C"), Card("6C").GetComponent<RalteVio.Client.Cards.CardView>().HomePosition);

            // A defence over 8S uses the defence pose of pair 1 of 2, the pair that 8S occupies.
            view.SetPending("10H", DurakWire.Defend, "8S");
            Engine.Step(Frame);
            DurakTableLayout.DefensePose(view.Geometry, 1, 2, "10H", out Vector3 over8S, out _);
            Assert.Equal(over8S, Card("10H").GetComponent<RalteVio.Client.Cards.CardView>().HomePosition);
            view.OnMatchEvent(new DurakMatchEvent { Type = DurakWire.EventDefended, Seat = 0, Card = "10H", Target = "8S" });
            Engine.Step(Frame);                                             // the event settles it: back in the hand until the state shows it
            Assert.NotEqual(over8S, Card("10H").GetComponent<RalteVio.Client.Cards.CardView>().HomePosition);
        }
    }
}
