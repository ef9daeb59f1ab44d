using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Net.Interactables
{
    /// <summary>
    /// Правила взаимодействия без сцены: кто может, откуда дотянуться, какое значение следующее,
    /// когда состояние само сбрасывается, и тексты отказов. Общие для сервера и клиента.
    /// </summary>
    public static class InteractRules
    {
        /// <summary>
        /// A flush runs this long and refuses a second flush meanwhile ("flushing").
        /// </summary>
        public const float FlushSeconds = 4f;
        /// <summary>
        /// A tap left open closes itself after a minute.
        /// </summary>
        public const float WaterAutoOffSeconds = 60f;

        /// <summary>
        /// Light is the home's mood, like the time of day, and stays with the owner; doors, taps and
        /// the flush are for everyone.
        /// </summary>
        public static bool GuestAllowed(InteractAction action) => action != InteractAction.Light;

        /// <summary>
        /// Flat XZ distance, like the seat and pair checks: the marker's height above the feet does
        /// not count.
        /// </summary>
        public static bool InReach(Vector3 feet, Vector3 point, float maxDistance)
        {
            float dx = point.x - feet.x;
            float dz = point.z - feet.z;
            return dx * dx + dz * dz <= maxDistance * maxDistance;
        }

        /// <summary>
        /// Only a running flush is busy; every other state can be switched at once.
        /// </summary>
        public static bool IsBusy(InteractAction action, byte value) => action == InteractAction.Flush && value != 0;

        /// <summary>
        /// A flush always starts (1); every other action toggles between 0 and 1.
        /// </summary>
        public static byte NextValue(InteractAction action, byte current)
        {
            if (action == InteractAction.Flush) return 1;
            return current != 0 ? (byte)0 : (byte)1;
        }

        /// <summary>
        /// Seconds after which the server puts the state back to 0; 0 means it stays.
        /// </summary>
        public static float AutoResetSeconds(InteractAction action, byte value)
        {
            if (value == 0) return 0f;
            if (action == InteractAction.Flush) return FlushSeconds;
            if (action == InteractAction.Water) return WaterAutoOffSeconds;
            return 0f;
        }

        /// <summary>
        /// Lamps start lit, as their lights are authored; doors, taps and flushes start off.
        /// </summary>
        public static byte DefaultValue(InteractAction action) => action == InteractAction.Light ? (byte)1 : (byte)0;

        /// <summary>
        /// The body, radius r, crosses the door plane inside the opening: along the wall (x) within
        /// U0..U1 widened by r, across it (z) closer than r. Wall-local coordinates.
        /// </summary>
        public static bool InDoorOpening(Vector3 wallLocal, float u0, float u1, float r)
        {
            return wallLocal.x > u0 - r && wallLocal.x < u1 + r && Mathf.Abs(wallLocal.z) < r;
        }

        /// <summary>
        /// The doorway with the leaf's swing on either side: along the wall within U0..U1 widened by
        /// r, across it within the wall half-thickness plus the swing plus r.
        /// </summary>
        public static bool InDoorZone(Vector3 wallLocal, float u0, float u1, float half, float swing, float r)
        {
            return wallLocal.x > u0 - r && wallLocal.x < u1 + r && Mathf.Abs(wallLocal.z) < half + swing + r;
        }

        /// <summary>Русский текст отказа; коды вне взаимодействия — через DenyReasons.</summary>
        public static string ReasonText(string code)
        {
            switch (code)
            {
                case "no_target": return "Здесь не с чем взаимодействовать.";
                case "interact_not_ready": return "Квартира ещё загружается.";
                case "interact_seated": return "Сначала встаньте.";
                case "interact_blocked": return "Не дотянуться — мешает препятствие.";
                case "flushing": return "Вода ещё стекает.";
                case "door_blocked": return "В проёме кто-то стоит.";
                default: return DenyReasons.ToRussian(code);
            }
        }
    }
}
