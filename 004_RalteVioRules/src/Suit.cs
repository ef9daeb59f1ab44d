/*
 * Four suits; declared order gives underlying values zero through three.
 */
namespace RalteVio.Rules {
    public enum Suit {
        Spades,
        Hearts,
        Diamonds,
        Clubs
    }
}
