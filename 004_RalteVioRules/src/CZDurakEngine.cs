/*
 * Runs a two-seat Durak match over DurakState. A match is dealt from a seeded shuffle, and each
 * player command then goes through Apply as a DurakCommand, which can be parsed from or written to
 * wire text. Apply runs Validate against the untouched state and, only if that passes, clones the
 * state and runs Execute on the clone. Execute may cascade into CheckAutoClose, EndBout, DrawUpTo,
 * CheckGameEnd and Finish, appending DurakEvent records as it goes. DecisionSeat, TimeoutCommand
 * and AllowedActions only read a state and follow the same rules Validate enforces, so a client
 * can offer just the moves Apply would accept.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace RalteVio.Rules
{
    /// <summary>Command type tag.</summary>
    public enum DurakCommandType
    {
        Attack,
        ThrowIn,
        Defend,
        Take,
        Done,
        Leave
    }

    /// <summary>
    /// A Durak command. Card and target are text ids (e.g. "7S", "9H"), matching the wire format.
    /// For non-defense commands target is null.
    /// </summary>
    public sealed class DurakCommand
    {
        /// <summary>
        /// The card and target are kept as raw text, unchecked here. Apply's validation is where
        /// they are parsed and rejected as illegal_card or invalid_command.
        /// </summary>
        private readonly DurakCommandType _type;
        private readonly string _card;
        private readonly string _target;

        public DurakCommand(DurakCommandType type, string card, string target)
        {
            _type = type;
            _card = card;
            _target = target;
        }

        public DurakCommandType Type
        {
            get { return _type; }
        }

        public string Card
        {
            get { return _card; }
        }

        public string Target
        {
            get { return _target; }
        }

        public static DurakCommand Attack(string card)
        {
            return new DurakCommand(DurakCommandType.Attack, card, null);
        }

        public static DurakCommand ThrowIn(string card)
        {
            return new DurakCommand(DurakCommandType.ThrowIn, card, null);
        }

        public static DurakCommand Defend(string card, string target)
        {
            return new DurakCommand(DurakCommandType.Defend, card, target);
        }

        public static DurakCommand Take()
        {
            return new DurakCommand(DurakCommandType.Take, null, null);
        }

        public static DurakCommand Done()
        {
            return new DurakCommand(DurakCommandType.Done, null, null);
        }

        public static DurakCommand Leave()
        {
            return new DurakCommand(DurakCommandType.Leave, null, null);
        }

        public static string ToWireName(DurakCommandType type)
        {
            switch (type)
            {
                case DurakCommandType.Attack: return "attack";
                case DurakCommandType.ThrowIn: return "throw_in";
                case DurakCommandType.Defend: return "defend";
                case DurakCommandType.Take: return "take";
                case DurakCommandType.Done: return "done";
                case DurakCommandType.Leave: return "leave";
                default: return "unknown";
            }
        }

        public static bool TryParseWireName(string name, out DurakCommandType type)
        {
            switch (name)
            {
                case "attack": type = DurakCommandType.Attack; return true;
                case "throw_in": type = DurakCommandType.ThrowIn; return true;
                case "defend": type = DurakCommandType.Defend; return true;
                case "take": type = DurakCommandType.Take; return true;
                case "done": type = DurakCommandType.Done; return true;
                case "leave": type = DurakCommandType.Leave; return true;
                // An unknown verb sets the out value to Leave but returns false, so callers must
                // check the result before using type.
                default: type = DurakCommandType.Leave; return false;
            }
        }

        /// <summary>
        /// Serialize to wire text. Commands with null card/target fields produce just the verb.
        /// Defend with target produces "defend card target", otherwise "defend card".
        /// </summary>
        public override string ToString()
        {
            // Example: Defend("7S", "9H") gives "defend 7S 9H", Take() gives "take", and
            // Attack("6C") gives "attack 6C".
            string s = ToWireName(_type);
            if (_card != null || _target != null)
            {
                // When only the target is set, the card slot is written as "-" so the target stays
                // the third token. An empty card string is also written as "-".
                s += " " + (string.IsNullOrEmpty(_card) ? "-" : _card);
            }
            if (_target != null)
            {
                s += " " + (_target.Length == 0 ? "-" : _target);
            }
            return s;
        }

        public static bool TryParse(string text, out DurakCommand command)
        {
            command = null;
            if (text == null)
            {
                return false;
            }
            // Only spaces separate tokens, and runs of spaces collapse because empty entries are
            // removed. An empty or all-space string yields zero parts and is rejected, as is
            // anything with more than three tokens.
            string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 1 || parts.Length > 3)
            {
                return false;
            }
            DurakCommandType type;
            if (!TryParseWireName(parts[0], out type))
            {
                return false;
            }
            // A "-" token turns back into null, so ToString output parses back to the same
            // command, except that an empty-string card or target comes back as null.
            string card = parts.Length > 1 ? (parts[1] == "-" ? null : parts[1]) : null;
            string target = parts.Length > 2 ? (parts[2] == "-" ? null : parts[2]) : null;
            command = new DurakCommand(type, card, target);
            return true;
        }
    }

    /// <summary>Result of applying a command to a state.</summary>
    public sealed class ApplyResult
    {
        private readonly bool _ok;
        private readonly string _reason;
        private readonly DurakState _newState;
        private readonly List<DurakEvent> _events;

        private ApplyResult(bool ok, string reason, DurakState newState, List<DurakEvent> events)
        {
            _ok = ok;
            _reason = reason;
            _newState = newState;
            _events = events;
        }

        public bool Ok
        {
            get { return _ok; }
        }

        public string Reason
        {
            get { return _reason; }
        }

        public DurakState NewState
        {
            get { return _newState; }
        }

        public List<DurakEvent> Events
        {
            get { return _events; }
        }

        internal static ApplyResult Success(DurakState newState, List<DurakEvent> events)
        {
            return new ApplyResult(true, null, newState, events);
        }

        internal static ApplyResult Rejected(DurakState unchangedState, string reason)
        {
            // A rejection hands back the very state instance passed to Apply, plus an empty event
            // list, so callers can iterate Events without a null check.
            return new ApplyResult(false, reason, unchangedState, new List<DurakEvent>());
        }
    }

    /// <summary>Allowed action groups a seat may submit, with candidate card/target ids.</summary>
    public sealed class AllowedAction
    {
        private readonly DurakCommandType _type;
        private readonly List<string> _cards;
        private readonly List<string> _targets;

        public AllowedAction(DurakCommandType type, List<string> cards, List<string> targets)
        {
            _type = type;
            // Null lists become empty ones, so Cards and Targets can be enumerated without checks
            // and ToString prints "[]".
            _cards = cards ?? new List<string>();
            _targets = targets ?? new List<string>();
        }

        public DurakCommandType Type
        {
            get { return _type; }
        }

        public List<string> Cards
        {
            get { return _cards; }
        }

        public List<string> Targets
        {
            get { return _targets; }
        }

        public override string ToString()
        {
            // Example: a defend group with cards 9S and AH against 7S prints "defend[9S,AH][7S]",
            // and a take group prints "take[][]".
            StringBuilder sb = new StringBuilder();
            sb.Append(DurakCommand.ToWireName(_type));
            sb.Append('[');
            sb.Append(string.Join(",", _cards.ToArray()));
            sb.Append(']');
            sb.Append('[');
            sb.Append(string.Join(",", _targets.ToArray()));
            sb.Append(']');
            return sb.ToString();
        }
    }

    /// <summary>
    /// The Durak rules engine. All operations are deterministic and side-effect free on
    /// the input state (Apply clones before mutating).
    /// </summary>
    public static class DurakEngine
    {
        public const int TurnSeconds = 45;

        /// <summary>Deal a new match deterministically from the seed.</summary>
        public static DurakState NewMatch(long seed)
        {
            return NewMatch(seed, -1);
        }

        /// <summary>
        /// Fresh match with an explicit first attacker: firstAttacker 0 or 1 makes that
        /// seat the initial Attacker; any other value keeps the dealt rule (lowest trump
        /// card, a random seat when neither holds a trump).
        /// </summary>
        public static DurakState NewMatch(long seed, int firstAttacker)
        {
            // One generator feeds the shuffle and then, only if neither hand holds a trump, the
            // first-attacker pick, so the seed alone fixes both.
            DeterministicRng rng = new DeterministicRng(seed);
            List<Card> deck = Deck.CreateShuffled(rng);
            DurakState state = Deal(deck, rng);
            if (firstAttacker == 0 || firstAttacker == 1)
            {
                // The override runs after Deal and changes only Attacker, so hands, stock and
                // trump still come from the seed.
                state.Attacker = firstAttacker;
            }
            return state;
        }

        /// <summary>Deal a fresh match using a caller-provided deck order (tests).</summary>
        public static DurakState NewMatchFromDeck(IList<Card> deckOrder, long seed)
        {
            if (!Deck.IsFullDeck(deckOrder))
            {
                throw new ArgumentException("deckOrder must contain 36 unique cards");
            }
            // Here the generator is used only for the no-trump first-attacker pick, since the deck
            // order is supplied.
            DeterministicRng rng = new DeterministicRng(seed);
            List<Card> deck = new List<Card>(deckOrder);
            return Deal(deck, rng);
        }

        private static DurakState Deal(List<Card> deck, DeterministicRng rng)
        {
            DurakState state = new DurakState();
            int index = 0;
            // Cards go round-robin: deck[0] to seat 0, deck[1] to seat 1, deck[2] to seat 0, and
            // so on.
            for (int round = 0; round < DurakState.HandSize; round++)
            {
                for (int seat = 0; seat < DurakState.PlayerCount; seat++)
                {
                    state.HandList(seat).Add(deck[index]);
                    index++;
                }
            }
            // Trump card = next card after the dealt cards.
            Card trumpCard = deck[index];
            index++;
            // Stock in draw order: remaining deck in deal order, then the trump card last.
            for (int i = index; i < deck.Count; i++)
            {
                state.StockList.Add(deck[i]);
            }
            // The trump card is appended after the rest of the stock. DrawUpTo takes from the
            // front, so the trump card is the last card anyone draws.
            state.StockList.Add(trumpCard);
            state.TrumpCard = trumpCard;

            state.SortHand(0);
            state.SortHand(1);

            // Initial attacker: lowest trump; with no trumps, a deterministic random seat.
            int first = FindLowestTrumpHolder(state);
            if (first < 0)
            {
                // NextInt(2) yields 0 or 1, a valid seat.
                first = rng.NextInt(2);
            }
            state.Attacker = first;

            // These fields are set explicitly so a dealt state starts with no bout open, no take
            // pending and revision 0.
            state.Taking = false;
            state.BoutLimit = 0;
            state.Revision = 0;
            state.Phase = DurakPhase.Playing;
            state.Result = DurakResult.None;
            state.FinishReason = DurakFinishReason.None;
            return state;
        }

        /// <summary>Seat of the lowest trump in hand (6 &lt; 7 ... &lt; A), or -1 if neither holds one.</summary>
        public static int FindLowestTrumpHolder(DurakState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            Suit trump = state.TrumpSuit;
            int best = -1;
            int bestRank = int.MaxValue;
            for (int seat = 0; seat < DurakState.PlayerCount; seat++)
            {
                IReadOnlyList<Card> hand = state.GetHand(seat);
                for (int i = 0; i < hand.Count; i++)
                {
                    Card c = hand[i];
                    // Ranks compare by numeric value, so a trump 7 beats a trump 9 for first
                    // attack. Each card is unique, so two seats can't tie.
                    if (c.Suit == trump && (int)c.Rank < bestRank)
                    {
                        bestRank = (int)c.Rank;
                        best = seat;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The seat with initiative (who may submit an action now), or -1 when the match
        /// is over. The attacker acts on an empty table, after a take was declared, or
        /// once every attack is beaten; otherwise the defender must answer.
        /// </summary>
        public static int DecisionSeat(DurakState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            if (state.Phase != DurakPhase.Playing)
            {
                return -1;
            }
            // Example: one unbeaten attack on the table with no take declared sends the decision
            // to the defender. Once it is beaten, or once a take is declared, the attacker decides
            // again.
            if (state.TableCount == 0 || state.Taking || state.UnbeatenCount == 0)
            {
                return state.Attacker;
            }
            return state.Defender;
        }

        /// <summary>
        /// The action the authority applies when the decision seat's turn times out:
        /// the defender takes, the attacker ends a bout with cards on the table with Done,
        /// and on an empty table the attacker attacks with its lowest card. Deterministic,
        /// with no RNG. Returns null when there is no decision seat.
        /// </summary>
        public static DurakCommand TimeoutCommand(DurakState state)
        {
            int seat = DecisionSeat(state);
            if (seat < 0)
            {
                return null;
            }
            // The extra comparison with Attacker keeps the Take branch from firing if the defender
            // seat and the attacker seat were ever the same.
            if (seat == state.Defender && seat != state.Attacker)
            {
                return DurakCommand.Take();
            }
            // The attacker only holds the decision with cards on the table when a take is pending
            // or all attacks are beaten, which is exactly when Validate accepts Done.
            if (state.TableCount > 0)
            {
                return DurakCommand.Done();
            }
            // Attacker with an empty table: attack with the lowest non-trump card, or the
            // lowest trump when only trumps are held.
            IReadOnlyList<Card> hand = state.GetHand(seat);
            Suit trump = state.TrumpSuit;
            bool found = false;
            Card best = default(Card);
            // Two passes: non-trump cards first (any rank), then trumps if nothing else
            // remains. Ties on rank go to the lower index, which keeps the choice canonical.
            for (int pass = 0; pass < 2 && !found; pass++)
            {
                bool wantTrump = pass == 1;
                for (int i = 0; i < hand.Count; i++)
                {
                    Card c = hand[i];
                    if ((c.Suit == trump) != wantTrump)
                    {
                        continue;
                    }
                    // The lowest rank wins within a pass, and an equal rank goes to the lower
                    // Index. For a hand of 9S and 9C with no trump among them, the choice depends
                    // on suit order, not on hand order.
                    if (!found || (int)c.Rank < (int)best.Rank
                               || (c.Rank == best.Rank && c.Index < best.Index))
                    {
                        best = c;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                // Empty hand: forfeit.
                return DurakCommand.Leave();
            }
            return DurakCommand.Attack(best.Id);
        }

        /// <summary>
        /// The attack cap for the current bout: while cards are on the table, the limit
        /// frozen when the bout opened; with an empty table, min(6, defender hand size).
        /// </summary>
        public static int EffectiveBoutLimit(DurakState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            // Once a bout is open, the limit stays at the value stored by the opening attack, even
            // though the defender's hand size changes as it defends.
            if (state.TableCount > 0)
            {
                return state.BoutLimit;
            }
            // Example: a defender holding 4 cards gives 4, and one holding more than MaxBoutCards
            // gives MaxBoutCards. A defender with no cards gives 0, which blocks an attack.
            return Math.Min(DurakState.MaxBoutCards, state.HandCount(state.Defender));
        }

        /// <summary>Apply a command by a seat. Returns a new state (input untouched) or a rejection.</summary>
        public static ApplyResult Apply(DurakState state, int seat, DurakCommand command)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            // A null command or a seat other than 0 or 1 is reported as invalid_command rather
            // than thrown, so bad client input doesn't raise exceptions.
            if (command == null || (seat != 0 && seat != 1))
            {
                return ApplyResult.Rejected(state, "invalid_command");
            }
            if (state.Phase != DurakPhase.Playing)
            {
                return ApplyResult.Rejected(state, "game_over");
            }

            Card card;
            int targetIndex;
            // Validate works on the original state. It also hands back the parsed card and, for
            // Defend, the table index, so Execute doesn't parse again.
            string reason = Validate(state, seat, command, out card, out targetIndex);
            if (reason != null)
            {
                return ApplyResult.Rejected(state, reason);
            }

            // Only the clone is mutated, which keeps the input state valid for callers that hold
            // it, including the rejection path.
            DurakState next = state.Clone();
            List<DurakEvent> events = new List<DurakEvent>();
            Execute(next, seat, command.Type, card, targetIndex, events);
            // Each accepted command raises Revision by exactly one from the input. Rejected
            // commands leave it unchanged.
            next.Revision = state.Revision + 1;
            return ApplyResult.Success(next, events);
        }

        private static string Validate(DurakState s, int seat, DurakCommand cmd,
                                       out Card card, out int targetIndex)
        {
            card = default(Card);
            targetIndex = -1;
            // The order of checks within each case decides which reason is reported. For example,
            // an attack from the wrong seat reports not_your_turn even if the card is also bad.
            switch (cmd.Type)
            {
                case DurakCommandType.Attack:
                {
                    if (seat != s.Attacker)
                    {
                        return "not_your_turn";
                    }
                    if (s.TableCount > 0)
                    {
                        return "invalid_command";
                    }
                    string rr = ResolveHandCard(s, seat, cmd.Card, out card);
                    if (rr != null)
                    {
                        return rr;
                    }
                    // With an empty table this is min(MaxBoutCards, defender hand size), so an
                    // attack is refused only when the defender holds no cards.
                    if (EffectiveBoutLimit(s) < 1)
                    {
                        return "limit_reached";
                    }
                    return null;
                }
                case DurakCommandType.ThrowIn:
                {
                    if (seat != s.Attacker)
                    {
                        return "not_your_turn";
                    }
                    if (s.TableCount == 0)
                    {
                        return "invalid_command";
                    }
                    string rr = ResolveHandCard(s, seat, cmd.Card, out card);
                    if (rr != null)
                    {
                        return rr;
                    }
                    // TableCount counts pairs, so the limit caps attacking cards, not the defense
                    // cards laid on them.
                    if (s.TableCount >= s.BoutLimit)
                    {
                        return "limit_reached";
                    }
                    // A throw-in must match the rank of some attack or of some card already used
                    // to beat one.
                    if (!RankOnTable(s, card.Rank))
                    {
                        return "rank_not_on_table";
                    }
                    return null;
                }
                case DurakCommandType.Defend:
                {
                    if (seat != s.Defender)
                    {
                        return "not_your_turn";
                    }
                    if (s.Taking)
                    {
                        return "already_taking";
                    }
                    if (s.UnbeatenCount == 0)
                    {
                        return "no_unbeaten_cards";
                    }
                    string rr = ResolveHandCard(s, seat, cmd.Card, out card);
                    if (rr != null)
                    {
                        return rr;
                    }
                    Card target;
                    // The target is parsed only after the defending card has been checked, so a
                    // bad target id after a good card reports invalid_command.
                    if (!Card.TryParse(cmd.Target, out target))
                    {
                        return "invalid_command";
                    }
                    targetIndex = FindAttackIndex(s, target);
                    if (targetIndex < 0)
                    {
                        return "invalid_command";
                    }
                    // The target must name an attack card that is still open. A card already
                    // beaten is refused, even when the new card would also beat it.
                    if (s.Table[targetIndex].IsBeaten)
                    {
                        return "target_already_beaten";
                    }
                    // The check is made against the parsed target, which equals the table's attack
                    // card because FindAttackIndex matched on equality.
                    if (!card.Beats(target, s.TrumpSuit))
                    {
                        return "cannot_beat";
                    }
                    return null;
                }
                case DurakCommandType.Take:
                {
                    if (seat != s.Defender)
                    {
                        return "not_your_turn";
                    }
                    if (s.Taking)
                    {
                        return "already_taking";
                    }
                    // A take needs at least one unbeaten attack. With everything beaten, the bout
                    // can only end through the attacker's Done.
                    if (s.UnbeatenCount == 0)
                    {
                        return "no_unbeaten_cards";
                    }
                    return null;
                }
                case DurakCommandType.Done:
                {
                    if (seat != s.Attacker)
                    {
                        return "not_your_turn";
                    }
                    if (s.TableCount == 0)
                    {
                        return "invalid_command";
                    }
                    // Done is allowed after a declared take even with unbeaten attacks. Without a
                    // take, every attack must be beaten first.
                    if (!s.Taking && s.UnbeatenCount > 0)
                    {
                        return "not_all_beaten";
                    }
                    return null;
                }
                case DurakCommandType.Leave:
                    // Leave needs no further check, so either seat can leave at any point while
                    // the match is playing.
                    return null;
                default:
                    return "invalid_command";
            }
        }

        private static string ResolveHandCard(DurakState s, int seat, string cardId, out Card card)
        {
            if (!Card.TryParse(cardId, out card))
            {
                return "illegal_card";
            }
            if (!s.HandContains(seat, card))
            {
                return "card_not_in_hand";
            }
            return null;
        }

        /// <summary>
        /// Example: a table holding 7S beaten by 9S allows any 7 or 9. The Defense field is read
        /// only for beaten pairs, since an unbeaten pair holds an invalid default card there.
        /// </summary>
        private static bool RankOnTable(DurakState s, Rank rank)
        {
            IReadOnlyList<TablePair> table = s.Table;
            for (int i = 0; i < table.Count; i++)
            {
                TablePair p = table[i];
                if (p.Attack.Rank == rank)
                {
                    return true;
                }
                if (p.IsBeaten && p.Defense.Rank == rank)
                {
                    return true;
                }
            }
            return false;
        }

        private static int FindAttackIndex(DurakState s, Card attack)
        {
            IReadOnlyList<TablePair> table = s.Table;
            for (int i = 0; i < table.Count; i++)
            {
                // The first match is returned. Cards in a match are unique, so one attack card
                // can't appear twice.
                if (table[i].Attack == attack)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void Execute(DurakState s, int seat, DurakCommandType type,
                                    Card card, int targetIndex, List<DurakEvent> events)
        {
            switch (type)
            {
                case DurakCommandType.Attack:
                {
                    // Bout limit = min(6, defender hand size at the moment the bout is opened).
                    s.BoutLimit = Math.Min(DurakState.MaxBoutCards, s.HandCount(s.Defender));
                    // Validate has confirmed the card is in this hand, so Remove takes it out. The
                    // limit above is computed from the defender's hand, which this removal doesn't
                    // touch.
                    s.HandList(seat).Remove(card);
                    s.TableList.Add(new TablePair(card));
                    events.Add(new DurakEvent(DurakEventType.Attacked, seat, card.Id, null, 0));
                    CheckAutoClose(s, events);
                    return;
                }
                case DurakCommandType.ThrowIn:
                {
                    s.HandList(seat).Remove(card);
                    s.TableList.Add(new TablePair(card));
                    events.Add(new DurakEvent(DurakEventType.ThrownIn, seat, card.Id, null, 0));
                    CheckAutoClose(s, events);
                    return;
                }
                case DurakCommandType.Defend:
                {
                    // The attack card is read before the pair is replaced. Writing the new pair at
                    // the same index keeps the table's order intact.
                    Card attack = s.TableList[targetIndex].Attack;
                    s.HandList(seat).Remove(card);
                    s.TableList[targetIndex] = new TablePair(attack, card);
                    events.Add(new DurakEvent(DurakEventType.Defended, seat, card.Id, attack.Id, 0));
                    CheckAutoClose(s, events);
                    return;
                }
                case DurakCommandType.Take:
                {
                    // Declaring a take only sets the flag, and the cards stay on the table. The
                    // attacker can still throw in, since the ThrowIn checks don't look at Taking,
                    // and the cards move to the defender when Done or an auto-close runs.
                    s.Taking = true;
                    events.Add(new DurakEvent(DurakEventType.TakeDeclared, seat, null, null, 0));
                    CheckAutoClose(s, events);
                    return;
                }
                case DurakCommandType.Done:
                {
                    // Done ends the bout as a take when one was declared, and as a discard
                    // otherwise.
                    EndBout(s, s.Taking, events);
                    return;
                }
                case DurakCommandType.Leave:
                {
                    events.Add(new DurakEvent(DurakEventType.PlayerLeft, seat, null, null, 0));
                    // The leaving seat loses and the other seat wins, with no draw possible.
                    Finish(s, seat == 0 ? DurakResult.Seat1Won : DurakResult.Seat0Won,
                           DurakFinishReason.Leave, events);
                    return;
                }
            }
        }

        /// <summary>
        /// Automatic bout close once the stock is empty and the attacker has no cards left:
        /// the defender takes when a take was declared, otherwise the table is discarded
        /// once every attack is beaten.
        /// </summary>
        private static void CheckAutoClose(DurakState s, List<DurakEvent> events)
        {
            // Finish may already have run in this Execute, so a finished state is left alone.
            if (s.Phase != DurakPhase.Playing)
            {
                return;
            }
            if (s.StockCount > 0 || s.TableCount == 0)
            {
                return;
            }
            // The bout closes on its own only once the stock is empty and the attacker can play no
            // more cards, since no further throw-in or draw could change it.
            if (s.HandCount(s.Attacker) > 0)
            {
                return;
            }
            if (s.Taking)
            {
                EndBout(s, true, events);
                return;
            }
            // With no take and some attack still unbeaten, the defender still has to answer, so
            // nothing closes yet.
            if (s.UnbeatenCount == 0)
            {
                EndBout(s, false, events);
            }
        }

        /// <summary>
        /// Close the bout. taken == true: the defender takes every table card, roles
        /// unchanged. taken == false: the table goes to the discard pile and, while the
        /// match is still running, the defender becomes the attacker. In both cases the
        /// attacker draws first, then the defender.
        /// </summary>
        private static void EndBout(DurakState s, bool taken, List<DurakEvent> events)
        {
            // The roles are captured first because the discard path swaps Attacker below, while
            // both draws and the events must use the roles of the bout that just ended.
            int actualAttacker = s.Attacker;
            int actualDefender = s.Defender;
            List<TablePair> table = s.TableList;
            // The count covers attack and defense cards. Two pairs with one of them beaten give 3.
            int tableCards = 0;
            if (taken)
            {
                List<Card> takerHand = s.HandList(actualDefender);
                for (int i = 0; i < table.Count; i++)
                {
                    takerHand.Add(table[i].Attack);
                    tableCards++;
                    if (table[i].IsBeaten)
                    {
                        takerHand.Add(table[i].Defense);
                        tableCards++;
                    }
                }
                s.SortHand(actualDefender);
                events.Add(new DurakEvent(DurakEventType.BoutTaken, actualDefender, null, null, tableCards));
            }
            else
            {
                List<Card> discard = s.DiscardList;
                for (int i = 0; i < table.Count; i++)
                {
                    discard.Add(table[i].Attack);
                    tableCards++;
                    if (table[i].IsBeaten)
                    {
                        discard.Add(table[i].Defense);
                        tableCards++;
                    }
                }
                events.Add(new DurakEvent(DurakEventType.BoutDiscarded, actualAttacker, null, null, tableCards));
            }
            // Clearing the table, Taking and BoutLimit leaves the state ready for a new bout, so
            // EffectiveBoutLimit again uses the defender's live hand size.
            table.Clear();
            s.Taking = false;
            s.BoutLimit = 0;

            // Draw up to 6: the actual attacker first, then the actual defender.
            DrawUpTo(s, actualAttacker, events);
            // The attacker draws first, so with few cards left in the stock the attacker fills up
            // and the defender may get less or nothing.
            DrawUpTo(s, actualDefender, events);

            // The end check runs after drawing, so it sees the final stock and hands. Roles swap
            // only after a discard and only if the match goes on, so a finished state keeps the
            // last bout's roles.
            CheckGameEnd(s, events);
            if (s.Phase == DurakPhase.Playing && !taken)
            {
                s.Attacker = actualDefender;
                events.Add(new DurakEvent(DurakEventType.RolesChanged, actualDefender, null, null, 0));
            }
        }

        private static void DrawUpTo(DurakState s, int seat, List<DurakEvent> events)
        {
            List<Card> hand = s.HandList(seat);
            List<Card> stock = s.StockList;
            int drawn = 0;
            // Example: a hand of 3 cards with 2 in stock draws both and stops at 5. The loop stops
            // at HandSize or at an empty stock, whichever comes first.
            while (hand.Count < DurakState.HandSize && stock.Count > 0)
            {
                hand.Add(stock[0]);
                stock.RemoveAt(0);
                drawn++;
            }
            // Hands already at HandSize or an empty stock produce no event and no re-sort.
            if (drawn > 0)
            {
                s.SortHand(seat);
                events.Add(new DurakEvent(DurakEventType.CardsDrawn, seat, null, null, drawn));
            }
        }

        /// <summary>
        /// Game end: only after the stock is empty. A player with an empty hand wins;
        /// both players at zero is a draw.
        /// </summary>
        private static void CheckGameEnd(DurakState s, List<DurakEvent> events)
        {
            // While any stock remains, empty hands don't end the match, because the next draw
            // refills them.
            if (s.StockCount > 0)
            {
                return;
            }
            bool p0Empty = s.HandCount(0) == 0;
            bool p1Empty = s.HandCount(1) == 0;
            // Both hands empty at once gives a draw. Otherwise the seat that ran out of cards
            // wins.
            if (p0Empty && p1Empty)
            {
                Finish(s, DurakResult.Draw, DurakFinishReason.OutOfCards, events);
            }
            else if (p0Empty)
            {
                Finish(s, DurakResult.Seat0Won, DurakFinishReason.OutOfCards, events);
            }
            else if (p1Empty)
            {
                Finish(s, DurakResult.Seat1Won, DurakFinishReason.OutOfCards, events);
            }
        }

        private static void Finish(DurakState s, DurakResult result, DurakFinishReason reason,
                                   List<DurakEvent> events)
        {
            s.Phase = DurakPhase.Finished;
            s.Result = result;
            s.FinishReason = reason;
            s.Taking = false;
            // A draw maps to seat -1 in the MatchFinished event.
            int winner = result == DurakResult.Seat0Won ? 0 :
                         (result == DurakResult.Seat1Won ? 1 : -1);
            events.Add(new DurakEvent(DurakEventType.MatchFinished, winner, null, null, 0));
        }

        /// <summary>
        /// Allowed action groups for a seat; each group carries candidate card ids (and
        /// candidate attack ids as targets for defend).
        /// </summary>
        public static List<AllowedAction> AllowedActions(DurakState state, int seat)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            List<AllowedAction> result = new List<AllowedAction>();
            // A bad seat or a finished match yields an empty list, which also leaves out Leave.
            if ((seat != 0 && seat != 1) || state.Phase != DurakPhase.Playing)
            {
                return result;
            }
            IReadOnlyList<Card> hand = state.GetHand(seat);
            IReadOnlyList<TablePair> table = state.Table;

            if (seat == state.Attacker)
            {
                if (table.Count == 0)
                {
                    // Every card may open a bout, subject to the same limit Validate checks.
                    if (hand.Count > 0 && EffectiveBoutLimit(state) >= 1)
                    {
                        List<string> ids = new List<string>(hand.Count);
                        for (int i = 0; i < hand.Count; i++)
                        {
                            ids.Add(hand[i].Id);
                        }
                        result.Add(new AllowedAction(DurakCommandType.Attack, ids, null));
                    }
                }
                else
                {
                    // Throw-ins are offered only below the frozen limit, and only for cards whose
                    // rank RankOnTable finds. The group is omitted when no card qualifies.
                    if (table.Count < state.BoutLimit)
                    {
                        List<string> ids = new List<string>();
                        for (int i = 0; i < hand.Count; i++)
                        {
                            if (RankOnTable(state, hand[i].Rank))
                            {
                                ids.Add(hand[i].Id);
                            }
                        }
                        if (ids.Count > 0)
                        {
                            result.Add(new AllowedAction(DurakCommandType.ThrowIn, ids, null));
                        }
                    }
                    // Done: only after a take or once every attack is beaten.
                    if (state.Taking || state.UnbeatenCount == 0)
                    {
                        result.Add(new AllowedAction(DurakCommandType.Done, null, null));
                    }
                }
            }
            else
            {
                // Defender.
                if (!state.Taking && state.UnbeatenCount > 0)
                {
                    // Each unbeaten attack gets its own Defend group, with that attack as the only
                    // target and every hand card that beats it as candidates.
                    Suit trump = state.TrumpSuit;
                    for (int p = 0; p < table.Count; p++)
                    {
                        if (table[p].IsBeaten)
                        {
                            continue;
                        }
                        Card attack = table[p].Attack;
                        List<string> cards = new List<string>();
                        for (int i = 0; i < hand.Count; i++)
                        {
                            if (hand[i].Beats(attack, trump))
                            {
                                cards.Add(hand[i].Id);
                            }
                        }
                        if (cards.Count > 0)
                        {
                            List<string> targets = new List<string>(1);
                            targets.Add(attack.Id);
                            result.Add(new AllowedAction(DurakCommandType.Defend, cards, targets));
                        }
                    }
                    // Take is offered whenever a defense is still owed, even when no card can beat
                    // any attack.
                    result.Add(new AllowedAction(DurakCommandType.Take, null, null));
                }
            }
            // Leave is always offered while the match is playing, matching Validate's
            // unconditional acceptance.
            result.Add(new AllowedAction(DurakCommandType.Leave, null, null));
            return result;
        }
    }
}
