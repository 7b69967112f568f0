/*
 * Converts elapsed seconds into season-weighted time. ScaleAt walks backward from now across
 * season starts, multiplying each slice by that season's multiplier. It falls back to the
 * day-weighted yearly average when the step cap runs out. Scale first finds the season and day for
 * now from the calendar.
 */
using System;

namespace ZalraRia.Solstice.Calendar
{
    public static class SeasonTime
    {
        private const int MaximumSteps = 100000;

        public static double StartOfSeason(double now, double dayLengthSeconds, SeasonCalendar calendar)
        {
            if (calendar == null)
                throw new ArgumentNullException("calendar");

            // With day length 100 and now 2550, day is 25, which is Fall day 5, so the start is
            // 2500 - 400 = 2100.
            int day = (int)(now / dayLengthSeconds);
            SeasonPosition position = calendar.At(day);
            return day * dayLengthSeconds - Math.Max(0, position.DayInSeason - 1) * dayLengthSeconds;
        }

        public static double Scale(double elapsed, double now, double dayLengthSeconds, SeasonCalendar calendar,
            Func<Season, double> multiplierOf)
        {
            if (calendar == null)
                throw new ArgumentNullException("calendar");

            // Passes Spring day 0 on invalid input; ScaleAt then returns elapsed unscaled.
            if (dayLengthSeconds <= 0 || double.IsNaN(now) || double.IsInfinity(now))
                return ScaleAt(elapsed, now, dayLengthSeconds, calendar, multiplierOf, Season.Spring, 0);

            int day = (int)(now / dayLengthSeconds);
            SeasonPosition position = calendar.At(day);
            return ScaleAt(elapsed, now, dayLengthSeconds, calendar, multiplierOf, position.Season, position.DayInSeason);
        }

        public static double ScaleAt(double elapsed, double now, double dayLengthSeconds, SeasonCalendar calendar,
            Func<Season, double> multiplierOf, Season season, int dayInSeason)
        {
            if (calendar == null)
                throw new ArgumentNullException("calendar");
            if (multiplierOf == null)
                throw new ArgumentNullException("multiplierOf");

            // NaN or non-positive elapsed time yields 0.
            if (double.IsNaN(elapsed) || elapsed <= 0)
                return 0;
            if (dayLengthSeconds <= 0 || double.IsNaN(now) || double.IsInfinity(now) || double.IsInfinity(elapsed))
                return elapsed;

            if (dayInSeason < 0)
                dayInSeason = 0;

            double seasonStart = (int)(now / dayLengthSeconds) * dayLengthSeconds
                - Math.Max(0, dayInSeason - 1) * dayLengthSeconds;
            double remaining = elapsed;
            double scaled = 0;
            for (int steps = 0; steps < MaximumSteps; steps++)
            {
                // current is the time from the season's start to now. Example: Fall multiplier 2,
                // Summer multiplier 1, now 2550, start 2100 and elapsed 600. Fall adds 450 × 2 =
                // 900, then Summer adds 150 × 1, giving 1050.
                double current = now - seasonStart;
                double portion = Math.Min(remaining, current);
                scaled += portion * multiplierOf(season);

                // Subtracts the whole slice, so a value of zero or less means the elapsed time is
                // used up.
                remaining -= current;
                if (remaining <= 0)
                    return scaled;

                now = seasonStart;
                season = Seasons.Previous(season);
                seasonStart -= calendar.DaysIn(season) * dayLengthSeconds;
            }

            // Time left after MaximumSteps iterations uses the yearly average.
            return scaled + remaining * YearAverage(calendar, multiplierOf);
        }

        private static double YearAverage(SeasonCalendar calendar, Func<Season, double> multiplierOf)
        {
            double weighted = 0;
            foreach (Season season in Seasons.All)
                weighted += calendar.DaysIn(season) * multiplierOf(season);
            // YearLength is at least 4, so the division is defined.
            return weighted / calendar.YearLength;
        }
    }
}
