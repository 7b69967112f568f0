/*
 * Holds each season's length and maps an absolute day to its day of year, season and 1-based day
 * in season. Within a year, days run from 1 to YearLength. A multiple of YearLength maps to the
 * last day, and day 0 maps to 0.
 */
using System;

namespace ZalraRia.Solstice.Calendar
{
    public sealed class SeasonCalendar
    {
        public static readonly SeasonCalendar Default = new SeasonCalendar(10, 10, 10, 10);

        private readonly int[] days;

        public SeasonCalendar(int spring, int summer, int fall, int winter)
        {
            // Lengths below 1 become 1, so YearLength is at least 4 and the modulo below never
            // divides by zero.
            days = new[]
            {
                Math.Max(1, spring),
                Math.Max(1, summer),
                Math.Max(1, fall),
                Math.Max(1, winter),
            };
            YearLength = days[0] + days[1] + days[2] + days[3];
        }

        public int YearLength { get; }

        public int DaysIn(Season season)
        {
            return days[(int)season];
        }

        public int DayOfYear(int day)
        {
            if (day < 0)
                day = 0;

            // With a 40-day year, day 40 gives 40, day 41 gives 1 and day 0 gives 0.
            int year = day % YearLength;
            return year == 0 && day != 0 ? YearLength : year;
        }

        public Season SeasonOf(int day)
        {
            int year = DayOfYear(day);
            int start = 0;
            foreach (Season season in Seasons.All)
            {
                start += DaysIn(season);
                // With 10-day seasons, day 10 is still Spring and day 11 is Summer; day 0 falls in
                // Spring.
                if (year <= start)
                    return season;
            }
            return Season.Winter;
        }

        public int DayInSeason(int day)
        {
            int year = DayOfYear(day);
            int start = 0;
            int length = 0;
            foreach (Season season in Seasons.All)
            {
                length = DaysIn(season);
                // With 10-day seasons, day 11 gives 1 and day 20 gives 10; day 0 gives 0.
                if (year <= start + length)
                    return year - start;

                start += length;
            }
            return year < start ? year - start : length;
        }

        public SeasonPosition At(int day)
        {
            Season season = SeasonOf(day);
            return new SeasonPosition(season, DayInSeason(day), DayOfYear(day), DaysIn(season));
        }
    }
}
