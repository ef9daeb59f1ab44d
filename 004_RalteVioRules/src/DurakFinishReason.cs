/*
 * Three finish labels; None is value zero and is what DurakState sets at construction.
 */
namespace RalteVio.Rules {
    public enum DurakFinishReason {
        None,
        OutOfCards,
        Leave
    }
}
