/*
 * Names six command kinds, from Attack through Leave, as enum values.
 */
namespace RalteVio.Rules {
    public enum DurakCommandType {
        Attack,
        ThrowIn,
        Defend,
        Take,
        Done,
        Leave
    }
}
