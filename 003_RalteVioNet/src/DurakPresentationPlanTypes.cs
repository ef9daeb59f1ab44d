/*
 * Carries a two-seat card table's shared and per-seat data across the network and converts it to
 * and from compact text. DurakPublicState is a value-compared snapshot that the server serializes
 * field by field. It uses byte-sized enums and fixed-size strings, and its Table field holds
 * attack/defence pairs in the form that DurakWire.ParsePairs and FormatPairs read and write. A
 * seat's private view arrives as two strings, a card list and an allowed-move list.
 * DurakWire.ParseHand splits these into a DurakPrivateHand of cards and DurakAllowedEntry items,
 * which callers query for move types and playable cards.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;

namespace RalteVio.Net
{
    // Networkable mirror of DurakPublicState. Players read, only the server writes.
    // Text is marshalled as 32-byte cards and suits plus a 64-byte compact table.
    public struct DurakPublicState : INetworkSerializable, System.IEquatable<DurakPublicState>
    {
        public byte Phase;                       // DurakTablePhase
        public uint MatchNumber;
        /// <summary>
        /// Revision is part of Equals, so two snapshots that differ only here still compare as
        /// different.
        /// </summary>
        public int Revision;
        public bool Seat0Taken, Seat1Taken;
        public ulong Seat0Client, Seat1Client;
        public bool Seat0Ready, Seat1Ready;
        public bool Seat0Away, Seat1Away;
        public FixedString32Bytes TrumpCard, TrumpSuit;
        /// <summary>
        /// These counts are bytes, so each holds a value from 0 to 255.
        /// </summary>
        public byte StockCount, DiscardCount;
        public byte Hand0Count, Hand1Count;
        public sbyte Attacker;                   // -1 outside the bout
        public bool Taking;
        public byte BoutLimit;
        public FixedString64Bytes Table;         // "attack/defense,attack", see DurakWire.ParsePairs
        public byte Result, Finish;              // DurakTableResult, DurakTableFinish
        public sbyte TurnSeat;
        /// <summary>
        /// An absolute time on the server clock; zero or below means no limit runs, as
        /// TurnRemaining checks.
        /// </summary>
        public double TurnEndsAt;

        /// <summary>
        /// These casts do no range check, so a byte value the enum does not define comes back as an
        /// undefined enum value instead of failing.
        /// </summary>
        public DurakTablePhase PhaseValue { get { return (DurakTablePhase)Phase; } }
        public DurakTableResult ResultValue { get { return (DurakTableResult)Result; } }
        public DurakTableFinish FinishValue { get { return (DurakTableFinish)Finish; } }
        /// <summary>
        /// With two seats the defender is the other seat: attacker 0 gives 1, attacker 1 gives 0,
        /// and -1 outside a bout stays -1.
        /// </summary>
        public int Defender { get { return Attacker >= 0 ? 1 - Attacker : -1; } }
        /// <summary>
        /// The `seat == 1 &amp;&amp;` guard makes any seat other than 0 or 1 read as false, so seat
        /// 5 does not fall through to seat 1's flag; SeatReady and SeatAway follow the same
        /// pattern.
        /// </summary>
        public bool SeatTaken(int seat) { return seat == 0 ? Seat0Taken : seat == 1 && Seat1Taken; }
        public ulong SeatClient(int seat) { return seat == 0 ? Seat0Client : Seat1Client; }
        public bool SeatReady(int seat) { return seat == 0 ? Seat0Ready : seat == 1 && Seat1Ready; }
        public bool SeatAway(int seat) { return seat == 0 ? Seat0Away : seat == 1 && Seat1Away; }
        /// <summary>
        /// Out-of-range seats report zero cards.
        /// </summary>
        public int HandCount(int seat) { return seat == 0 ? Hand0Count : seat == 1 ? Hand1Count : 0; }

        // Seconds left on the active seat's limit, measured against the server clock
        // the caller has already translated; -1 when no limit runs.
        public float TurnRemaining(double serverNow)
        {
            // No limit returns -1 so callers can tell it apart from an expired limit, which
            // returns 0. For example, with TurnEndsAt 105.5 and serverNow 100 the result is 5.5;
            // with serverNow 107 it is 0.
            if (TurnSeat < 0 || TurnEndsAt <= 0) return -1f;
            double left = TurnEndsAt - serverNow;
            return left > 0 ? (float)left : 0f;
        }

        // The seat a signed-in client occupies at this table, or -1.
        public int SeatOf(ulong clientId)
        {
            // Empty() leaves both client ids at 0, so without the taken check client 0 would match
            // a free seat.
            if (Seat0Taken && Seat0Client == clientId) return 0;
            if (Seat1Taken && Seat1Client == clientId) return 1;
            return -1;
        }

        /// <summary>
        /// The same method both reads and writes, so the call order here is the wire layout; adding
        /// or moving a field changes what both ends expect.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Phase);
            serializer.SerializeValue(ref MatchNumber);
            serializer.SerializeValue(ref Revision);
            serializer.SerializeValue(ref Seat0Taken);
            serializer.SerializeValue(ref Seat1Taken);
            serializer.SerializeValue(ref Seat0Client);
            serializer.SerializeValue(ref Seat1Client);
            serializer.SerializeValue(ref Seat0Ready);
            serializer.SerializeValue(ref Seat1Ready);
            serializer.SerializeValue(ref Seat0Away);
            serializer.SerializeValue(ref Seat1Away);
            serializer.SerializeValue(ref TrumpCard);
            serializer.SerializeValue(ref TrumpSuit);
            serializer.SerializeValue(ref StockCount);
            serializer.SerializeValue(ref DiscardCount);
            serializer.SerializeValue(ref Hand0Count);
            serializer.SerializeValue(ref Hand1Count);
            serializer.SerializeValue(ref Attacker);
            serializer.SerializeValue(ref Taking);
            serializer.SerializeValue(ref BoutLimit);
            serializer.SerializeValue(ref Table);
            serializer.SerializeValue(ref Result);
            serializer.SerializeValue(ref Finish);
            serializer.SerializeValue(ref TurnSeat);
            serializer.SerializeValue(ref TurnEndsAt);
        }

        /// <summary>
        /// Every field is compared, including TurnEndsAt with exact double equality, so any change
        /// at all counts as a new snapshot.
        /// </summary>
        public bool Equals(DurakPublicState o)
        {
            return Phase == o.Phase && MatchNumber == o.MatchNumber && Revision == o.Revision
                && Seat0Taken == o.Seat0Taken && Seat1Taken == o.Seat1Taken
                && Seat0Client == o.Seat0Client && Seat1Client == o.Seat1Client
                && Seat0Ready == o.Seat0Ready && Seat1Ready == o.Seat1Ready
                && Seat0Away == o.Seat0Away && Seat1Away == o.Seat1Away
                && TrumpCard.Equals(o.TrumpCard) && TrumpSuit.Equals(o.TrumpSuit)
                && StockCount == o.StockCount && DiscardCount == o.DiscardCount
                && Hand0Count == o.Hand0Count && Hand1Count == o.Hand1Count
                && Attacker == o.Attacker && Taking == o.Taking && BoutLimit == o.BoutLimit
                && Table.Equals(o.Table) && Result == o.Result && Finish == o.Finish
                && TurnSeat == o.TurnSeat && TurnEndsAt == o.TurnEndsAt;
        }

        public override bool Equals(object obj) { return obj is DurakPublicState && Equals((DurakPublicState)obj); }

        /// <summary>
        /// Only a subset of fields is hashed. Equal states share all of them, so equal values still
        /// hash alike, and states that differ elsewhere just collide. unchecked lets the multiply
        /// wrap, and the ulong client ids are truncated to their low 32 bits.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int h = Phase;
                h = h * 31 + (int)MatchNumber;
                h = h * 31 + Revision;
                h = h * 31 + Table.GetHashCode();
                h = h * 31 + (int)Seat0Client;
                h = h * 31 + (int)Seat1Client;
                return h;
            }
        }

        public static bool operator ==(DurakPublicState a, DurakPublicState b) { return a.Equals(b); }
        public static bool operator !=(DurakPublicState a, DurakPublicState b) { return !a.Equals(b); }

        /// <summary>
        /// Attacker and TurnSeat must start at -1, because their default 0 would name seat 0 as
        /// attacker and as the timed seat.
        /// </summary>
        public static DurakPublicState Empty()
        {
            return new DurakPublicState { Phase = 0, Attacker = -1, TurnSeat = -1 };
        }
    }

    // One attack and its defence as decoded for text.
    public struct DurakPairText
    {
        public string Attack;
        public string Defense;   // empty while still open
        /// <summary>
        /// A pair counts as beaten once any defence text is present; FormatPairs uses this to
        /// decide whether to write the slash part.
        /// </summary>
        public bool IsBeaten { get { return !string.IsNullOrEmpty(Defense); } }
    }

    // One allowed entry: a move type plus the cards it concerns.
    public sealed class DurakAllowedEntry
    {
        public string Type;
        public readonly List<string> Cards = new List<string>();
        public string Target = string.Empty;   // the attack an answer addresses, empty otherwise
    }

    // One seat's private view: its own cards and top-level legality.
    public sealed class DurakPrivateHand
    {
        public uint MatchNumber;
        public int Revision;
        public int Seat;
        public readonly List<string> Cards = new List<string>();
        public readonly List<DurakAllowedEntry> Allowed = new List<DurakAllowedEntry>();

        /// <summary>
        /// Exact string match against each entry's Type, in list order.
        /// </summary>
        public bool Has(string type)
        {
            for (int i = 0; i < Allowed.Count; i++)
                if (Allowed[i].Type == type) return true;
            return false;
        }

        /// <summary>
        /// True if the card appears in any allowed entry, whatever its move type; matching is
        /// exact, so the card text must be spelled as it was parsed.
        /// </summary>
        public bool CardPlayable(string card)
        {
            for (int i = 0; i < Allowed.Count; i++)
                if (Allowed[i].Cards.Contains(card)) return true;
            return false;
        }

        // anything besides passing out
        public bool HasMove
        {
            get
            {
                // An empty list, or one holding only Leave entries, gives false; a single entry of
                // any other type gives true.
                for (int i = 0; i < Allowed.Count; i++)
                    if (Allowed[i].Type != DurakWire.Leave) return true;
                return false;
            }
        }
    }

    // Event and status vocabulary plus pure compact-text parsers, so the screen
    // formats a move or an event without knowing either side's rules.
    public static class DurakWire
    {
        public const string Attack = "attack";
        public const string ThrowIn = "throw_in";
        public const string Defend = "defend";
        public const string Take = "take";
        public const string Done = "done";
        public const string Leave = "leave";

        public const string StatusOk = "ok";
        public const string StatusRejected = "rejected";
        public const string StatusDuplicate = "duplicate";

        public const string EventMatchStarted = "match_started";
        public const string EventResultRecorded = "result_recorded";
        public const string EventSeatAway = "seat_away";
        public const string EventSeatBack = "seat_back";
        public const string EventTurnTimeout = "turn_timeout";
        public const string EventAttacked = "attacked";
        public const string EventThrownIn = "thrown_in";
        public const string EventDefended = "defended";
        public const string EventTakeDeclared = "take_declared";
        public const string EventBoutDiscarded = "bout_discarded";
        public const string EventBoutTaken = "bout_taken";
        public const string EventCardsDrawn = "cards_drawn";
        public const string EventRolesChanged = "roles_changed";
        public const string EventPlayerLeft = "player_left";
        public const string EventMatchFinished = "match_finished";

        public static string JoinCards(IList<string> cards)
        {
            // Null and empty input both give the empty string, which SplitCards turns back into an
            // empty list.
            if (cards == null || cards.Count == 0) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < cards.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(cards[i]);
            }
            return sb.ToString();
        }

        public static List<string> SplitCards(string text)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            // Split keeps empty pieces, and they are dropped after trimming: " a,,b " yields [a,
            // b].
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string piece = parts[i].Trim();
                if (piece.Length > 0) result.Add(piece);
            }
            return result;
        }

        public static string FormatPairs(IList<DurakPairText> pairs)
        {
            if (pairs == null || pairs.Count == 0) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < pairs.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(pairs[i].Attack);
                // For example, pairs (a, "") and (b, c) are written as "a,b/c".
                if (pairs[i].IsBeaten) sb.Append('/').Append(pairs[i].Defense);
            }
            return sb.ToString();
        }

        public static List<DurakPairText> ParsePairs(string text)
        {
            List<DurakPairText> result = new List<DurakPairText>();
            if (string.IsNullOrEmpty(text)) return result;
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string piece = parts[i].Trim();
                if (piece.Length == 0) continue;
                // Only the first slash splits a piece: "x/y/z" gives attack x and defence "y/z". A
                // piece without a slash becomes an open pair whose defence is empty, so "a/b, c"
                // gives (a, b) and (c, "").
                int slash = piece.IndexOf('/');
                DurakPairText pair;
                pair.Attack = slash < 0 ? piece : piece.Substring(0, slash);
                pair.Defense = slash < 0 ? string.Empty : piece.Substring(slash + 1);
                result.Add(pair);
            }
            return result;
        }

        // "move[=cards[>target]]" entries joined by ';'
        public static void AppendAllowed(System.Text.StringBuilder sb, string type, IList<string> cards, string target)
        {
            // The separator goes before every entry except the first, so sb must be empty or hold
            // only earlier entries when this is called.
            if (sb.Length > 0) sb.Append(';');
            sb.Append(type);
            if (cards != null && cards.Count > 0)
            {
                sb.Append('=');
                sb.Append(JoinCards(cards));
                // A target is written only after cards, because ParseAllowed looks for '>' only
                // after '='; with no cards the target is dropped. For example, type defend, cards
                // [x] and target y give "defend=x>y".
                if (!string.IsNullOrEmpty(target)) sb.Append('>').Append(target);
            }
        }

        public static List<DurakAllowedEntry> ParseAllowed(string text)
        {
            List<DurakAllowedEntry> result = new List<DurakAllowedEntry>();
            if (string.IsNullOrEmpty(text)) return result;
            string[] parts = text.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string piece = parts[i].Trim();
                if (piece.Length == 0) continue;
                DurakAllowedEntry entry = new DurakAllowedEntry();
                int eq = piece.IndexOf('=');
                // An entry without '=' keeps only its type, with no cards and an empty target.
                if (eq < 0)
                {
                    entry.Type = piece;
                }
                else
                {
                    entry.Type = piece.Substring(0, eq);
                    string rest = piece.Substring(eq + 1);
                    // The target is cut at the first '>' before the card list is split, so
                    // "defend=x,z>y" gives cards [x, z] and target y, and card text itself must
                    // not contain '>'.
                    int gt = rest.IndexOf('>');
                    if (gt >= 0)
                    {
                        entry.Target = rest.Substring(gt + 1);
                        rest = rest.Substring(0, gt);
                    }
                    entry.Cards.AddRange(SplitCards(rest));
                }
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// The hand is stamped with the same match number and revision as a public snapshot, so the
        /// two can be matched against each other.
        /// </summary>
        public static DurakPrivateHand ParseHand(uint matchNumber, int revision, int seat, string hand, string allowed)
        {
            DurakPrivateHand result = new DurakPrivateHand();
            result.MatchNumber = matchNumber;
            result.Revision = revision;
            result.Seat = seat;
            result.Cards.AddRange(SplitCards(hand));
            result.Allowed.AddRange(ParseAllowed(allowed));
            return result;
        }
    }
}
