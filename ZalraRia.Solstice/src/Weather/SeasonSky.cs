using System;

namespace ZalraRia.Solstice.Weather {
    // The clear day dimming.
    //
    // Constants only: the consumer reads these and scales the host's own
    // lighting values at render time.
    public static class SeasonSky {
        // The dimming factors for sun, ambient, directional intensity and fog.
        public const float ClearDaySun = 0.84f;
        public const float ClearDayAmbient = 0.88f;
        public const float ClearDayIntensity = 0.82f;
        public const float ClearDayFogSun = 0.9f;

        // Exactly the clear-environment names that are dimmed.
        public static bool DimsLowlandClear(string? name) =>
            string.Equals(name, "Clear Winter", StringComparison.Ordinal) ||
            string.Equals(name, "Heath clear Winter", StringComparison.Ordinal);

        // Scales one host value, leaving a non-finite value, a missing factor
        // and a negative one unscaled.
        public static float Scale(float value, float factor) {
            if (float.IsNaN(value) || float.IsInfinity(value)) return value;
            // A zero factor is accepted and gives 0. For example, Scale(10, ClearDaySun) is 8.4.
            if (float.IsNaN(factor) || factor < 0f) return value;
            return value * factor;
        }
    }
}
