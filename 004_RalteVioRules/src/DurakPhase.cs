/*
 * Two phases; DurakState is constructed in Playing, the zero value.
 */
namespace RalteVio.Rules {
    public enum DurakPhase {
        Playing,
        Finished
    }
}
