/*
 * Holds the string codes used when a connection or action is refused and maps each one to Russian
 * text for the player. Lookups match the string values, not the field names, so changing a value
 * changes which code is recognised. IsKnown and ToRussian read the same dictionary. A code with no
 * entry there counts as unknown and is returned raw.
 */
using System.Collections.Generic;

namespace RalteVio.Shared
{
    /// <summary>Стабильные коды отказов. Клиент показывает русский текст; неизвестные коды → сырой код + «Соединение закрыто».</summary>
    public static class DenyReasons
    {
        /// <summary>
        /// Codes from here to BackendUnavailable describe refusals at connection or entry time,
        /// judging by their Russian texts.
        /// </summary>
        public const string BadTicket = "bad_ticket";
        public const string VersionMismatch = "version_mismatch";
        public const string HomeFull = "home_full";
        public const string WrongHome = "wrong_home";
        public const string BackendUnavailable = "backend_unavailable";
        /// <summary>
        /// A refused connection request; BadInput further down covers a malformed request in
        /// general.
        /// </summary>
        public const string BadPayload = "bad_payload";
        /// <summary>
        /// Codes from TooFar to NotSeated cover distance and seating refusals.
        /// </summary>
        public const string TooFar = "too_far";
        public const string SeatTaken = "seat_taken";
        public const string NoSuchSeat = "no_such_seat";
        public const string AlreadySeated = "already_seated";
        public const string NotSeated = "not_seated";
        /// <summary>
        /// Sent when requests come too often.
        /// </summary>
        public const string Cooldown = "cooldown";
        public const string UnknownEmote = "unknown_emote";
        /// <summary>
        /// Codes from NotOwner to VersionConflict cover the host rearranging furniture in the
        /// apartment.
        /// </summary>
        public const string NotOwner = "not_owner";
        public const string OutOfBounds = "out_of_bounds";
        public const string BadInput = "bad_input"; // некорректный ввод
        public const string HostLeft = "host_left"; // хозяин ушёл, квартира закрывается
        /// <summary>
        /// Ends the older session when the same account enters from another window.
        /// </summary>
        public const string SessionReplaced = "session_replaced"; // одна игровая сессия на аккаунт: вошли в другом окне
        public const string Collision = "collision"; // предмет мешает другому при вращении/переносе
        public const string BackendRejected = "backend_rejected"; // сервер не сохранил изменение
        public const string VersionConflict = "version_conflict"; // расстановку только что изменили
        public const string HostAbsent = "host_absent"; // хозяина квартиры нет в игре
        public const string NotAtWardrobe = "not_at_wardrobe"; // переодеться можно только у шкафа
        /// <summary>
        /// The text tells the player to come back in a minute.
        /// </summary>
        public const string ServerRestarting = "server_restarting"; // сервер перезапускается; зайти снова через минуту
        public const string BusyNow = "busy_now"; // в текущем состоянии игрока действие недоступно
        public const string NoSuchPlayer = "no_such_player"; // выбранный адресат пары больше недоступен
        /// <summary>
        /// Codes prefixed Pair cover proposing a pair to another player and the ways that proposal
        /// ends.
        /// </summary>
        public const string PairSelf = "pair_self"; // предложение пары самому себе
        public const string PairBusy = "pair_busy"; // у инициатора или адресата уже есть пара
        public const string PairPending = "pair_pending"; // инициатор уже ждёт ответа
        public const string PairDeclined = "pair_declined"; // адресат отказался
        public const string PairTimeout = "pair_timeout"; // адресат не ответил
        public const string PairCancelled = "pair_cancelled"; // инициатор передумал
        public const string PairPartnerLeft = "pair_partner_left"; // партнёр ушёл
        public const string UnknownPairAction = "unknown_pair_action"; // неизвестное действие пары
        public const string PairBlocked = "pair_blocked"; // между игроками препятствие
        /// <summary>
        /// Table codes refer to seats at a card table. StaleRevision tells the client its view of
        /// the table is out of date.
        /// </summary>
        public const string NotAtTable = "not_at_table"; // игрок не за столом
        public const string TableBusy = "table_busy"; // за столом идёт партия
        public const string TableFull = "table_full"; // за столом нет свободных мест
        public const string StaleRevision = "stale_revision"; // состояние стола устарело; клиент обновляет карты
        // отказы партии в дурака
        public const string DurakNotYourTurn = "not_your_turn";
        public const string DurakIllegalCard = "illegal_card";
        public const string DurakCardNotInHand = "card_not_in_hand";
        public const string DurakRankNotOnTable = "rank_not_on_table";
        public const string DurakLimitReached = "limit_reached";
        public const string DurakCannotBeat = "cannot_beat";
        public const string DurakTargetAlreadyBeaten = "target_already_beaten";
        public const string DurakNoUnbeatenCards = "no_unbeaten_cards";
        public const string DurakAlreadyTaking = "already_taking";
        public const string DurakNotAllBeaten = "not_all_beaten";
        public const string DurakGameOver = "game_over";
        public const string DurakInvalidCommand = "invalid_command";

        /// <summary>
        /// Every constant above has an entry here. A new code needs one too, or IsKnown returns
        /// false and ToRussian returns the raw code. A duplicate key makes Add throw when the class
        /// initializes.
        /// </summary>
        private static readonly Dictionary<string, string> russian = new Dictionary<string, string>
        {
            { BadTicket, "Приглашение недействительно или устарело." },
            { VersionMismatch, "Версия игры не совпадает с сервером." },
            { HomeFull, "В квартире нет мест." },
            { WrongHome, "Сервер занят другой квартирой." },
            { BackendUnavailable, "Сервер не смог проверить вход. Попробуйте ещё раз." },
            { BadPayload, "Некорректный запрос подключения." },
            { TooFar, "Подойдите ближе." },
            { SeatTaken, "Место занято." },
            { NoSuchSeat, "Такого места нет." },
            { AlreadySeated, "Вы уже сидите." },
            { NotSeated, "Вы не сидите." },
            { Cooldown, "Слишком часто." },
            { UnknownEmote, "Неизвестная эмоция." },
            { NotOwner, "Это может только хозяин квартиры." },
            { OutOfBounds, "Нельзя ставить за пределами комнаты." },
            { BadInput, "Некорректный запрос." },
            { HostLeft, "Хозяин вышел из квартиры." },
            { SessionReplaced, "Вы вошли в игру из другого окна." },
            { Collision, "Здесь мешает другая мебель или стена." },
            { BackendRejected, "Сервер не сохранил изменение." },
            { VersionConflict, "Расстановку только что изменили — обновили у вас." },
            { HostAbsent, "Хозяина нет дома." },
            { NotAtWardrobe, "Переодеться можно только у шкафа." },
            { ServerRestarting, "Сервер перезапускается. Зайдите снова через минуту." },
            { BusyNow, "Сейчас это сделать нельзя." },
            { NoSuchPlayer, "Игрок не найден." },
            { PairSelf, "Нельзя с самим собой." },
            { PairBusy, "Игрок сейчас занят." },
            { PairPending, "Вы уже ждёте ответа." },
            { PairDeclined, "Игрок отказался." },
            { PairTimeout, "Игрок не ответил." },
            { PairCancelled, "Предложение отменено." },
            { PairPartnerLeft, "Игрок ушёл." },
            { UnknownPairAction, "Неизвестное действие." },
            { PairBlocked, "Между вами препятствие — подойдите ближе." },
            { NotAtTable, "Вы не за столом." },
            { TableBusy, "За столом идёт партия." },
            { TableFull, "За столом нет свободных мест." },
            { StaleRevision, "Стол уже изменился — обновили карты." },
            { DurakNotYourTurn, "Сейчас не ваш ход." },
            { DurakIllegalCard, "Такой карты нет." },
            { DurakCardNotInHand, "Этой карты нет у вас в руке." },
            { DurakRankNotOnTable, "Подкидывать можно только карты тех достоинств, что уже на столе." },
            { DurakLimitReached, "Больше карт в этот заход подкинуть нельзя." },
            { DurakCannotBeat, "Этой картой не побить." },
            { DurakTargetAlreadyBeaten, "Эта карта уже побита." },
            { DurakNoUnbeatenCards, "Небитых карт нет." },
            { DurakAlreadyTaking, "Вы уже берёте." },
            { DurakNotAllBeaten, "Ещё не все карты побиты." },
            { DurakGameOver, "Партия не идёт." },
            { DurakInvalidCommand, "Так ходить нельзя." },
        };

        /// <summary>
        /// Null and empty codes are unknown, so the dictionary is never queried with null.
        /// </summary>
        public static bool IsKnown(string code)
        {
            return !string.IsNullOrEmpty(code) && russian.ContainsKey(code);
        }

        /// <summary>Русский текст кода; неизвестный код возвращается как есть (клиент дополняет «Соединение закрыто.»).</summary>
        public static string ToRussian(string code)
        {
            // An empty or null code gets the generic closed-connection text instead of a lookup.
            if (string.IsNullOrEmpty(code)) return "Соединение закрыто.";
            // An unknown code comes back unchanged for the caller to display.
            return russian.TryGetValue(code, out var text) ? text : code;
        }
    }
}
