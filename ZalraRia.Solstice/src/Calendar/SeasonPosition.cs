/*
 * Immutable position of a day in the calendar, built by SeasonCalendar.At, with value equality
 * over all four fields.
 */
using System;

namespace ZalraRia.Solstice.Calendar
{
    public readonly struct SeasonPosition : IEquatable<SeasonPosition>
    {
        public SeasonPosition(Season season, int dayInSeason, int dayOfYear, int daysInSeason)
        {
            Season = season;
            DayInSeason = dayInSeason;
            DayOfYear = dayOfYear;
            DaysInSeason = daysInSeason;
        }

        public Season Season { get; }

        public int DayInSeason { get; }

        public int DayOfYear { get; }

        public int DaysInSeason { get; }

        /// <summary>
        /// In a 10-day season, day 7 leaves 3 and day 10 leaves 0; the result is never negative.
        /// </summary>
        public int DaysLeft
        {
            get { return Math.Max(0, DaysInSeason - DayInSeason); }
        }

        /// <summary>
        /// Winter wraps to Spring.
        /// </summary>
        public Season Next
        {
            get { return Seasons.Next(Season); }
        }

        public bool Equals(SeasonPosition other)
        {
            return Season == other.Season
                && DayInSeason == other.DayInSeason
                && DayOfYear == other.DayOfYear
                && DaysInSeason == other.DaysInSeason;
        }

        public override bool Equals(object obj)
        {
            return obj is SeasonPosition && Equals((SeasonPosition)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplies by 397 and XORs each field; unchecked lets overflow wrap.
                int hash = (int)Season;
                hash = (hash * 397) ^ DayInSeason;
                hash = (hash * 397) ^ DayOfYear;
                hash = (hash * 397) ^ DaysInSeason;
                return hash;
            }
        }
    }
}
