/*
 * Checks the server-side rules for player avatars, seats, interactables, doors and the home's
 * time-of-day mode. Each test runs a listening server and a connected client in one process over a
 * freshly reset engine. Every test calls Connected first, which sets the static server and client
 * fields that Spawned, AsServer and the tests use afterwards. Spawned and AsServer run spawning
 * and server calls with the server as the current NetworkManager. Refusals reach a test in two
 * ways: Server* methods return a reason string directly, while requests sent as RPCs come back
 * through PlayerAvatar.LocalActionDenied, which Denials collects.
 */
using System;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Net.Interactables;
using RalteVio.Net.Lighting;
using RalteVio.Shared;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Net
{
    /// <summary>003's server rules on a listening server with the local client's avatar standing on a floor.</summary>
    [Collection("Engine")]
    public class ServerRulesTests
    {
        /// <summary>
        /// One step at 60 frames a second, passed to every Engine step call so timings such as
        /// cooldowns and staleness are counted in the same frame size.
        /// </summary>
        const float Frame = 1f / 60f;

        /// <summary>
        /// Puts a UnityTransport and a NetworkManager on one GameObject and sets that transport as
        /// the manager's NetworkTransport. Server and client are both built here with port 7790, so
        /// they meet on the same port.
        /// </summary>
        static NetworkManager Manager(string name)
        {
            var go = new GameObject(name);
            var transport = go.AddComponent<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", 7790);
            var manager = go.AddComponent<NetworkManager>();
            manager.NetworkConfig.NetworkTransport = transport;
            return manager;
        }

        /// <summary>
        /// Filled in by Connected: server is built inside a NewSide scope and client outside it.
        /// Both keep the values from the latest Connected call until the next one replaces them.
        /// </summary>
        static NetworkManager server, client;

        /// <summary>
        /// The steps run in an order that matters. The floor exists before anyone spawns. The
        /// player prefab is set before StartServer so the server can spawn it for the joining
        /// client. One Frame step lets the connection finish before IsConnectedClient is checked.
        /// The result is PlayerAvatar.Local, the client's own avatar.
        /// </summary>
        static PlayerAvatar Connected()
        {
            Engine.Reset();
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            // A height of 0.2 with the centre at y = -0.1 puts the top face at y = 0, which the
            // movement test reads as standing height.
            floor.size = new Vector3(40f, 0.2f, 40f);
            floor.center = new Vector3(0f, -0.1f, 0f);
            using (NetworkManager.NewSide()) server = Manager("Server");
            server.NetworkConfig.PlayerPrefab = Engine.CreatePrefab("Player", go =>
            {
                var cc = go.AddComponent<CharacterController>();
                // The centre at 0.9 with height 1.8 puts the capsule's bottom at the pivot, so a
                // standing avatar has position.y = 0. The 0.3 radius is the clearance subtracted
                // in the wall check of the movement test.
                cc.center = new Vector3(0f, 0.9f, 0f);
                cc.radius = 0.3f;
                cc.height = 1.8f;
                go.AddComponent<NetworkObject>();
                go.AddComponent<PlayerAvatar>();
            });
            Assert.True(server.StartServer());
            client = Manager("Client");
            Assert.True(client.StartClient());
            Engine.Step(Frame);
            Assert.True(client.IsConnectedClient);
            return PlayerAvatar.Local;
        }

        /// <summary>
        /// Creates the object at the given position and invokes setup, which may be null, before
        /// Spawn so the configuration is in place when the object goes live. The whole sequence
        /// runs with the server as the current manager.
        /// </summary>
        static T Spawned<T>(string name, Vector3 at, Action<T> setup = null) where T : NetworkBehaviour
        {
            using (NetworkManager.As(server))
            {
                var go = new GameObject(name);
                go.transform.position = at;
                var no = go.AddComponent<NetworkObject>();
                var b = go.AddComponent<T>();
                setup?.Invoke(b);
                no.Spawn();
                return b;
            }
        }

        /// <summary>
        /// Used for every Server* call and every network-variable write in these tests, so those
        /// run on the server side rather than the client's.
        /// </summary>
        static void AsServer(Action a) { using (NetworkManager.As(server)) a(); }

        /// <summary>Collects "action:reason" of this client's denials until disposed.</summary>
        sealed class Denials : List<string>, IDisposable
        {
            /// <summary>
            /// Kept in a field so Dispose removes the exact delegate that was added; unsubscribing
            /// a newly written lambda would not remove this one.
            /// </summary>
            readonly Action<string, string> handler;
            /// <summary>
            /// Subscribes as soon as it is built, so only denials raised inside the using block are
            /// recorded, for example "appearance:cooldown".
            /// </summary>
            public Denials() { handler = (action, reason) => Add(action + ":" + reason); PlayerAvatar.LocalActionDenied += handler; }
            public void Dispose() => PlayerAvatar.LocalActionDenied -= handler;
        }

        /// <summary>
        /// The first look goes through at once. The same changed look is then refused three times,
        /// and the reasons pin the check order. Cooldown is reported while the avatar is also not
        /// the owner, and not_owner is reported while it is also far from any wardrobe. The request
        /// at 102 comes two frames after the refused one and gets no cooldown, so refused requests
        /// do not restart the cooldown.
        /// </summary>
        [Fact]
        public void Appearance_InitialFreeThenOwnerAtWardrobe()
        {
            PlayerAvatar me = Connected();
            using (var denied = new Denials())
            {
                AppearanceState first = AppearanceState.FromDto(AppearanceCatalog.Default());
                me.RequestAppearanceRpc(first);
                Engine.StepFrames(2, Frame);
                Assert.True(me.Appearance.Value == first);                 // the first look needs no wardrobe

                // AppearanceState is a value type (it is used as AppearanceState?), so next is a
                // copy and editing it leaves first unchanged.
                AppearanceState next = first;
                next.Body = FixedStrings.To64("body_base_02");
                next.Top = FixedStrings.To64("top_hoodie_01");
                me.RequestAppearanceRpc(next);
                Engine.StepFrames(2, Frame);
                Engine.StepSeconds(1f, Frame);
                me.RequestAppearanceRpc(next);
                Engine.StepFrames(2, Frame);
                // Passing the current appearance keeps the look as it is. The third argument,
                // true, is what turns the next refusal from not_owner into not_at_wardrobe.
                AsServer(() => me.ServerApplySession("Хозяйка", me.Appearance.Value, true));
                me.RequestAppearanceRpc(next);
                Engine.StepFrames(2, Frame);
                Assert.Equal(new[] { "appearance:cooldown", "appearance:not_owner", "appearance:not_at_wardrobe" }, denied);
                Assert.True(me.Appearance.Value == first);

                // Another client cannot change this avatar's look: dropped without a word.
                NetworkManager other;
                // A third manager on its own side. Wrapping the RPC in As(other) sends it from
                // that client, which does not own this avatar.
                using (NetworkManager.NewSide()) other = Manager("Other");
                other.StartClient();
                Engine.Step(Frame);
                using (NetworkManager.As(other)) me.RequestAppearanceRpc(next);
                Engine.StepFrames(2, Frame);
                // The count staying at 3 shows that no denial reached this client for the other
                // client's attempt.
                Assert.Equal(3, denied.Count);

                // At a wardrobe the change goes to the listener, with the locked fields kept.
                var wardrobe = Spawned<PlacedFurniture>("Wardrobe", new Vector3(1f, 0f, 0f));
                // The wardrobe stands 1 m from the avatar at the origin. The next request passes
                // both the ownership and the wardrobe checks and reaches the listener.
                AsServer(() => wardrobe.ServerInitialize("wardrobe_01", "w1"));
                // Stays null unless the listener runs; asked.Value below would then throw instead
                // of comparing.
                AppearanceState? asked = null;
                Action<PlayerAvatar, AppearanceState> listener = (a, s) => asked = s;
                // The event is static, so the finally block removes the listener to keep it from
                // firing in later tests.
                PlayerAvatar.ServerAppearanceRequested += listener;
                try
                {
                    me.RequestAppearanceRpc(next);
                    Engine.StepFrames(2, Frame);
                }
                finally { PlayerAvatar.ServerAppearanceRequested -= listener; }
                Assert.True(me.Appearance.Value == first);                 // the listener applies it, not the RPC
                Assert.Equal("top_hoodie_01", asked.Value.Top.ToString());
                // Body comes back as first's even though next asked for body_base_02, while Top
                // keeps the requested value.
                Assert.Equal(first.Body.ToString(), asked.Value.Body.ToString());
                Assert.Equal(3, denied.Count);
            }
        }

        [Fact]
        public void Seat_RefusalOrderSitAndStand()
        {
            PlayerAvatar me = Connected();
            // Configure runs through the setup hook, so each seat has its id before it is spawned.
            SeatAnchor Seat(int id, Vector3 at) => Spawned<SeatAnchor>("Seat" + id, at, s => s.Configure(id, null, null));
            SeatAnchor near = Seat(1, new Vector3(1f, 0.45f, 0f));
            // From the avatar at the origin this seat lies sqrt(2.1² + 0.5²) = sqrt(4.66) ≈ 2.16 m
            // away on the floor plane, enough to refuse. Seat 1 lies at 1 m.
            Seat(2, new Vector3(2.1f, 0.45f, 0.5f));
            // Returns null when the avatar sits down, otherwise the refusal reason.
            string Sit(int id) { string r = null; AsServer(() => r = me.ServerTrySit(id)); return r; }

            AsServer(() => me.Social.Value = new SocialNetState { GettingUp = true });
            Assert.Equal("busy_now", Sit(9));                              // social state before the seat lookup
            AsServer(() => me.Social.Value = default);
            Assert.Equal("no_such_seat", Sit(9));
            Assert.Equal("too_far", Sit(2));                               // 2.16 m flat
            // Seat 1 is taken under another id (77) and then released by that same id before this
            // avatar sits.
            AsServer(() => near.ServerOccupy(77));
            Assert.Equal("seat_taken", Sit(1));
            AsServer(() => near.ServerRelease(77));
            // On success SeatId is set, the avatar is moved onto SitPosition and its
            // CharacterController is switched off, as the next lines check.
            Assert.Null(Sit(1));
            Assert.Equal(1, me.SeatId.Value);
            Assert.Equal(near.SitPosition, me.transform.position);
            Assert.False(me.Controller.enabled);
            // Seat 1 is now held by this avatar, and the answer is already_seated rather than
            // seat_taken, so the seated check comes before the occupancy check.
            Assert.Equal("already_seated", Sit(1));

            AsServer(() => me.ServerStand());
            Assert.Equal(-1, me.SeatId.Value);
            Assert.True(me.Controller.enabled);
            // The seat was spawned with no rotation, so "ahead" is +z: (1, 0.45, 0) + 0.8 × (0, 0,
            // 1) = (1, 0.45, 0.8).
            Assert.Equal(new Vector3(1f, 0.45f, 0.8f), me.transform.position);   // 0.8 m ahead of a seat without an exit
            Assert.True(near.ServerIsFree);

            using (var denied = new Denials())
            {
                // Standing is also checked on the RPC path. Once the avatar is already standing,
                // the denial comes back to this client as stand:not_seated.
                me.RequestStandRpc();
                Engine.StepFrames(2, Frame);
                Assert.Equal(new[] { "stand:not_seated" }, denied);
            }
        }

        [Fact]
        public void Movement_InputLimitsGravityAndWalls()
        {
            PlayerAvatar me = Connected();
            // Lets the freshly spawned avatar settle onto the floor before its height is checked.
            Engine.StepSeconds(0.2f, Frame);
            Assert.Equal(0f, me.transform.position.y, 3);                  // stands on the floor
            // 41 inputs in one frame: the last, backwards, is over the 40 a second and is dropped. Length is capped at 1;
            // yaw 90 turns "forward" to +x.
            for (int i = 0; i < 40; i++) me.MoveInputRpc(new Vector2(0f, 5f), false, 450f);
            me.MoveInputRpc(new Vector2(0f, -1f), false, 90f);
            me.MoveInputRpc(new Vector2(float.NaN, 0f), true, 0f);
            Engine.StepSeconds(1f, Frame);
            // Input older than 0.5 s counts as none: about 0.5 s of walking at 1.3 m/s.
            Assert.InRange(me.transform.position.x, 0.55f, 0.75f);
            Assert.Equal(0f, me.transform.position.z, 3);
            Assert.Equal(0f, me.Speed.Value);
            // The yaw of 450 from the accepted inputs ends up as 90 on the transform.
            Assert.Equal(90f, me.transform.eulerAngles.y, 1);

            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            // The wall is 0.2 m thick around x = 1.5, so its near face is at x = 1.4. With the 0.3
            // m radius the avatar's centre can reach at most x = 1.1, and the lower bound 1.39 −
            // 0.3 − 0.01 = 1.08 leaves a small margin.
            wall.transform.position = new Vector3(1.5f, 1f, 0f);
            wall.size = new Vector3(0.2f, 2f, 4f);
            Engine.StepSeconds(1.1f, Frame);                               // a fresh window
            // Each input is sent 0.4 s after the previous one, inside the 0.5 s staleness window,
            // so the avatar keeps moving towards +x for about 1.6 s.
            for (int i = 0; i < 4; i++) { me.MoveInputRpc(new Vector2(0f, 1f), true, 90f); Engine.StepSeconds(0.4f, Frame); }
            Assert.InRange(me.transform.position.x, 1.39f - 0.3f - 0.01f, 1.4f - 0.3f);   // stopped at the wall

            // DestroyImmediate removes the floor within this step, so the avatar starts falling on
            // the next one.
            UnityEngine.Object.DestroyImmediate(GameObject.Find("Floor"));
            Engine.StepSeconds(1.4f, Frame);                               // falls past y = -10: back to the row spot
            // The respawn spot depends on the owner's client id. Only x and z are compared
            // exactly; for height the test only asks that the avatar is back above y = -10.
            Vector3 spot = PlayerAvatar.GetSpawnPoint((int)me.OwnerClientId);
            Assert.Equal(spot.x, me.transform.position.x, 3);
            Assert.Equal(spot.z, me.transform.position.z, 3);
            Assert.True(me.transform.position.y > -10f);
        }

        /// <summary>
        /// Builds a plain, non-networked Interactable at a point. Bind sets the key that
        /// ServerTryApply and Request look it up by.
        /// </summary>
        static Interactable Point(string name, InteractAction action, Vector3 at, InteractKey key)
        {
            var it = new GameObject(name).AddComponent<Interactable>();
            it.transform.position = at;
            it.action = action;
            it.Bind(key);
            return it;
        }

        /// <summary>
        /// The avatar stands at the origin, with the tap 0.6 m to +x, the flush 0.6 m to −x, the
        /// lamp 0.6 m to +z and the door 0.6 m to −z.
        /// </summary>
        [Fact]
        public void Interact_ServerRefusalOrderCooldownsAndAutoReset()
        {
            PlayerAvatar me = Connected();
            ulong id = client.LocalClientId;
            InteractablesNet net = Spawned<InteractablesNet>("Interactables", Vector3.zero);
            // Spawning the furniture makes item a live NetworkObjectId, so the furniture keys
            // below point at an existing item.
            ulong item = Spawned<PlacedFurniture>("Bathroom", Vector3.zero).NetworkObjectId;   // states of despawned items are purged
            var tap = Point("Tap", InteractAction.Water, new Vector3(0.6f, 1f, 0f), InteractKey.Furniture(item, InteractAction.Water, 0));
            var flush = Point("Flush", InteractAction.Flush, new Vector3(-0.6f, 0.8f, 0f), InteractKey.Furniture(item, InteractAction.Flush, 0));
            var lamp = Point("Lamp", InteractAction.Light, new Vector3(0f, 1f, 0.6f), InteractKey.Furniture(item, InteractAction.Light, 0));
            var far = Point("FarTap", InteractAction.Water, new Vector3(2.3f, 1f, 0f), InteractKey.Furniture(item, InteractAction.Water, 1));
            var door = Point("Door", InteractAction.Door, new Vector3(0f, 1f, -0.6f), InteractKey.Door(3));
            // ServerValidate receives the requested next state. Refusing only when it is 0 blocks
            // closing and lets opening through.
            door.ServerValidate = (sender, next) => next == 0 ? "door_blocked" : null;
            string Try(ulong sender, InteractKey key) { string r = null; AsServer(() => r = net.ServerTryApply(sender, key)); return r; }
            // Records every applied change as key, sender and new value. Resets done by the server
            // appear with ulong.MaxValue as the sender, as checked after the flush.
            var applied = new List<(InteractKey, ulong, byte)>();
            Action<InteractKey, ulong, byte> onApplied = (k, from, v) => applied.Add((k, from, v));
            InteractablesNet.ServerApplied += onApplied;
            try
            {
                Assert.Equal("bad_input", Try(id, default));
                Assert.Equal("bad_input", Try(id, InteractKey.Furniture(item, InteractAction.Local, 0)));
                Assert.Equal("no_such_player", Try(99, tap.Key));
                AsServer(() => me.SeatId.Value = 4);
                Assert.Equal("interact_seated", Try(id, tap.Key));
                AsServer(() => { me.SeatId.Value = -1; me.Social.Value = new SocialNetState { PairPlay = 11 }; });
                Assert.Equal("busy_now", Try(id, tap.Key));
                AsServer(() => me.Social.Value = default);
                Assert.Equal("no_target", Try(id, InteractKey.Furniture(item, InteractAction.Water, 5)));
                Assert.Equal("not_owner", Try(id, lamp.Key));             // light is the owner's
                Assert.Equal("too_far", Try(id, far.Key));                // 2.3 m > 1.6 + 0.6
                // A thin box at x = 0.3 stands between the avatar and the tap at x = 0.6. It is
                // destroyed immediately so the next attempt is not blocked.
                var wall = new GameObject("Wall").AddComponent<BoxCollider>();
                wall.transform.position = new Vector3(0.3f, 1f, 0f);
                wall.size = new Vector3(0.05f, 2f, 0.5f);
                Assert.Equal("interact_blocked", Try(id, tap.Key));
                UnityEngine.Object.DestroyImmediate(wall.gameObject);

                // This first applied change starts the avatar's per-player cooldown, which refuses
                // the flush straight after.
                Assert.Null(Try(id, tap.Key));
                Assert.True(tap.IsOn);
                Assert.Equal("cooldown", Try(id, flush.Key));             // 0.25 s per player
                // 0.3 s is past the 0.25 s cooldown, so the flush itself is accepted and marks
                // itself Busy.
                Engine.StepSeconds(0.3f, Frame);
                Assert.Null(Try(id, flush.Key));
                Assert.True(flush.Busy);
                Engine.StepSeconds(0.3f, Frame);
                // This is also past the cooldown, so the refusal comes from the flush still
                // running.
                Assert.Equal("flushing", Try(id, flush.Key));
                Assert.Null(Try(id, door.Key));                           // opening is never refused...
                Engine.StepSeconds(0.5f, Frame);
                Assert.Equal("door_blocked", Try(id, door.Key));          // ...closing goes through ServerValidate
                Assert.True(door.IsOn);

                // After 4 s the flush has reset on its own and is logged with sender
                // ulong.MaxValue and value 0.
                Engine.StepSeconds(4f, Frame);                            // the flush resets itself
                Assert.False(flush.Busy);
                Assert.Contains((flush.Key, ulong.MaxValue, (byte)0), applied);
                Assert.True(tap.IsOn);                                    // water runs for a minute
                // The first entry in the log is this client's tap turning on, value 1.
                Assert.Equal((tap.Key, id, (byte)1), applied[0]);
            }
            finally { InteractablesNet.ServerApplied -= onApplied; }
        }

        [Fact]
        public void Door_ClosingRefusedWhileSomeoneIsInTheDoorway()
        {
            PlayerAvatar me = Connected();
            ulong id = client.LocalClientId;
            InteractablesNet net = Spawned<InteractablesNet>("Interactables", Vector3.zero);
            var wall = new GameObject("Wall").transform;
            // The door sits at local origin under the wall, so its opening is centred at (0, 0,
            // 0.5).
            wall.position = new Vector3(0f, 0f, 0.5f);
            var door = new GameObject("Door").AddComponent<DoorInteractable>();
            door.transform.SetParent(wall, false);
            door.Setup(new InteractPlan.DoorSpec { Index = 1, Mid = 0f, Height = 2.1f, U0 = -0.45f, U1 = 0.45f, Half = 0.06f, Swing = 0.9f },
                wall, null, 0f);
            InteractKey key = door.Interactable.Key;
            string Try() { string r = null; AsServer(() => r = net.ServerTryApply(id, key)); return r; }
            Assert.True(door.BlockerEnabled);                              // closed from the start
            Assert.Equal(95f, door.OpenAngle);

            Assert.Null(Try());
            Assert.False(door.BlockerEnabled);                             // open: the blocker goes at once
            // Each teleport is followed by 0.5 s, so the 0.25 s per-player cooldown from the
            // previous try has passed before the next Try.
            AsServer(() => me.ServerTeleport(new Vector3(0.2f, 0f, 0.5f), Quaternion.identity));
            Engine.StepSeconds(0.5f, Frame);
            Assert.Equal("door_blocked", Try());                           // standing in the opening
            AsServer(() => me.ServerTeleport(new Vector3(0.2f, 0f, -0.7f), Quaternion.identity));
            Engine.StepSeconds(0.5f, Frame);
            Assert.Equal("door_blocked", Try());                           // within the leaf's swing
            AsServer(() => me.ServerTeleport(new Vector3(0.2f, 0f, -0.9f), Quaternion.identity));
            Engine.StepSeconds(0.5f, Frame);
            // The avatar now stands 0.5 − (−0.9) = 1.4 m from the wall line, so the close goes
            // through.
            Assert.Null(Try());                                            // 1.4 m out: closes
            Assert.False(door.Interactable.IsOn);
            Assert.False(door.BlockerEnabled);                             // the blocker waits for the swing...
            Engine.StepSeconds(0.7f, Frame);
            Assert.True(door.BlockerEnabled);                              // ...0.6 s
        }

        [Fact]
        public void Interact_RequestFromClient_RateLimitAndDenialToSender()
        {
            PlayerAvatar me = Connected();
            ulong item = Spawned<PlacedFurniture>("Kitchen", Vector3.zero).NetworkObjectId;
            var tap = Point("Tap", InteractAction.Water, new Vector3(0.6f, 1f, 0f), InteractKey.Furniture(item, InteractAction.Water, 0));
            var lamp = Point("Lamp", InteractAction.Light, new Vector3(0f, 1f, 0.6f), InteractKey.Furniture(item, InteractAction.Light, 0));
            // Request fails before an InteractablesNet has been spawned.
            Assert.Equal("interact_not_ready", InteractablesNet.Request(tap));
            Spawned<InteractablesNet>("Interactables", Vector3.zero);
            int used = 0;
            // An Interactable with the Local action runs its LocalAction callback where it was
            // called. A never-bound Interactable gets no_target.
            var local = new GameObject("Radio").AddComponent<Interactable>();
            local.action = InteractAction.Local;
            local.LocalAction = it => used++;
            Assert.Null(InteractablesNet.Request(local));                  // runs here, nothing is sent
            Assert.Equal(1, used);
            Assert.Equal("no_target", InteractablesNet.Request(new GameObject("Unbound").AddComponent<Interactable>()));

            var denied = new List<string>();
            Action<string> onDenied = denied.Add;
            InteractablesNet.LocalDenied += onDenied;
            try
            {
                // Two requests in one frame: the second is within 0.1 s of the first and is dropped without a reply
                // (were it handled, the 0.25 s player cooldown would refuse it).
                Assert.Null(InteractablesNet.Request(tap));
                Assert.Null(InteractablesNet.Request(tap));
                Engine.StepFrames(2, Frame);
                Assert.True(tap.IsOn);
                Assert.Empty(denied);
                // Waiting 0.3 s clears the per-player cooldown, so the lamp request is refused for
                // ownership and not for timing.
                Engine.StepSeconds(0.3f, Frame);
                InteractablesNet.Request(lamp);
                Engine.StepFrames(2, Frame);
                // The refusal of a request sent from the client reaches this client through
                // LocalDenied.
                Assert.Equal(new[] { "not_owner" }, denied);
                Assert.True(lamp.IsOn);                                    // lamps start lit and stay so
            }
            finally { InteractablesNet.LocalDenied -= onDenied; }
        }

        [Fact]
        public void TimeOfDay_OnlyTheOwnerPicksTheMode()
        {
            PlayerAvatar me = Connected();
            // The spawned component becomes HomeTimeOfDay.Instance. Time is not driven by the
            // client until a mode other than Auto is picked.
            HomeTimeOfDay home = Spawned<HomeTimeOfDay>("TimeOfDay", Vector3.zero);
            Assert.Same(home, HomeTimeOfDay.Instance);
            Assert.False(HomeTimeOfDay.ClientDriven);
            using (var denied = new Denials())
            {
                home.RequestMode(TimeOfDayMath.Evening);
                Engine.StepFrames(2, Frame);
                Assert.Equal(TimeOfDayMath.Auto, home.Mode.Value);
                Assert.Equal(new[] { "time:not_owner" }, denied);
            }

            // Makes this avatar the owner, the same way as in the appearance test. CozyTime.Set(0)
            // then starts the phase from zero so its progress can be measured.
            AsServer(() => me.ServerApplySession("Хозяин", me.Appearance.Value, true));
            CozyTime.Set(0f);
            home.RequestMode(TimeOfDayMath.Evening);
            Engine.StepFrames(2, Frame);
            Assert.Equal(TimeOfDayMath.Evening, home.Mode.Value);
            Assert.True(HomeTimeOfDay.ClientDriven);
            Engine.StepSeconds(3f, Frame);
            // 3 s of a 15 s swing is 3 / 15 = 0.2, hence the range 0.15 to 0.25.
            Assert.InRange(CozyTime.Phase, 0.15f, 0.25f);                  // a full swing takes 15 s
            // 7 is not accepted as a mode, and the value stays Evening.
            home.RequestMode(7);
            Engine.StepFrames(2, Frame);
            Assert.Equal(TimeOfDayMath.Evening, home.Mode.Value);
            Assert.Equal("вечер", TimeOfDayMath.ModeLabel(home.Mode.Value));
            // NextMode moves from Evening back to Auto and maps -1 to Auto as well; ModeLabel
            // gives the Russian name of each mode.
            Assert.Equal(TimeOfDayMath.Auto, TimeOfDayMath.NextMode(TimeOfDayMath.Evening));
            Assert.Equal(TimeOfDayMath.Auto, TimeOfDayMath.NextMode(-1));
            Assert.Equal("авто", TimeOfDayMath.ModeLabel(-1));
        }
    }
}
