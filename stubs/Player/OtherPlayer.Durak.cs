// Stand-in for a second person at the game (see OtherPlayer.cs): Durak at a table, through DurakTable's own RPCs in its
// side, as DurakTablePanel sends them. It sits on the free table seat nearest to it (RequestSitRpc), joins, readies,
// makes the moves typed for it with the revision of the hand the table sent it, and leaves the table, then stands up.
// What the server sends it alone (its hand and allowed moves, its commands' results, refusals) reaches it as
// NetworkManager.RpcReceived and is logged.
using System;
using System.Collections;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Player
{
    public sealed partial class OtherPlayer
    {
        /// <summary>Its hand and allowed moves as the table last sent them (null before its first match).</summary>
        public DurakPrivateHand DurakHand { get; private set; }
        readonly Dictionary<string, string> durakAnswers = new Dictionary<string, string>();
        bool durakListening;

        [OtherCommand("durak", "join [seat] | ready [no] | attack|throw_in <card> | defend <card> <attack> | take | done | leave   Durak: sits at the nearest free table seat and joins, ready, a move (with its hand's revision), leave and stand up; its hand and the answers are logged")]
        static IEnumerator Durak(OtherPlayer other, string[] args)
        {
            PlayerAvatar avatar = other.Avatar;
            if (avatar == null) { other.Refuse("not in a home"); yield break; }
            if (!other.durakListening) { other.durakListening = true; other.Manager.RpcReceived += other.OnDurakMessage; }
            string verb = args.Length > 0 ? args[0] : "";
            if (verb == "join")
            {
                if (!avatar.IsSeated)
                {
                    SeatAnchor seat = null;
                    foreach (SeatAnchor s in SeatAnchor.All)
                        if (!s.Occupied.Value && DurakTable.ForSeat(s) != null && (seat == null || Flat(s, avatar) < Flat(seat, avatar))) seat = s;
                    if (seat == null) { other.Refuse("no free table seat"); yield break; }
                    avatar.RequestSitRpc(seat.Id);
                    yield return other.DurakAnswer("sit", () => avatar.IsSeated);
                    if (!avatar.IsSeated) yield break;
                }
                other.durakAnswers.Remove("join");
                DurakTable.ForSeat(SeatAnchor.Find(avatar.SeatId.Value)).RequestJoinTableRpc(args.Length > 1 ? int.Parse(args[1]) : -1);
                yield return other.DurakAnswer("join", null);
                if (other.Refusal == null) Log("durak: at the table");
                yield break;
            }
            DurakTable table = DurakTable.ForParticipant(other.Manager.LocalClientId);
            if (table == null) { other.Refuse("not at a Durak table"); yield break; }
            switch (verb)
            {
                case "ready":
                    other.durakAnswers.Remove("ready");
                    table.RequestReadyRpc(args.Length < 2 || args[1] != "no");
                    int frames = 0;
                    yield return other.DurakAnswer("ready", () => ++frames > 5);   // answered only when refused
                    Log("durak: table " + table.State.Value.PhaseValue + ", ready " + table.State.Value.SeatReady(table.State.Value.SeatOf(other.Manager.LocalClientId)));
                    yield break;
                case "leave":
                    other.durakAnswers.Remove("leave");
                    table.RequestLeaveTableRpc();
                    yield return other.DurakAnswer("leave", null);
                    if (other.Refusal == null) avatar.RequestStandRpc();
                    yield break;
                case DurakWire.Attack: case DurakWire.ThrowIn: case DurakWire.Defend: case DurakWire.Take: case DurakWire.Done:
                    string id = Guid.NewGuid().ToString("N");
                    DurakPrivateHand hand = other.DurakHand;
                    table.GameCommandRpc(id, hand != null ? hand.Revision : table.State.Value.Revision, verb,
                        args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "");
                    yield return other.DurakAnswer(id, null, verb);
                    yield break;
                default:
                    other.Refuse("durak: join, ready, attack, throw_in, defend, take, done or leave");
                    yield break;
            }
        }

        static float Flat(SeatAnchor seat, PlayerAvatar avatar)
        {
            Vector3 d = seat.transform.position - avatar.transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>Waits up to 2 s for the answer under this key (or the condition); a refusal becomes Refusal.</summary>
        IEnumerator DurakAnswer(string key, Func<bool> done, string what = null)
        {
            what ??= key;
            float end = Time.unscaledTime + 2f;
            while (!durakAnswers.ContainsKey(key) && (done == null || !done()) && Time.unscaledTime < end) yield return null;
            if (durakAnswers.TryGetValue(key, out string refusal) && refusal != null) Refuse(what + ": " + refusal + " (" + DenyReasons.ToRussian(refusal) + ")");
            else if (!durakAnswers.ContainsKey(key) && (done == null || !done())) Refuse(what + ": no answer");
            durakAnswers.Remove(key);
        }

        /// <summary>What the server sends this client alone: its hand, its commands' results, the table's and the avatar's refusals.</summary>
        void OnDurakMessage(NetworkBehaviour behaviour, string method, object[] a)
        {
            switch (method)
            {
                case "PrivateHandRpc":
                    DurakHand = DurakWire.ParseHand((uint)a[0], (int)a[1], (int)a[2], (string)a[3], (string)a[4]);
                    Log("durak hand " + a[3] + (DurakHand.HasMove ? " · may " + a[4] : ""));
                    break;
                case "CommandResultRpc":
                    durakAnswers[(string)a[0]] = (string)a[1] == DurakWire.StatusOk ? null : (string)a[2];
                    if ((string)a[1] == DurakWire.StatusOk) Log("durak: ok");
                    break;
                case "TableReplyRpc":
                    durakAnswers[(string)a[0]] = (bool)a[1] ? null : (string)a[2];
                    break;
                case "ActionDeniedRpc":
                    durakAnswers[(string)a[0]] = (string)a[1];
                    break;
            }
        }
    }
}
