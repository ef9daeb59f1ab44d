/*
 * Holds fixed snake_case string codes as constants, so code that produces or checks a code shares
 * one spelling. Each value is a compile-time literal, so it is embedded wherever it is used and
 * can be compared with ordinary string equality.
 */
namespace RalteVio.Rules {
    public static class DurakReasons {
        public const string NotYourTurn = "not_your_turn";
        public const string IllegalCard = "illegal_card";
        public const string CardNotInHand = "card_not_in_hand";
        public const string RankNotOnTable = "rank_not_on_table";
        public const string LimitReached = "limit_reached";
        public const string CannotBeat = "cannot_beat";
        public const string TargetAlreadyBeaten = "target_already_beaten";
        public const string NoUnbeatenCards = "no_unbeaten_cards";
        public const string AlreadyTaking = "already_taking";
        public const string NotAllBeaten = "not_all_beaten";
        public const string GameOver = "game_over";
        public const string InvalidCommand = "invalid_command";
    }
}
