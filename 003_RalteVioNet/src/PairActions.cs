/*
 * Holds per-kind data for two-player actions: menu labels, invite text, clip names for the
 * initiator (A) and the invitee (B), spacing and duration. It also packs a kind and a role into
 * one int. For kinds outside the three handled, lookups fall back to placeholder text, null clips,
 * 0.75 spacing or 2 seconds. The packed form is read back only when both its kind and its role are
 * valid.
 */
using UnityEngine;

namespace RalteVio.Net
{
    /// <summary>
    /// Парные действия двух игроков: подписи, клипы, дистанции и упаковка вида с ролью в одно число.
    /// </summary>
    public static class PairActions
    {
        public const int Count = 3;

        /// <summary>Наибольшая дистанция между участниками пары.</summary>
        public const float MaxDistance = 2f;

        /// <summary>Запас сервера на задержку сети при проверке дистанции.</summary>
        public const float ServerDistanceSlack = 0.35f;

        /// <summary>
        /// Accepts only ints from Hug's value to Handshake's, inclusive. UnpackKind relies on this
        /// to reject unknown kinds.
        /// </summary>
        public static bool IsValid(int kind)
        {
            return kind >= (int)PairKind.Hug && kind <= (int)PairKind.Handshake;
        }

        /// <summary>Надпись пункта меню.</summary>
        public static string MenuLabel(PairKind kind)
        {
            switch (kind)
            {
                case PairKind.Hug:
                    return "Обнять";
                case PairKind.HighFive:
                    return "Дай пять";
                case PairKind.Handshake:
                    return "Рукопожатие";
                default:
                    return "?";
            }
        }

        /// <summary>Глагол для текста приглашения.</summary>
        public static string InviteVerb(PairKind kind)
        {
            switch (kind)
            {
                case PairKind.Hug:
                    return "обняться";
                case PairKind.HighFive:
                    return "дать пять";
                case PairKind.Handshake:
                    return "пожать руку";
                default:
                    return "что-то сделать";
            }
        }

        /// <summary>Текст приглашения: «Игрок предлагает обняться».</summary>
        public static string InviteText(string fromName, PairKind kind)
        {
            // A null or empty name falls back to the word "Игрок".
            return (string.IsNullOrEmpty(fromName) ? "Игрок" : fromName) + " предлагает " + InviteVerb(kind);
        }

        /// <summary>Клип инициатора.</summary>
        public static string ClipA(PairKind kind)
        {
            switch (kind)
            {
                case PairKind.Hug:
                    return "AN_Hug_A";
                case PairKind.HighFive:
                    return "AN_HighFive_A";
                case PairKind.Handshake:
                    return "AN_Handshake_A";
                default:
                    return null;
            }
        }

        /// <summary>Клип приглашённого.</summary>
        public static string ClipB(PairKind kind)
        {
            switch (kind)
            {
                case PairKind.Hug:
                    return "AN_Hug_B";
                case PairKind.HighFive:
                    return "AN_HighFive_B";
                case PairKind.Handshake:
                    return "AN_Handshake_B";
                default:
                    return null;
                }
        }

        /// <summary>Клип для роли; для None — null (роль не активна).</summary>
        public static string Clip(PairKind kind, PairRole role)
        {
            // Any role other than A or B, None included, gets no clip. So does a kind that has no
            // clip of its own.
            if (role == PairRole.A)
            {
                return ClipA(kind);
            }
            if (role == PairRole.B)
            {
                return ClipB(kind);
            }
            return null;
        }

        /// <summary>Расстояние между участниками: для объятий ближе.</summary>
        public static float DefaultDistance(PairKind kind)
        {
            // Every kind other than Hug, None included, gets 0.75.
            return kind == PairKind.Hug ? 0.55f : 0.75f;
        }

        /// <summary>Длительность действия в секундах.</summary>
        public static float DefaultDuration(PairKind kind)
        {
            // Kinds with no listed duration get 2 seconds, the same as HighFive.
            switch (kind)
            {
                case PairKind.Hug:
                    return 3f;
                case PairKind.HighFive:
                    return 2f;
                case PairKind.Handshake:
                    return 2.5f;
                default:
                    return 2f;
            }
        }

        /// <summary>
        /// Кодирует вид пары и роль в одно число: <c>kind*10+role</c>; 0 — пары нет.
        /// </summary>
        public static int Pack(PairKind kind, PairRole role)
        {
            // If either half is None the result is 0, the no-pair value.
            if (kind == PairKind.None || role == PairRole.None)
            {
                return 0;
            }
            return (int)kind * 10 + (int)role;
        }

        /// <summary>
        /// Splits the value by decimal digit: a packed 21 gives 21 / 10 = 2 for the kind and 21 %
        /// 10 = 1 for the role. The kind is reported only when it is valid and the last digit is A
        /// or B, so a value with one bad half decodes to None as a whole.
        /// </summary>
        public static PairKind UnpackKind(int packed)
        {
            int kind = packed / 10;
            if (!IsValid(kind) || UnpackRoleRaw(packed) == 0)
            {
                return PairKind.None;
            }
            return (PairKind)kind;
        }

        public static PairRole UnpackRole(int packed)
        {
            // Because this goes through UnpackKind, the role is dropped whenever the kind is,
            // which keeps the two halves consistent.
            if (UnpackKind(packed) == PairKind.None)
            {
                return PairRole.None;
            }
            return (PairRole)UnpackRoleRaw(packed);
        }

        /// <summary>Роль без проверки вида; неизвестное значение — None.</summary>
        private static int UnpackRoleRaw(int packed)
        {
            // Reads the last decimal digit and maps any value that is not A or B to None.
            int role = packed % 10;
            return role == (int)PairRole.A || role == (int)PairRole.B ? role : (int)PairRole.None;
        }
    }
}
