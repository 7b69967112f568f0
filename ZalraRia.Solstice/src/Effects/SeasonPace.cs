using System.Globalization;

namespace ZalraRia.Solstice.Effects
{
    public enum SeasonPaceKind
    {
        Full,
        Slowed,
        Paused
    }

    /// <summary>
    /// How fast the season clock runs, read as plain words.
    /// </summary>
    public static class SeasonPace
    {
        /// <summary>A multiplier below 1 slows the clock, and 0 or negative stops it outright.</summary>
        public static SeasonPaceKind Kind(float multiplier)
        {
            // NaN and negative infinity pause the clock. Positive infinity counts as full speed.
            if (float.IsNaN(multiplier) || float.IsNegativeInfinity(multiplier) || multiplier <= 0) return SeasonPaceKind.Paused;
            if (multiplier < 1) return SeasonPaceKind.Slowed;
            return SeasonPaceKind.Full;
        }

        /// <summary>
        /// Whole days of the season left, counting this one.
        /// </summary>
        public static int DaysLeft(int dayInSeason, int daysInSeason)
        {
            if (daysInSeason < 1) return 0;
            // A day of 0 or less returns the whole season, and a day past the end clamps to 1.
            // Example: with 10 days, day 3 gives 8 and day 12 gives 1.
            if (dayInSeason <= 0) return daysInSeason;
            int left = daysInSeason - dayInSeason + 1;
            return left < 1 ? 1 : left;
        }

        /// <summary>
        /// The hover line's text. A held season shows no day count, and an empty
        /// template gives no line at all.
        /// </summary>
        public static string FormatHover(bool held, string season, int daysLeft, string heldText, string countedText)
        {
            if (string.IsNullOrEmpty(season)) return "";
            // heldText receives the season as {0}. countedText receives the season as {0} and the
            // days left as {1}. Both are formatted with the invariant culture.
            if (held) return string.IsNullOrEmpty(heldText) ? "" : string.Format(
                CultureInfo.InvariantCulture, heldText, season);
            return string.IsNullOrEmpty(countedText) ? "" : string.Format(
                CultureInfo.InvariantCulture, countedText, season, daysLeft);
        }
    }
}
