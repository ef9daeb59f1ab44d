using System;
using UnityEngine;

namespace RalteVio.Net.Lighting
{
    /// <summary>
    /// Режимы времени суток дома и расчёт фазы (0 = день, 1 = вечер, как CozyTime).
    /// Авто — фаза по часам машины; день и вечер выбирает хозяин.
    /// </summary>
    public static class TimeOfDayMath
    {
        public const int Auto = 0;
        public const int Day = 1;
        public const int Evening = 2;

        /// <summary>Button and guest text; any unknown mode (the menu passes -1) reads as auto.</summary>
        public static string ModeLabel(int mode)
        {
            switch (mode)
            {
                case Day: return "день";
                case Evening: return "вечер";
                default: return "авто";
            }
        }

        /// <summary>Auto → day → evening → auto; an unknown mode starts the cycle at auto.</summary>
        public static int NextMode(int mode) => mode >= Auto && mode < Evening ? mode + 1 : Auto;

        /// <summary>The phase a fixed mode holds; auto has none and reads as day.</summary>
        public static float ModePhase(int mode) => mode == Evening ? 1f : 0f;

        /// <summary>
        /// Phase from the machine's local clock: day 07:00–17:00, evening falls 17:00–20:00, evening
        /// 20:00–05:00, morning rises 05:00–07:00. For example 18:30 gives 0.5.
        /// </summary>
        public static float MachineAutoPhase()
        {
            float h = (float)DateTime.Now.TimeOfDay.TotalHours;
            if (h >= 7f && h < 17f) return 0f;
            if (h >= 17f && h < 20f) return (h - 17f) / 3f;
            if (h >= 5f && h < 7f) return 1f - (h - 5f) / 2f;
            return 1f;
        }

        /// <summary>
        /// Moves the phase toward the target at a steady rate, a full 0↔1 swing taking
        /// fullSwingSeconds, so the light never jumps; a non-positive duration jumps at once.
        /// </summary>
        public static float Step(float current, float target, float dt, float fullSwingSeconds)
        {
            if (fullSwingSeconds <= 0f) return target;
            return Mathf.MoveTowards(current, target, Mathf.Max(0f, dt) / fullSwingSeconds);
        }
    }
}
