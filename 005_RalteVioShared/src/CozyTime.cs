using System;
using UnityEngine;

namespace RalteVio.Shared
{
    /// <summary>
    /// The home's time of day as one number: 0 = day, 1 = deep evening, 0.5 and above
    /// counts as evening.
    /// </summary>
    public static class CozyTime
    {
        /// <summary>
        /// Kept within 0..1 by Set, the only writer.
        /// </summary>
        private static float phase;

        /// <summary>0 = day, 1 = evening.</summary>
        public static float Phase
        {
            get { return phase; }
        }

        public static bool IsEvening
        {
            get { return phase >= 0.5f; }
        }

        /// <summary>Fires on every change of the phase.</summary>
        public static event Action<float> Changed;

        /// <summary>Fires only when the evening flag flips.</summary>
        public static event Action<bool> EveningChanged;

        public static void Set(float value)
        {
            // Out-of-range input is clamped, so Set(2) means full evening.
            value = Mathf.Clamp01(value);
            // Changes too small to matter raise no events.
            if (Mathf.Approximately(value, phase))
            {
                return;
            }

            // Read before overwriting so the flip can be detected.
            bool wasEvening = phase >= 0.5f;
            phase = value;
            if (Changed != null)
            {
                // Changed sees the new phase already stored, so handlers reading Phase agree with
                // the argument.
                Changed(phase);
            }

            bool isEvening = value >= 0.5f;
            // Crossing 0.5 either way fires once; going from 0.6 to 0.9 does not.
            if (isEvening != wasEvening && EveningChanged != null)
            {
                EveningChanged(isEvening);
            }
        }
    }
}
