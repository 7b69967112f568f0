/*
 * Keeps a persistable season clock: season, anchor day, season lengths, current world day and a
 * revision counter. SeasonClocks.Seed builds a clock from a calendar. Reconcile moves a saved
 * clock to a new world day under the current lengths, reseeding when the walk fails, and raises
 * the revision whenever stored fields change. SeasonClockText writes the clock as dot-separated
 * "s1" text and parses it back with strict checks, classifying failures as Missing, Corrupt or
 * Newer.
 */
using System;
using System.Globalization;

namespace ZalraRia.Solstice.Calendar
{
    public readonly struct SeasonClock : IEquatable<SeasonClock>
    {
        /// <summary>
        /// TryParse reports Newer for higher versions and Corrupt for lower ones.
        /// </summary>
        public const int FormatVersion = 1;

        public SeasonClock(int anchorDay, Season season, int spring, int summer, int fall, int winter, int worldDay, int revision)
        {
            AnchorDay = anchorDay;
            Season = season;
            Spring = spring;
            Summer = summer;
            Fall = fall;
            Winter = winter;
            WorldDay = worldDay;
            Revision = revision;
        }

        /// <summary>
        /// The world day just before the season's first day, which makes DayInSeason 1-based. Day
        /// 11 with 10-day seasons has anchor 10.
        /// </summary>
        public int AnchorDay { get; }

        public Season Season { get; }

        public int Spring { get; }

        public int Summer { get; }

        public int Fall { get; }

        public int Winter { get; }

        public int WorldDay { get; }

        /// <summary>
        /// Starts at 1, rises when Reconcile changes the clock and wraps back to 1.
        /// </summary>
        public int Revision { get; }

        public int YearLength { get { return Spring + Summer + Fall + Winter; } }

        public int DayInSeason { get { return WorldDay - AnchorDay; } }

        public int DaysIn(Season season)
        {
            switch (season)
            {
                case Season.Spring: return Spring;
                case Season.Summer: return Summer;
                case Season.Fall: return Fall;
                case Season.Winter: return Winter;
                // An undefined Season falls back to Spring's length.
                default: return Spring;
            }
        }

        /// <summary>
        /// Sums the lengths of earlier seasons and adds DayInSeason; Fall day 3 with 10-day seasons
        /// gives 23. An undefined Season never matches, so all four lengths are summed.
        /// </summary>
        public int DayOfYear
        {
            get
            {
                int prior = 0;
                foreach (Season season in Seasons.All)
                {
                    if (season == Season)
                        break;
                    prior += DaysIn(season);
                }
                return prior + DayInSeason;
            }
        }

        /// <summary>
        /// Builds a new calendar on each access; SeasonCalendar raises lengths below 1 to 1.
        /// </summary>
        public SeasonCalendar Calendar { get { return new SeasonCalendar(Spring, Summer, Fall, Winter); } }

        /// <summary>
        /// Compares all eight fields, including Revision.
        /// </summary>
        public bool Equals(SeasonClock other)
        {
            return AnchorDay == other.AnchorDay
                && Season == other.Season
                && Spring == other.Spring
                && Summer == other.Summer
                && Fall == other.Fall
                && Winter == other.Winter
                && WorldDay == other.WorldDay
                && Revision == other.Revision;
        }

        public override bool Equals(object obj)
        {
            return obj is SeasonClock && Equals((SeasonClock)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = AnchorDay;
                hash = (hash * 397) ^ (int)Season;
                hash = (hash * 397) ^ Spring;
                hash = (hash * 397) ^ Summer;
                hash = (hash * 397) ^ Fall;
                hash = (hash * 397) ^ Winter;
                hash = (hash * 397) ^ WorldDay;
                hash = (hash * 397) ^ Revision;
                return hash;
            }
        }
    }

    public enum ClockParse
    {
        Ok,
        Missing,
        Corrupt,
        Newer,
    }

    public static class SeasonClocks
    {
        /// <summary>
        /// Caps the loop iterations in Reconcile; the backward and forward walks share one counter.
        /// </summary>
        private const int MaximumSteps = 100000;

        public static SeasonClock Seed(int worldDay, SeasonCalendar lengths)
        {
            if (lengths == null)
                throw new ArgumentNullException("lengths");

            if (worldDay < 0)
                worldDay = 0;

            // With 10-day seasons, world day 25 is Fall day 5, so the anchor is 20 and the
            // revision is 1.
            SeasonPosition position = lengths.At(worldDay);
            return new SeasonClock(
                worldDay - position.DayInSeason,
                position.Season,
                lengths.DaysIn(Season.Spring),
                lengths.DaysIn(Season.Summer),
                lengths.DaysIn(Season.Fall),
                lengths.DaysIn(Season.Winter),
                worldDay,
                1);
        }

        public static SeasonClock Reconcile(SeasonClock saved, int worldDay, SeasonCalendar lengths)
        {
            if (lengths == null)
                throw new ArgumentNullException("lengths");

            if (worldDay < 0)
                worldDay = 0;

            // Saved revisions below 1 are treated as 1.
            int revision = saved.Revision < 1 ? 1 : saved.Revision;
            // A saved Season outside the enum cannot be walked, so the clock is reseeded with a
            // bumped revision.
            if (!Enum.IsDefined(typeof(Season), saved.Season))
                return Bump(Seed(worldDay, lengths), revision);

            int anchor = saved.AnchorDay;
            Season season = saved.Season;
            int steps = 0;
            // Walks back while the day lies before the anchor, or on a positive anchor, because
            // day 0 in a season only fits world day 0. The walk reseeds if the anchor would drop
            // below zero. Example: anchor 20 in Fall and day 15 step back to anchor 10 in Summer,
            // day 5.
            bool backward = worldDay < anchor || (worldDay == anchor && worldDay > 0);
            while (backward && steps++ < MaximumSteps)
            {
                season = Seasons.Previous(season);
                int length = lengths.DaysIn(season);
                if (anchor < length)
                    return Bump(Seed(worldDay, lengths), revision);
                anchor -= length;
                backward = worldDay < anchor || (worldDay == anchor && worldDay > 0);
            }
            // Reseeds a negative saved anchor or a day still before the anchor.
            if (anchor < 0 || worldDay < anchor)
                return Bump(Seed(worldDay, lengths), revision);

            // Walks forward while the day is past the season's end. Example: anchor 20 in Fall and
            // day 47 move to anchor 30 in Winter, then anchor 40 in Spring, giving day 7.
            while (worldDay - anchor > lengths.DaysIn(season) && steps++ < MaximumSteps)
            {
                anchor += lengths.DaysIn(season);
                season = Seasons.Next(season);
            }

            // Reseeds when the step cap ran out before the day fell inside a season.
            if (steps > MaximumSteps || worldDay - anchor > lengths.DaysIn(season))
                return Bump(Seed(worldDay, lengths), revision);

            // Lengths come from the current calendar, so a changed length alone counts as a change
            // below.
            SeasonClock result = new SeasonClock(
                anchor,
                season,
                lengths.DaysIn(Season.Spring),
                lengths.DaysIn(Season.Summer),
                lengths.DaysIn(Season.Fall),
                lengths.DaysIn(Season.Winter),
                worldDay,
                revision);
            // Every stored field except Revision is unchanged, so the revision is kept.
            if (result.AnchorDay == saved.AnchorDay
                && result.Season == saved.Season
                && result.Spring == saved.Spring
                && result.Summer == saved.Summer
                && result.Fall == saved.Fall
                && result.Winter == saved.Winter
                && result.WorldDay == saved.WorldDay)
            {
                return result;
            }

            // Any difference, even just WorldDay, raises the revision.
            return new SeasonClock(
                result.AnchorDay,
                result.Season,
                result.Spring,
                result.Summer,
                result.Fall,
                result.Winter,
                result.WorldDay,
                NextRevision(revision));
        }

        /// <summary>
        /// A reseeded clock carries the previous revision plus one.
        /// </summary>
        private static SeasonClock Bump(SeasonClock seeded, int previous)
        {
            return new SeasonClock(
                seeded.AnchorDay,
                seeded.Season,
                seeded.Spring,
                seeded.Summer,
                seeded.Fall,
                seeded.Winter,
                seeded.WorldDay,
                NextRevision(previous));
        }

        private static int NextRevision(int revision)
        {
            // Wraps to 1 at int.MaxValue and for values below 1.
            return revision < int.MaxValue && revision >= 1 ? revision + 1 : 1;
        }
    }

    public static class SeasonClockText
    {
        public const string Version = "s1";
        /// <summary>
        /// TryParse reports longer text as Corrupt before splitting it.
        /// </summary>
        public const int MaximumLength = 128;

        public static string Format(SeasonClock clock)
        {
            // Invariant culture keeps plain ASCII digits. Seed(25) with 10-day seasons formats as
            // "s1.20.2.10.10.10.10.25.1".
            return string.Join(".", new[]
            {
                Version,
                clock.AnchorDay.ToString(CultureInfo.InvariantCulture),
                ((int)clock.Season).ToString(CultureInfo.InvariantCulture),
                clock.Spring.ToString(CultureInfo.InvariantCulture),
                clock.Summer.ToString(CultureInfo.InvariantCulture),
                clock.Fall.ToString(CultureInfo.InvariantCulture),
                clock.Winter.ToString(CultureInfo.InvariantCulture),
                clock.WorldDay.ToString(CultureInfo.InvariantCulture),
                clock.Revision.ToString(CultureInfo.InvariantCulture),
            });
        }

        /// <summary>
        /// Parses and re-formats, so "s1.020.2..." comes back as "s1.20.2..."; any failure returns
        /// null.
        /// </summary>
        public static string Canonical(string text)
        {
            SeasonClock clock;
            ClockParse result;
            return TryParse(text, out clock, out result) && result == ClockParse.Ok
                ? Format(clock)
                : null;
        }

        public static bool TryParse(string text, out SeasonClock clock, out ClockParse parse)
        {
            // Callers get a default clock whenever parsing fails.
            clock = new SeasonClock();
            if (string.IsNullOrEmpty(text))
            {
                parse = ClockParse.Missing;
                return false;
            }

            // Allowed admits only digits, 's' and '.', so signs and spaces make the text Corrupt
            // here.
            if (text.Length > MaximumLength || !Allowed(text))
            {
                parse = ClockParse.Corrupt;
                return false;
            }

            string[] parts = text.Split('.');
            int version;
            // The first part must be "s" followed by digits only.
            if (parts.Length < 1 || !parts[0].StartsWith("s", StringComparison.Ordinal) || parts[0].Length < 2
                || !int.TryParse(parts[0].Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out version))
            {
                parse = ClockParse.Corrupt;
                return false;
            }

            // Checked before the part count, so a newer layout reports Newer rather than Corrupt.
            if (version > SeasonClock.FormatVersion)
            {
                parse = ClockParse.Newer;
                return false;
            }

            if (version != SeasonClock.FormatVersion || parts.Length != 9)
            {
                parse = ClockParse.Corrupt;
                return false;
            }

            int anchor, seasonIndex, spring, summer, fall, winter, worldDay, revision;
            // NumberStyles.None rules out negative numbers, so only the season's upper bound needs
            // checking. Lengths and revision must be at least 1, and worldDay at least anchor, so
            // DayInSeason is never negative.
            if (!Int(parts[1], out anchor) || !Int(parts[2], out seasonIndex) || !Int(parts[3], out spring)
                || !Int(parts[4], out summer) || !Int(parts[5], out fall) || !Int(parts[6], out winter)
                || !Int(parts[7], out worldDay) || !Int(parts[8], out revision) || seasonIndex > (int)Season.Winter
                || spring < 1 || summer < 1 || fall < 1 || winter < 1 || revision < 1 || worldDay < anchor)
            {
                parse = ClockParse.Corrupt;
                return false;
            }

            clock = new SeasonClock(anchor, (Season)seasonIndex, spring, summer, fall, winter, worldDay, revision);
            // Rejects a day past the season's end; anchor 20 and day 31 in a 10-day Fall gives 11,
            // which is Corrupt.
            if (clock.DayInSeason > clock.DaysIn(clock.Season))
            {
                clock = new SeasonClock();
                parse = ClockParse.Corrupt;
                return false;
            }
            parse = ClockParse.Ok;
            return true;
        }

        private static bool Int(string text, out int value)
        {
            // Accepts digits only, with no sign, whitespace or separators; overflow fails.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        private static bool Allowed(string text)
        {
            foreach (char c in text)
            {
                bool digit = c >= '0' && c <= '9';
                // An 's' passes here anywhere, but number parsing later rejects it outside the
                // first part.
                if (!digit && c != 's' && c != '.')
                    return false;
            }
            return true;
        }
    }
}
