using System;
using System.Diagnostics;

namespace ZalraRia.Solstice {
    // Which season systems did work in the current frame.
    [Flags]
    public enum SeasonFrameSystem {
        None              = 0,
        WeatherListSwap   = 1 << 0,
        EnvironmentVariants = 1 << 1,
        MusicInvalidate   = 1 << 2,
        VisualsRepaint    = 1 << 3,
        MinimapTint       = 1 << 4,
    }

    // Per-frame accounting of the season systems.
    //
    // A system that does no work in a frame records nothing, so the sampler
    // reports which systems ran rather than dividing time nobody spent among
    // all of them.
    public static class SeasonFrame {
        /// <summary>
        /// Ran only grows until ClearWork, so the caller must clear it each frame. ClearWork does
        /// not reset DayMoved or EnabledToggled.
        /// </summary>
        public static SeasonFrameSystem Ran { get; private set; }
        public static bool DayMoved { get; set; }
        public static bool EnabledToggled { get; set; }

        // Time, not only membership: which systems ran bounds a cost but
        // gives no way to say which system is expensive. Only the weather
        // swap and music recording accumulate; the rest stay membership-only.
        public static long WeatherSwapTicks { get; private set; }
        public static long MusicTicks { get; private set; }

        public static void Mark(SeasonFrameSystem system) => Ran |= system;

        /// <summary>
        /// Start value for Add. All stamps come from one stopwatch, so any two can be subtracted.
        /// </summary>
        public static long Stamp() => clock.ElapsedTicks;

        /// <summary>
        /// Ran takes every flag passed. Time is added only when the argument is exactly
        /// WeatherListSwap or MusicInvalidate, so a combined value records membership only.
        /// </summary>
        public static void Add(SeasonFrameSystem system, long startedAt) {
            Ran |= system;
            long elapsed = clock.ElapsedTicks - startedAt;
            // A start stamp later than now counts as zero time, never as negative time.
            if (elapsed < 0) elapsed = 0;
            if (system == SeasonFrameSystem.WeatherListSwap) WeatherSwapTicks += elapsed;
            else if (system == SeasonFrameSystem.MusicInvalidate) MusicTicks += elapsed;
        }

        public static void ClearWork() {
            Ran = SeasonFrameSystem.None;
            WeatherSwapTicks = 0;
            MusicTicks = 0;
        }

        /// <summary>
        /// Integer division truncates. With ticks equal to half of Frequency the result is 500, and
        /// anything under one millisecond gives 0.
        /// </summary>
        public static int Milliseconds(long ticks) {
            if (ticks <= 0) return 0;
            long frequency = Stopwatch.Frequency;
            return frequency <= 0 ? 0 : (int)(ticks * 1000 / frequency);
        }

        public static string Describe(SeasonFrameSystem systems) {
            if (systems == SeasonFrameSystem.None) return "none";
            string text = "";
            if ((systems & SeasonFrameSystem.WeatherListSwap) != 0) text = Join(text, "weather list swap");
            if ((systems & SeasonFrameSystem.EnvironmentVariants) != 0) text = Join(text, "environment variants");
            if ((systems & SeasonFrameSystem.MusicInvalidate) != 0) text = Join(text, "music invalidate");
            if ((systems & SeasonFrameSystem.VisualsRepaint) != 0) text = Join(text, "visuals repaint");
            if ((systems & SeasonFrameSystem.MinimapTint) != 0) text = Join(text, "minimap tint");
            // A value made only of bits outside the five named systems also reads "none".
            return text.Length > 0 ? text : "none";
        }

        private static string Join(string text, string name) =>
            text.Length == 0 ? name : text + ", " + name;

        /// <summary>
        /// Started once, when the type is first used.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();
    }
}
