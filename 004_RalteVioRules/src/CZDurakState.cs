/*
 * Declares the value types the Durak engine reads and writes besides the state itself: phase,
 * result and finish reason enums, the structured events a successful Apply returns, and the table
 * pair that links an attack card to its optional defense.
 */
using System;

namespace RalteVio.Rules
{
    /// <summary>Match phase.</summary>
    public enum DurakPhase
    {
        Playing,
        Finished
    }

    /// <summary>Match result.</summary>
    public enum DurakResult
    {
        None,
        Seat0Won,
        Seat1Won,
        Draw
    }

    /// <summary>Why the match finished.</summary>
    public enum DurakFinishReason
    {
        None,
        OutOfCards,
        Leave,
        Timeout,
        ConnectionLost,
        RevisionMismatch
    }

    /// <summary>Structured state change emitted by the engine.</summary>
    public enum DurakEventType
    {
        Attacked,
        Defended,
        ThrownIn,
        TakeDeclared,
        BoutTaken,
        BoutDiscarded,
        CardsDrawn,
        RolesChanged,
        PlayerLeft,
        MatchFinished
    }

    /// <summary>Structured event describing a state change. Card and target are text ids.</summary>
    public sealed class DurakEvent
    {
        private readonly DurakEventType _type;
        private readonly int _seat;
        private readonly string _card;
        private readonly string _target;
        /// <summary>
        /// Count is used for card tallies in BoutTaken, BoutDiscarded and CardsDrawn events, and is
        /// 0 for the rest.
        /// </summary>
        private readonly int _count;

        public DurakEvent(DurakEventType type, int seat, string card, string target, int count)
        {
            _type = type;
            _seat = seat;
            _card = card;
            _target = target;
            _count = count;
        }

        public DurakEventType Type
        {
            get { return _type; }
        }

        public int Seat
        {
            get { return _seat; }
        }

        public string Card
        {
            get { return _card; }
        }

        public string Target
        {
            get { return _target; }
        }

        public int Count
        {
            get { return _count; }
        }

        /// <summary>
        /// Example: a defense of 7S with 9S by seat 1 prints "Defended seat=1 card=9S target=7S". A
        /// zero count and null ids are left out.
        /// </summary>
        public override string ToString()
        {
            // Format: TYPE seat=N [card=X] [target=Y] [count=M]
            return _type.ToString() + " seat=" + _seat
                + (_card != null ? " card=" + _card : string.Empty)
                + (_target != null ? " target=" + _target : string.Empty)
                + (_count != 0 ? " count=" + _count : string.Empty);
        }
    }

    /// <summary>
    /// One Durak spot on the table: an attacking card optionally beaten by a defense card.
    /// </summary>
    public struct TablePair
    {
        private readonly Card _attack;
        private readonly Card _defense;
        private readonly bool _isBeaten;

        public TablePair(Card attack)
        {
            _attack = attack;
            // An unbeaten pair holds an invalid default card as its defense, so readers must check
            // IsBeaten before using Defense.
            _defense = default(Card);
            _isBeaten = false;
        }

        public TablePair(Card attack, Card defense)
        {
            _attack = attack;
            _defense = defense;
            _isBeaten = true;
        }

        public Card Attack
        {
            get { return _attack; }
        }

        public Card Defense
        {
            get { return _defense; }
        }

        public bool IsBeaten
        {
            get { return _isBeaten; }
        }

        public override string ToString()
        {
            // Example: 7S beaten by 9S prints "7S/9S", while an open attack prints just "7S".
            return _isBeaten ? _attack.Id + "/" + _defense.Id : _attack.Id;
        }
    }
}
