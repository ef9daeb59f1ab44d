/*
 * Holds a whole two-seat match position: hands, stock, table pairs, discard, trump card, attacker,
 * taking flag, bout limit, revision and outcome. Public members give read-only views and counts,
 * while internal members hand out the live lists so code in the same assembly can change them in
 * place. Clone builds a new instance with its own lists, so adding or removing cards in the copy
 * leaves the original's lists untouched. FromSetup turns text card ids from DurakSetup into a
 * position, derives a bout limit when none is given, and refuses any result that fails
 * CheckInvariant. ToCanonicalString renders every field in a fixed order for comparing positions.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RalteVio.Rules {
    // Authoritative two-player Durak state. Mutated only by DurakEngine.
    // Pure state: no randomness, no wall-clock, no platform dependencies.
    public sealed class DurakState {
        public const int PlayerCount = 2;
        public const int HandSize = 6;
        // Explicit per-bout limit of six attacking cards. A smaller defender
        // hand lowers the limit; it never rises above this cap.
        public const int MaxBoutCards = 6;
        /// <summary>
        /// Indexed by seat, 0 or 1; the array always holds exactly two lists.
        /// </summary>
        private readonly List<Card>[] _hands;
        private readonly List<Card> _stock;
        private readonly List<TablePair> _table;
        private readonly List<Card> _discard;

        internal DurakState() {
            _hands = new[] { new List<Card>(), new List<Card>() };
            _stock = new List<Card>();
            _table = new List<TablePair>();
            _discard = new List<Card>();
            // A fresh state is always Playing with no result or finish reason; FromSetup sets
            // these again explicitly.
            Phase = DurakPhase.Playing;
            Result = DurakResult.None;
            FinishReason = DurakFinishReason.None;
        }

        // The displayed trump card. It can become an ordinary last draw or
        // part of a won bout, so this value is deliberately independent from
        // the current stock end.
        public Card TrumpCard { get; internal set; }

        /// <summary>
        /// Derived from TrumpCard, so the trump suit stays known after that card has left the
        /// stock.
        /// </summary>
        public Suit TrumpSuit { get { return TrumpCard.Suit; } }

        // True only while the original trump card is still the final stock
        // card.  Drawing or winning a bout that contains it clears this.
        public bool TrumpInStock {
            get {
                // The Count check short-circuits first, so an empty stock returns false instead of
                // indexing at -1.
                return _stock.Count > 0 &&
                       _stock[_stock.Count - 1] == TrumpCard;
            }
        }

        public int Attacker { get; internal set; }

        /// <summary>
        /// Flips 0 to 1 and 1 to 0; this is only meaningful while Attacker is 0 or 1, which
        /// FromSetup and CheckInvariant enforce.
        /// </summary>
        public int Defender { get { return 1 - Attacker; } }

        public bool Taking { get; internal set; }

        public int BoutLimit { get; internal set; }

        public int Revision { get; internal set; }

        public DurakPhase Phase { get; internal set; }

        public DurakResult Result { get; internal set; }

        public DurakFinishReason FinishReason { get; internal set; }

        public IReadOnlyList<Card> GetHand(int seat) {
            CheckSeat(seat);
            // AsReadOnly wraps the live list, so the returned view shows later changes to the hand
            // but cannot modify it.
            return _hands[seat].AsReadOnly();
        }

        public int HandCount(int seat) {
            CheckSeat(seat);
            return _hands[seat].Count;
        }

        public IReadOnlyList<Card> Stock { get { return _stock.AsReadOnly(); } }

        public int StockCount { get { return _stock.Count; } }

        public IReadOnlyList<TablePair> Table { get { return _table.AsReadOnly(); } }

        public int TableCount { get { return _table.Count; } }

        public IReadOnlyList<Card> Discard { get { return _discard.AsReadOnly(); } }

        public int DiscardCount { get { return _discard.Count; } }

        public int UnbeatenCount {
            get {
                // Recounted on every read by walking the table, so each call costs one pass over
                // the pairs.
                int count = 0;
                for (int i = 0; i < _table.Count; i++) {
                    if (!_table[i].IsBeaten) count++;
                }
                return count;
            }
        }

        public bool HandContains(int seat, Card card) {
            CheckSeat(seat);
            return _hands[seat].Contains(card);
        }

        /// <summary>
        /// Unlike GetHand there is no CheckSeat here, so a seat other than 0 or 1 fails with the
        /// array's index exception.
        /// </summary>
        internal List<Card> HandList(int seat) { return _hands[seat]; }

        internal List<Card> StockList { get { return _stock; } }

        internal List<TablePair> TableList { get { return _table; } }

        internal List<Card> DiscardList { get { return _discard; } }

        internal void SortHand(int seat) {
            _hands[seat].Sort(Card.CompareByIndex);
        }

        /// <summary>
        /// Lists are refilled with AddRange into the new instance's own lists, so structural
        /// changes to one state never reach the other.
        /// </summary>
        public DurakState Clone() {
            DurakState copy = new DurakState();
            copy._hands[0].AddRange(_hands[0]);
            copy._hands[1].AddRange(_hands[1]);
            copy._stock.AddRange(_stock);
            copy._table.AddRange(_table);
            copy._discard.AddRange(_discard);
            copy.TrumpCard = TrumpCard;
            copy.Attacker = Attacker;
            copy.Taking = Taking;
            copy.BoutLimit = BoutLimit;
            copy.Revision = Revision;
            copy.Phase = Phase;
            copy.Result = Result;
            copy.FinishReason = FinishReason;
            return copy;
        }

        public List<Card> CollectAllCards() {
            // Order is both hands, stock, table, then discard; an unbeaten pair contributes only
            // its attack card.
            var all = new List<Card>(Card.DeckSize);
            all.AddRange(_hands[0]);
            all.AddRange(_hands[1]);
            all.AddRange(_stock);
            for (int i = 0; i < _table.Count; i++) {
                all.Add(_table[i].Attack);
                if (_table[i].IsBeaten) all.Add(_table[i].Defense);
            }
            all.AddRange(_discard);
            return all;
        }

        public bool CheckInvariant(out string error) {
            List<Card> all = CollectAllCards();
            // Count must match first: combined with the duplicate check below, DeckSize cards with
            // no repeat means every deck card appears exactly once, so a missing card hidden by a
            // duplicate is still caught.
            if (all.Count != Card.DeckSize) {
                error = "card_count=" + all.Count;
                return false;
            }
            bool[] seen = new bool[Card.DeckSize];
            for (int i = 0; i < all.Count; i++) {
                Card c = all[i];
                // IsValid is checked before Index is used, so an invalid card cannot index outside
                // the seen array.
                if (!c.IsValid) { error = "invalid_card"; return false; }
                if (seen[c.Index]) { error = "duplicate=" + c.Id; return false; }
                seen[c.Index] = true;
            }
            if (!TrumpCard.IsValid) { error = "invalid_trump"; return false; }
            if (Attacker != 0 && Attacker != 1) { error = "invalid_attacker"; return false; }
            error = null;
            return true;
        }

        /// <summary>
        /// List order is kept as stored, so the same cards in a different stock or discard order
        /// produce a different string.
        /// </summary>
        public string ToCanonicalString() {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("rev=").Append(Revision);
            sb.Append(";phase=").Append(Phase.ToString());
            sb.Append(";result=").Append(Result.ToString());
            sb.Append(";reason=").Append(FinishReason.ToString());
            sb.Append(";trump=").Append(TrumpCard.ToString());
            sb.Append(";att=").Append(Attacker);
            sb.Append(";taking=").Append(Taking ? 1 : 0);
            sb.Append(";limit=").Append(BoutLimit);
            sb.Append(";h0=").Append(CardIds.Join(_hands[0], ","));
            sb.Append(";h1=").Append(CardIds.Join(_hands[1], ","));
            sb.Append(";stock=").Append(CardIds.Join(_stock, ","));
            sb.Append(";table=");
            for (int i = 0; i < _table.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append(_table[i].ToString());
            }
            sb.Append(";discard=").Append(CardIds.Join(_discard, ","));
            return sb.ToString();
        }

        public override string ToString() { return ToCanonicalString(); }

        // -- construction ------------------------------------------------

        public static DurakState FromSetup(DurakSetup setup) {
            // Hands, stock, table and discard all share one used array, so an id repeated in any
            // two zones throws at its second appearance.
            if (setup == null) throw new ArgumentNullException("setup");
            var s = new DurakState();
            var used = new bool[Card.DeckSize];
            AddParsed(setup.Hand0, s._hands[0], used);
            AddParsed(setup.Hand1, s._hands[1], used);
            AddParsed(setup.Stock, s._stock, used);
            {
                int pairs = setup.TableAttacks.Count;
                for (int i = 0; i < pairs; i++) {
                    Card atk = ParseUnique(setup.TableAttacks[i], used);
                    // TableDefenses may be shorter than TableAttacks; a missing, null or empty
                    // entry makes that pair unbeaten.
                    string defText = i < setup.TableDefenses.Count
                        ? setup.TableDefenses[i] : null;
                    if (string.IsNullOrEmpty(defText)) {
                        s._table.Add(new TablePair(atk));
                    } else {
                        Card def = ParseUnique(defText, used);
                        s._table.Add(new TablePair(atk, def));
                    }
                }
            }
            AddParsed(setup.Discard, s._discard, used);
            Card trump;
            // The trump is parsed without marking used, because it names a card that must already
            // sit in one of the zones for the invariant to pass.
            if (!Card.TryParse(setup.TrumpCard, out trump)) {
                throw new ArgumentException(
                    "Invalid trump CardId: " + setup.TrumpCard);
            }
            s.TrumpCard = trump;
            // Unlisted cards go to discard in index order; with this off, any unlisted card makes
            // the count check below fail.
            if (setup.FillDiscardWithRemaining) {
                for (int idx = 0; idx < Card.DeckSize; idx++) {
                    if (used[idx]) continue;
                    used[idx] = true;
                    s._discard.Add(Card.FromIndex(idx));
                }
            }
            // Checked after parsing, so a bad card id is reported before a bad attacker.
            if (setup.Attacker != 0 && setup.Attacker != 1) {
                throw new ArgumentException("Attacker must be 0 or 1");
            }
            s.Attacker = setup.Attacker;
            s.Taking = setup.Taking;
            s.Revision = setup.Revision;
            s.Phase = DurakPhase.Playing;
            s.Result = DurakResult.None;
            s.FinishReason = DurakFinishReason.None;
            // Hands are sorted whatever the input order; stock, table and discard keep the order
            // given.
            s.SortHand(0);
            s.SortHand(1);
            // A non-negative setup value is used as given; -1 asks for derivation. Example:
            // defender holds 3 cards with 2 beaten pairs, so the limit is min(6, 3 + 2) = 5.
            if (setup.BoutLimit >= 0) {
                s.BoutLimit = setup.BoutLimit;
            } else if (s._table.Count > 0) {
                int beaten = 0;
                for (int i = 0; i < s._table.Count; i++) {
                    if (s._table[i].IsBeaten) beaten++;
                }
                s.BoutLimit = Math.Min(
                    MaxBoutCards,
                    s._hands[s.Defender].Count + beaten);
            } else {
                // With an empty table no bout is in progress, so the limit is 0.
                s.BoutLimit = 0;
            }
            string invariantError;
            // Runs last, once every zone and the trump are filled, so it checks the complete
            // position.
            if (!s.CheckInvariant(out invariantError)) {
                throw new ArgumentException("Setup violates invariant: " + invariantError);
            }
            return s;
        }

        private static void AddParsed(List<string> ids, List<Card> target, bool[] used) {
            // A null list is treated as empty rather than throwing.
            if (ids == null) return;
            for (int i = 0; i < ids.Count; i++) {
                target.Add(ParseUnique(ids[i], used));
            }
        }

        private static Card ParseUnique(string id, bool[] used) {
            Card card;
            if (!Card.TryParse(id, out card)) {
                throw new ArgumentException("Invalid CardId: " + (id ?? "null"));
            }
            // Marks the card only after parsing succeeds; a duplicate throws before used is
            // touched again.
            if (used[card.Index]) {
                throw new ArgumentException("Duplicate CardId: " + id);
            }
            used[card.Index] = true;
            return card;
        }

        private static void CheckSeat(int seat) {
            if (seat != 0 && seat != 1) {
                throw new ArgumentOutOfRangeException("seat");
            }
        }
    }

    // A fully explicit starting position for deterministic tests and replay.
    public sealed class DurakSetup {
        public DurakSetup() {
            Hand0 = new List<string>();
            Hand1 = new List<string>();
            Stock = new List<string>();
            TableAttacks = new List<string>();
            TableDefenses = new List<string>();
            Discard = new List<string>();
            TrumpCard = null;
            Attacker = 0;
            Taking = false;
            // -1 means FromSetup derives the limit from the table and defender hand.
            BoutLimit = -1;
            Revision = 0;
            // Defaults to true, so a setup listing only some cards still reaches the full deck
            // count.
            FillDiscardWithRemaining = true;
        }

        public List<string> Hand0 { get; set; }
        public List<string> Hand1 { get; set; }
        public List<string> Stock { get; set; }
        public List<string> TableAttacks { get; set; }
        public List<string> TableDefenses { get; set; }
        public List<string> Discard { get; set; }
        // Required. If FillDiscardWithRemaining is true, all unused cards go
        // to Discard, allowing tests to specify only the visible subset.
        public string TrumpCard { get; set; }
        public int Attacker { get; set; }
        public bool Taking { get; set; }
        public int BoutLimit { get; set; }
        public int Revision { get; set; }
        public bool FillDiscardWithRemaining { get; set; }
    }
}
