/*
 * Names ten event kinds, from Attacked through MatchFinished, as plain enum values.
 */
namespace RalteVio.Rules {
    public enum DurakEventType {
        Attacked,
        ThrownIn,
        Defended,
        TakeDeclared,
        BoutDiscarded,
        BoutTaken,
        CardsDrawn,
        RolesChanged,
        PlayerLeft,
        MatchFinished
    }
}
