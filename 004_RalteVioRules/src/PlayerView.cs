/*
 * Builds one seat's snapshot of a DurakState as text ids, counts and flags. Create copies that
 * seat's hand ids, the opponent's hand count and the table into new lists, reads trump, stock,
 * discard and role fields, and asks DurakEngine for the effective bout limit and the allowed
 * actions for that seat. Hand and table entries are strings copied into fresh lists, so later
 * changes to the state do not alter the snapshot's hand or table. ToCanonicalString renders the
 * snapshot in a fixed order with lowercase phase and result names.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RalteVio.Rules {
    /// <summary>
    /// Defense is null while the pair is unbeaten.
    /// </summary>
    public sealed class TablePairView {
        private readonly string _attack;
        private readonly string _defense;
        public TablePairView(string attack, string defense) {
            _attack = attack;
            _defense = defense;
        }
        public string Attack { get { return _attack; } }
        public string Defense { get { return _defense; } }
    }

    // Information visible to one player: only own hand contents, opponent's
    // hand count, and public state. No RNG seed, full deck order, or the
    // opponent's cards.
    public sealed class PlayerView {
        /// <summary>
        /// Private, so Create is the only way to build a view.
        /// </summary>
        private PlayerView() { }

        public int Seat { get; private set; }
        public List<string> Hand { get; private set; }
        public int OpponentHandCount { get; private set; }
        public List<TablePairView> Table { get; private set; }
        public string TrumpSuit { get; private set; }
        public string TrumpCard { get; private set; }
        public int StockCount { get; private set; }
        public int DiscardCount { get; private set; }
        public int Attacker { get; private set; }
        public int Defender { get; private set; }
        public bool Taking { get; private set; }
        public int BoutLimit { get; private set; }
        public List<AllowedAction> Allowed { get; private set; }
        public DurakPhase Phase { get; private set; }
        public DurakResult Result { get; private set; }
        public DurakFinishReason FinishReason { get; private set; }
        public int Revision { get; private set; }

        public static PlayerView Create(DurakState state, int seat) {
            if (state == null) throw new ArgumentNullException("state");
            if (seat != 0 && seat != 1) throw new ArgumentOutOfRangeException("seat");
            PlayerView v = new PlayerView();
            v.Seat = seat;

            IReadOnlyList<Card> hand = state.GetHand(seat);
            var handIds = new List<string>(hand.Count);
            for (int i = 0; i < hand.Count; i++) handIds.Add(hand[i].Id);
            v.Hand = handIds;

            // The opponent is 1 - seat; only that hand's size is copied, never its cards.
            v.OpponentHandCount = state.HandCount(1 - seat);

            IReadOnlyList<TablePair> pairs = state.Table;
            var vtable = new List<TablePairView>(pairs.Count);
            for (int i = 0; i < pairs.Count; i++) {
                TablePair p = pairs[i];
                vtable.Add(new TablePairView(
                    p.Attack.Id,
                    p.IsBeaten ? p.Defense.Id : null));
            }
            v.Table = vtable;
            v.TrumpSuit = CardIds.SuitToString(state.TrumpSuit);
            // The card id is given only while it is still the last stock card; otherwise null,
            // though the suit above is always set.
            v.TrumpCard = state.TrumpInStock ? state.TrumpCard.Id : null;
            v.StockCount = state.StockCount;
            v.DiscardCount = state.DiscardCount;
            v.Attacker = state.Attacker;
            v.Defender = state.Defender;
            v.Taking = state.Taking;
            // Taken from DurakEngine.EffectiveBoutLimit rather than the stored BoutLimit field, so
            // the two values can differ.
            v.BoutLimit = DurakEngine.EffectiveBoutLimit(state);
            v.Allowed = DurakEngine.AllowedActions(state, seat);
            v.Phase = state.Phase;
            v.Result = state.Result;
            v.FinishReason = state.FinishReason;
            v.Revision = state.Revision;
            return v;
        }

        public string ToCanonicalString() {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("seat=").Append(Seat);
            sb.Append(";rev=").Append(Revision);
            sb.Append(";phase=").Append(PhaseName(Phase));
            sb.Append(";result=").Append(ResultName(Result));
            // Hand ids appear in the state's hand order, joined by commas.
            sb.Append(";hand=").Append(string.Join(",", Hand.ToArray()));
            sb.Append(";opp=").Append(OpponentHandCount);
            sb.Append(";table=");
            for (int i = 0; i < Table.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append(Table[i].Attack);
                if (Table[i].Defense != null) {
                    // A beaten pair renders as attack/defense; an unbeaten one as the attack id
                    // alone.
                    sb.Append('/').Append(Table[i].Defense);
                }
            }
            sb.Append(";trumpsuit=").Append(TrumpSuit);
            // A null trump card, meaning it is no longer in the stock, renders as "-".
            sb.Append(";trumpcard=").Append(TrumpCard ?? "-");
            sb.Append(";stock=").Append(StockCount);
            sb.Append(";discard=").Append(DiscardCount);
            sb.Append(";att=").Append(Attacker);
            sb.Append(";def=").Append(Defender);
            sb.Append(";taking=").Append(Taking ? 1 : 0);
            sb.Append(";limit=").Append(BoutLimit);
            sb.Append(";allowed=");
            for (int i = 0; i < Allowed.Count; i++) {
                // Allowed actions are separated by spaces, unlike the comma-separated hand and
                // table.
                if (i > 0) sb.Append(' ');
                sb.Append(Allowed[i].ToString());
            }
            return sb.ToString();
        }

        private static string PhaseName(DurakPhase phase) {
            // Any phase other than Playing renders as "finished".
            return phase == DurakPhase.Playing ? "playing" : "finished";
        }

        private static string ResultName(DurakResult result) {
            switch (result) {
                case DurakResult.Seat0Won: return "seat0";
                case DurakResult.Seat1Won: return "seat1";
                case DurakResult.Draw: return "draw";
                // None and any value outside the named cases both render as "none".
                default: return "none";
            }
        }
    }
}
