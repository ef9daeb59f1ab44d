/*
 * Four outcome labels; None is value zero, and DurakState sets it at construction.
 */
namespace RalteVio.Rules {
    public enum DurakResult {
        None,
        Seat0Won,
        Seat1Won,
        Draw
    }
}
