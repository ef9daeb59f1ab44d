/*
 * Runs the server side of one two-seat Durak table. DurakTable passes in join, ready, command,
 * leave and sync requests and calls Tick with unscaled time. Each accepted move goes through the
 * command gate, then DurakEngine.Apply, then Commit, which takes the new state, logs the move,
 * broadcasts its events, restarts the turn clock, publishes the public state and sends each seated
 * player their own hand. The seats, the phase, the engine state and the turn deadline are shared
 * by every path. When a match finishes, End reports a MatchRequest carrying a SHA-256 hash of the
 * move log and tells the players whether it was saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalteVio.Net;
using RalteVio.Rules;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Collections;
using UnityEngine;

namespace RalteVio.Server.Durak
{
    /// <summary>
    /// Серверная логика одного стола дурака (IDurakTableAuthority). Сесть за стол можно, сидя на его месте;
    /// оба готовы — партия по правилам 004 (DurakEngine). Команды проходят DurakCommandGate и проверку ревизии,
    /// ход, не сделанный за DurakTable.TurnSeconds, делает DurakEngine.TimeoutCommand. Руки — только владельцам,
    /// события — по именам DurakWire. Отключившегося ждут DurakTable.HoldSeconds. Итог уходит в учётный сервис
    /// (MatchRequest); после партии оба «Готов» — реванш.
    /// </summary>
    public sealed class DurakTableAuthority : IDurakTableAuthority
    {
        /// <summary>Every table the server spawns gets its authority.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Wire()
        {
            // The factory is set at subsystem registration, before any scene loads, so a table can
            // build its authority through this lambda.
            DurakTable.ServerAuthorityFactory = table => new DurakTableAuthority(table);
        }

        /// <summary>
        /// The seat record a player holds. Client can change when an away user comes back under a
        /// new connection, UserId is what Tick uses to recognise them, and AwaySince is measured in
        /// Tick's time.
        /// </summary>
        private sealed class Seat
        {
            public bool Taken, Ready, Away;
            public ulong Client;
            public string UserId;
            public float AwaySince;
        }

        private readonly DurakTable table;
        private readonly DurakCommandGate gate = new DurakCommandGate();
        /// <summary>
        /// There are always exactly two seats. Free replaces a seat with a fresh record instead of
        /// clearing its fields.
        /// </summary>
        private readonly Seat[] seats = { new Seat(), new Seat() };
        /// <summary>
        /// Lobby → Playing → Ended. A table in Ended goes back to Lobby when a newcomer joins or
        /// when both seats become free.
        /// </summary>
        private DurakTablePhase phase = DurakTablePhase.Lobby;
        /// <summary>
        /// Null until the first match starts. It is kept after the match ends so Publish can still
        /// show the result screen.
        /// </summary>
        private DurakState state;
        private MatchLog log;
        /// <summary>
        /// Goes up by one at each start. End's callback compares against it so a late save reply
        /// from an earlier match is ignored.
        /// </summary>
        private uint matchNumber;
        private DurakTableFinish finish;
        /// <summary>
        /// The user ids are copied at start, so the match report names the players who began, even
        /// once seats are freed.
        /// </summary>
        private readonly string[] players = new string[DurakState.PlayerCount];
        /// <summary>Unscaled time the decision seat's clock runs out; -1 while no clock runs.</summary>
        private float turnDeadline = -1f;
        /// <summary>
        /// Kept on table.ServerNow's clock and sent to clients, while turnDeadline stays on local
        /// unscaled time for Tick's checks.
        /// </summary>
        private double turnEndsAt;

        public DurakTableAuthority(DurakTable table)
        {
            this.table = table;
        }

        // ---------------------------------------------------------------- requests

        public void OnJoin(ulong sender, int wantedSeat)
        {
            // A player who is already seated gets success again and nothing changes.
            if (SeatOf(sender) >= 0)
            {
                table.ServerReply(sender, "join", null);
                return;
            }
            // The checks go in order: a match in play means busy, then the avatar must be sitting
            // at this table, then a seat must be free.
            string reason = phase == DurakTablePhase.Playing ? DenyReasons.TableBusy : !SitsHere(sender) ? DenyReasons.NotAtTable : null;
            int seat = reason == null ? FreeSeat(wantedSeat) : -1;
            // For example, with both seats taken and wantedSeat 0, FreeSeat returns -1 and the
            // reason becomes TableFull.
            if (reason == null && seat < 0) reason = DenyReasons.TableFull;
            if (reason != null)
            {
                table.ServerReply(sender, "join", reason);
                return;
            }
            // A newcomer ends the result screen of the last match.
            if (phase == DurakTablePhase.Ended)
            {
                phase = DurakTablePhase.Lobby;
                seats[0].Ready = seats[1].Ready = false;
            }
            // UserId stays null when no user lookup is set. A new seat always starts not ready and
            // not away.
            seats[seat] = new Seat { Taken = true, Client = sender, UserId = DurakTable.ServerUserIdOf?.Invoke(sender) };
            // The command gate's record for this seat is reset so the new occupant starts fresh.
            gate.ResetSeat(seat);
            table.ServerReply(sender, "join", null);
            Publish();
        }

        /// <summary>Ready in the lobby, or for a rematch after a match; both seats ready starts the match.</summary>
        public void OnReady(ulong sender, bool ready)
        {
            int seat = SeatOf(sender);
            // The seat check comes before the phase check, so a stranger hears NotAtTable even
            // while a match is in play.
            string reason = seat < 0 ? DenyReasons.NotAtTable : phase == DurakTablePhase.Playing ? DenyReasons.TableBusy : null;
            if (reason != null)
            {
                table.ServerReply(sender, "ready", reason);
                return;
            }
            // Ready is taken in Ended as well, so two ready players start a rematch straight from
            // the result screen.
            seats[seat].Ready = ready;
            // StartMatch publishes on its own, so only the other branch needs its own Publish.
            if (seats[0].Taken && seats[1].Taken && seats[0].Ready && seats[1].Ready) StartMatch();
            else Publish();
        }

        public void OnCommand(ulong sender, string commandId, int expectedRevision, string type, string card, string target)
        {
            int seat = SeatOf(sender);
            // The gate runs first, with a seat that may be -1 and a revision of 0 before any
            // match. Duplicate and stale commands are therefore answered before the phase is
            // checked.
            string reason = gate.Check(seat, commandId, expectedRevision, state != null ? state.Revision : 0, Time.unscaledTime);
            if (reason == null && phase != DurakTablePhase.Playing) reason = DenyReasons.DurakGameOver;
            // A type ToCommand does not know gives null, which becomes DurakInvalidCommand.
            DurakCommand command = reason == null ? ToCommand(type, card, target) : null;
            if (reason == null && command == null) reason = DenyReasons.DurakInvalidCommand;
            // The result's new state only becomes the table's state in Commit.
            ApplyResult result = reason == null ? DurakEngine.Apply(state, seat, command) : null;
            if (result != null && !result.Ok) reason = result.Reason;
            if (reason != null)
            {
                // Only a gate duplicate is answered as StatusDuplicate; every other reason goes
                // back as StatusRejected with that reason.
                table.ServerCommandResult(sender, commandId, reason == DurakWire.StatusDuplicate ? DurakWire.StatusDuplicate : DurakWire.StatusRejected, reason);
                return;
            }
            // Only accepted command ids are remembered by the gate.
            gate.Remember(seat, commandId);
            table.ServerCommandResult(sender, commandId, DurakWire.StatusOk, null);
            Commit(seat, command, result, DurakTableFinish.None);
        }

        public void OnLeave(ulong sender)
        {
            int seat = SeatOf(sender);
            if (seat < 0)
            {
                table.ServerReply(sender, "leave", DenyReasons.NotAtTable);
                return;
            }
            // Leaving during a match gives it up.
            if (phase == DurakTablePhase.Playing) Commit(seat, DurakCommand.Leave(), DurakEngine.Apply(state, seat, DurakCommand.Leave()), DurakTableFinish.Left);
            Free(seat);
            table.ServerReply(sender, "leave", null);
            Publish();
        }

        public void OnSync(ulong sender)
        {
            // The public state goes to everyone; a private hand goes only to a sender who holds a
            // seat.
            Publish();
            int seat = SeatOf(sender);
            if (seat >= 0) SendHand(seat);
        }

        /// <summary>
        /// Seats whose player left: in a match the seat is held (away) for HoldSeconds and the same user coming back
        /// takes it again, else the match is lost; outside a match a player who left or stood up frees the seat.
        /// Then the turn clock.
        /// </summary>
        public void Tick(float now)
        {
            for (int i = 0; i < DurakState.PlayerCount; i++)
            {
                var s = seats[i];
                if (!s.Taken) continue;
                // Whether the seat's client is still connected, according to the NetworkManager.
                bool here = table.NetworkManager.ConnectedClients.ContainsKey(s.Client);
                if (phase != DurakTablePhase.Playing)
                {
                    // Outside a match, a disconnect or standing up frees the seat at once.
                    if (!here || !SitsHere(s.Client)) { Free(i); Publish(); }
                    continue;
                }
                // On the first tick away the turn clock stops, so no timeout move is made while
                // the player is gone, and Publish drops the turn seat.
                if (!s.Away && !here)
                {
                    s.Away = true;
                    s.AwaySince = now;
                    turnDeadline = -1f;
                    table.ServerBroadcastEvent(DurakWire.EventSeatAway, i, null, null, 0);
                    Publish();
                }
                else if (s.Away && ClientOfUser(s.UserId) is ulong back)
                {
                    s.Client = back;
                    s.Away = false;
                    table.ServerBroadcastEvent(DurakWire.EventSeatBack, i, null, null, 0);
                    // The returning player gets a full TurnSeconds again.
                    RenewClock();
                    Publish();
                    SendHand(i);
                }
                else if (s.Away && now - s.AwaySince >= DurakTable.HoldSeconds)
                {
                    // The hold ran out: a Leave is committed with finish Disconnected, which ends
                    // the match.
                    Commit(i, DurakCommand.Leave(), DurakEngine.Apply(state, i, DurakCommand.Leave()), DurakTableFinish.Disconnected);
                    Free(i);
                    Publish();
                    // The phase is now Ended, so the rest of the loop and the timeout check are
                    // skipped.
                    return;
                }
            }
            // The timeout fires only while a clock runs; -1 marks that it is stopped.
            if (phase == DurakTablePhase.Playing && turnDeadline >= 0f && now >= turnDeadline) Timeout();
        }

        public void OnDespawn()
        {
            Debug.Log("[Durak] table " + table.name + ": despawned in phase " + phase);
        }

        // ---------------------------------------------------------------- match

        private void StartMatch()
        {
            // The seed comes from the first 8 bytes of a fresh Guid. It is stored in the log and
            // written to the debug log, so the deal can be rebuilt.
            long seed = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            state = DurakEngine.NewMatch(seed);
            log = new MatchLog(seed);
            matchNumber++;
            phase = DurakTablePhase.Playing;
            finish = DurakTableFinish.None;
            for (int i = 0; i < DurakState.PlayerCount; i++)
            {
                // Ready is cleared so that a rematch needs both players to press it again.
                seats[i].Ready = false;
                players[i] = seats[i].UserId;
                gate.ResetSeat(i);
            }
            // The clock is started before Publish so the first public state already carries the
            // turn seat and its end time.
            RenewClock();
            Debug.Log("[Durak] table " + table.name + ": match " + matchNumber + " started, seed " + seed);
            table.ServerBroadcastEvent(DurakWire.EventMatchStarted, state.Attacker, null, null, 0);
            Publish();
            SendHands();
        }

        /// <summary>The decision seat ran out of time: the engine's timeout move is made for it.</summary>
        private void Timeout()
        {
            int seat = DurakEngine.DecisionSeat(state);
            var command = DurakEngine.TimeoutCommand(state);
            var result = command != null ? DurakEngine.Apply(state, seat, command) : null;
            // With no timeout move, or one the engine refuses, the clock just stops. No further
            // timeout is tried until something renews it.
            if (result == null || !result.Ok)
            {
                turnDeadline = -1f;
                return;
            }
            table.ServerBroadcastEvent(DurakWire.EventTurnTimeout, seat, command.Card, DurakCommand.ToWireName(command.Type), 0);
            Commit(seat, command, result, DurakTableFinish.None);
        }

        /// <summary>An applied command: logged, its events sent, and the match goes on or ends.</summary>
        private void Commit(int seat, DurakCommand command, ApplyResult result, DurakTableFinish finishAs)
        {
            state = result.NewState;
            log.Append(seat, command);
            foreach (var e in result.Events) table.ServerBroadcastEvent(WireName(e.Type), e.Seat, e.Card, e.Target, e.Count);
            if (state.Phase == DurakPhase.Finished)
            {
                // A finish the caller gives wins over the engine's reason. For example, OnLeave
                // passes Left, and Tick passes Disconnected after the hold.
                End(finishAs != DurakTableFinish.None ? finishAs : FinishOf(state.FinishReason));
                return;
            }
            // Every applied move gives the next decision a full TurnSeconds.
            RenewClock();
            Publish();
            SendHands();
        }

        private void End(DurakTableFinish how)
        {
            phase = DurakTablePhase.Ended;
            finish = how;
            turnDeadline = -1f;
            Publish();
            SendHands();
            // Seat0Won gives 0 and Seat1Won gives 1. Any other result gives -1, which is reported
            // as "draw" with no winner.
            int winner = state.Result == DurakResult.Seat0Won ? 0 : state.Result == DurakResult.Seat1Won ? 1 : -1;
            var request = new MatchRequest
            {
                RequestId = Guid.NewGuid().ToString("N"),
                HomeId = DurakTable.ServerHomeIdOf?.Invoke(),
                Outcome = winner >= 0 ? "win" : "draw",
                WinnerUserId = winner >= 0 ? players[winner] : null,
                Seed = log.Seed,
                LogHash = LogHash(log),
            };
            foreach (var p in players) if (p != null) request.Players.Add(p);
            Debug.Log("[Durak] table " + table.name + ": match " + matchNumber + " over, " + state.Result + " (" + how + ")");
            // Captured so that Recorded can tell whether a rematch has started since this match
            // ended.
            uint number = matchNumber;
            // The players hear whether the result was saved ("result_recorded": seat 1 saved, with the match id or
            // "dev"; seat 0 not saved, with the error).
            void Recorded(bool ok, string text)
            {
                // The result is announced only while the table is still spawned and this is still
                // the current match.
                if (table != null && table.IsSpawned && number == matchNumber)
                    table.ServerBroadcastEvent(DurakWire.EventResultRecorded, ok ? 1 : 0, text, null, 0);
            }
            // Without a ServerBoot the result counts as saved, with the text "dev".
            if (ServerBoot.Instance != null) ServerBoot.Instance.ReportMatch(request, Recorded);
            else Recorded(true, "dev");
        }

        private void RenewClock()
        {
            // A local deadline for Tick and a network-time end for clients, both TurnSeconds
            // ahead.
            turnDeadline = Time.unscaledTime + DurakTable.TurnSeconds;
            turnEndsAt = table.ServerNow + DurakTable.TurnSeconds;
        }

        // ---------------------------------------------------------------- seats

        private int SeatOf(ulong client)
        {
            for (int i = 0; i < DurakState.PlayerCount; i++) if (seats[i].Taken && seats[i].Client == client) return i;
            return -1;
        }

        private int FreeSeat(int wanted)
        {
            // The wanted seat is used only if it is 0 or 1 and free; otherwise the first free seat
            // is taken, or -1 when both are taken.
            if ((wanted == 0 || wanted == 1) && !seats[wanted].Taken) return wanted;
            return !seats[0].Taken ? 0 : !seats[1].Taken ? 1 : -1;
        }

        private void Free(int seat)
        {
            seats[seat] = new Seat();
            gate.ResetSeat(seat);
            // The phase goes back to Lobby only when both seats are empty. A single player left
            // after a match keeps the table in Ended.
            if (!seats[0].Taken && !seats[1].Taken) phase = DurakTablePhase.Lobby;
        }

        /// <summary>The client's avatar sits on one of this table's seats.</summary>
        private bool SitsHere(ulong client)
        {
            // The first spawned avatar owned by the client decides the answer.
            foreach (var avatar in PlayerAvatar.All)
                if (avatar != null && avatar.IsSpawned && avatar.OwnerClientId == client)
                    return avatar.IsSeated && DurakTable.ForSeat(SeatAnchor.Find(avatar.SeatId.Value)) == table;
            return false;
        }

        private static ulong? ClientOfUser(string userId)
        {
            if (userId == null) return null;
            foreach (var avatar in PlayerAvatar.All)
                if (avatar != null && avatar.IsSpawned && DurakTable.ServerUserIdOf?.Invoke(avatar.OwnerClientId) == userId) return avatar.OwnerClientId;
            return null;
        }

        // ---------------------------------------------------------------- what the players see

        private void Publish()
        {
            var s = DurakPublicState.Empty();
            s.Phase = (byte)phase;
            s.MatchNumber = matchNumber;
            s.Seat0Taken = seats[0].Taken; s.Seat0Client = seats[0].Client; s.Seat0Ready = seats[0].Ready; s.Seat0Away = seats[0].Away;
            s.Seat1Taken = seats[1].Taken; s.Seat1Client = seats[1].Client; s.Seat1Ready = seats[1].Ready; s.Seat1Away = seats[1].Away;
            // In the lobby only the seats are shown, and the last match's cards stay hidden.
            if (state != null && phase != DurakTablePhase.Lobby)
            {
                // Seat 0's view is used only for fields both players may see: trump, counts,
                // attacker and the cards on the table.
                var view = PlayerView.Create(state, 0);
                s.Revision = state.Revision;
                // The trump card can be null, and it is sent as an empty string.
                s.TrumpCard = new FixedString32Bytes(view.TrumpCard ?? string.Empty);
                s.TrumpSuit = new FixedString32Bytes(view.TrumpSuit);
                s.StockCount = (byte)view.StockCount;
                s.DiscardCount = (byte)view.DiscardCount;
                s.Hand0Count = (byte)state.HandCount(0);
                s.Hand1Count = (byte)state.HandCount(1);
                s.Attacker = (sbyte)view.Attacker;
                s.Taking = view.Taking;
                s.BoutLimit = (byte)view.BoutLimit;
                var pairs = new List<DurakPairText>();
                foreach (var p in view.Table) pairs.Add(new DurakPairText { Attack = p.Attack, Defense = p.Defense ?? string.Empty });
                // The attack and defence pairs are formatted into one text by DurakWire, with an
                // empty string for an undefended attack, then converted by FixedStrings.To64.
                s.Table = FixedStrings.To64(DurakWire.FormatPairs(pairs));
                s.Result = (byte)ResultOf(state.Result);
                s.Finish = (byte)finish;
                // The turn seat and its end time are filled in only while a match runs with a live
                // clock.
                if (phase == DurakTablePhase.Playing && turnDeadline >= 0f)
                {
                    s.TurnSeat = (sbyte)DurakEngine.DecisionSeat(state);
                    s.TurnEndsAt = turnEndsAt;
                }
            }
            table.ServerSetState(s);
        }

        private void SendHands()
        {
            // Away seats get no hand here. Tick sends one when their player comes back.
            for (int i = 0; i < DurakState.PlayerCount; i++) if (seats[i].Taken && !seats[i].Away) SendHand(i);
        }

        private void SendHand(int seat)
        {
            // In the lobby there is no hand: the last match's belongs to those who played it.
            if (state == null || phase == DurakTablePhase.Lobby) return;
            var view = PlayerView.Create(state, seat);
            // The hand and allowed actions go only to the seat's own client, tagged with the match
            // number and revision.
            table.ServerSendPrivateHand(seats[seat].Client, matchNumber, state.Revision, seat, DurakWire.JoinCards(view.Hand), AllowedText(view.Allowed));
        }

        // ---------------------------------------------------------------- wire mapping

        /// <summary>A client's command in wire form; empty card and target mean none. Null for an unknown type.</summary>
        public static DurakCommand ToCommand(string type, string card, string target)
        {
            if (!DurakCommand.TryParseWireName(type, out var kind)) return null;
            // An empty or null card or target becomes null, which means the command has none.
            return new DurakCommand(kind, string.IsNullOrEmpty(card) ? null : card, string.IsNullOrEmpty(target) ? null : target);
        }

        /// <summary>The engine's allowed actions as DurakWire.AppendAllowed writes them (a defence names its attack).</summary>
        public static string AllowedText(List<AllowedAction> allowed)
        {
            var sb = new StringBuilder();
            // Only the first target of each allowed action is written.
            foreach (var a in allowed) DurakWire.AppendAllowed(sb, DurakCommand.ToWireName(a.Type), a.Cards, a.Targets.Count > 0 ? a.Targets[0] : null);
            return sb.ToString();
        }

        public static string WireName(DurakEventType type)
        {
            switch (type)
            {
                case DurakEventType.Attacked: return DurakWire.EventAttacked;
                case DurakEventType.Defended: return DurakWire.EventDefended;
                case DurakEventType.ThrownIn: return DurakWire.EventThrownIn;
                case DurakEventType.TakeDeclared: return DurakWire.EventTakeDeclared;
                case DurakEventType.BoutTaken: return DurakWire.EventBoutTaken;
                case DurakEventType.BoutDiscarded: return DurakWire.EventBoutDiscarded;
                case DurakEventType.CardsDrawn: return DurakWire.EventCardsDrawn;
                case DurakEventType.RolesChanged: return DurakWire.EventRolesChanged;
                case DurakEventType.PlayerLeft: return DurakWire.EventPlayerLeft;
                // Any other event type is sent as a finished match.
                default: return DurakWire.EventMatchFinished;
            }
        }

        public static DurakTableResult ResultOf(DurakResult result)
        {
            switch (result)
            {
                case DurakResult.Seat0Won: return DurakTableResult.Seat0Won;
                case DurakResult.Seat1Won: return DurakTableResult.Seat1Won;
                case DurakResult.Draw: return DurakTableResult.Draw;
                default: return DurakTableResult.None;
            }
        }

        public static DurakTableFinish FinishOf(DurakFinishReason reason)
        {
            switch (reason)
            {
                case DurakFinishReason.OutOfCards: return DurakTableFinish.OutOfCards;
                case DurakFinishReason.Leave: return DurakTableFinish.Left;
                case DurakFinishReason.ConnectionLost: return DurakTableFinish.Disconnected;
                default: return DurakTableFinish.Aborted;
            }
        }

        /// <summary>The match log in MatchLog.TryParse's format: "seed=N", then a line "seat command" per move.</summary>
        public static string LogText(MatchLog log)
        {
            // The invariant culture keeps the seed text the same on every server locale, and so
            // keeps the hash stable. "first=" is added only when FirstAttacker is 0 or more.
            var sb = new StringBuilder("seed=").Append(log.Seed.ToString(CultureInfo.InvariantCulture));
            if (log.FirstAttacker >= 0) sb.Append(" first=").Append(log.FirstAttacker);
            // Each move goes on its own line, separated by '\n', as the seat followed by the
            // command's text.
            foreach (var entry in log.Entries) sb.Append('\n').Append(entry.Seat).Append(' ').Append(entry.Command);
            return sb.ToString();
        }

        public static string LogHash(MatchLog log)
        {
            // The hash is SHA-256 of the log text's UTF-8 bytes, as 64 lowercase hex characters.
            using (var sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(LogText(log)))).ToLowerInvariant();
        }
    }
}
