/*
 * Gives a season's night length from nightOf. When gradual is set, it interpolates so the value
 * equals the season's own value on its middle day or days and blends toward the neighbouring
 * season's value on either side. DayStartFraction turns a night length into a fraction of the day.
 */
using System;

namespace ZalraRia.Solstice.Calendar
{
    public static class NightLength
    {
        public static int For(SeasonCalendar calendar, Func<Season, int> nightOf, Season season, int dayInSeason, bool gradual)
        {
            if (calendar == null)
                throw new ArgumentNullException("calendar");
            if (nightOf == null)
                throw new ArgumentNullException("nightOf");

            int fraction = nightOf(season);
            if (!gradual)
                return fraction;

            // A 10-day season has lower = upper = 5. A 9-day season gives middle 4.5, so lower is
            // 4 and upper is 5.
            int days = calendar.DaysIn(season);
            float middle = days / 2f;
            int upper = (int)Math.Ceiling(middle);
            int lower = (int)Math.Floor(middle);
            if (dayInSeason == lower || dayInSeason == upper)
                return fraction;

            // Before the middle, blends from the previous season. If both seasons have 10 days,
            // lead is 5 and day 2 gives t = 7/10.
            if (dayInSeason < lower)
            {
                Season previous = Seasons.Previous(season);
                int before = calendar.DaysIn(previous);
                upper = (int)Math.Ceiling(before / 2f);
                int lead = before - upper;
                return Round(Lerp(nightOf(previous), fraction, (dayInSeason + lead) / (float)(lower + lead)));
            }

            // After the middle, blends toward the next season. If both seasons have 10 days, day 8
            // gives t = 3/(5+5) = 0.3.
            if (dayInSeason > upper)
            {
                Season next = Seasons.Next(season);
                lower = (int)Math.Floor(calendar.DaysIn(next) / 2f);
                int trail = days - upper;
                return Round(Lerp(fraction, nightOf(next), (dayInSeason - upper) / (float)(lower + trail)));
            }

            return fraction;
        }

        public static float DayStartFraction(int nightLength)
        {
            // For example, 30 gives 0.15.
            return nightLength / 2f / 100f;
        }

        private static float Lerp(float a, float b, float t)
        {
            // t is clamped to 0..1, so the result stays between a and b.
            return a + (b - a) * Math.Min(1f, Math.Max(0f, t));
        }

        private static int Round(float value)
        {
            // Math.Round rounds midpoints to the nearest even integer.
            return (int)Math.Round(value);
        }
    }
}
