using System;
using System.Diagnostics.CodeAnalysis;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Integration;

/// <summary>The published season view: the phase the calendar resolves (SeasonCalendar.At),
/// as whole numbers another assembly can read without a reference to this one.</summary>
/// <param name="season">Season as its ordinal.</param>
/// <param name="dayInSeason">Whole days elapsed into the current season, 0..daysInSeason.</param>
/// <param name="daysInSeason">Length of the current season.</param>
/// <param name="dayOfYear">Day coordinate within the current year, 0..yearLength.</param>
/// <param name="yearLength">The year's length.</param>
/// <param name="revision">The publication revision.</param>
public readonly struct SeasonView(int season, int dayInSeason, int daysInSeason, int dayOfYear, int yearLength,
    int revision) : IEquatable<SeasonView>
{
    public const string Id = "cyribex.seasons.view";

    /// <summary>The version of the SeasonView layout, so a consumer can refuse a layout it does
    /// not know.</summary>
    public static readonly Version ContractVersion = new(1, 0);

    public int Season { get; } = season;
    public int DayInSeason { get; } = dayInSeason;
    public int DaysInSeason { get; } = daysInSeason;
    public int DayOfYear { get; } = dayOfYear;
    public int YearLength { get; } = yearLength;
    public int Revision { get; } = revision;

    /// <summary>True once a season length is known. Until then no division by DaysInSeason is
    /// meaningful.</summary>
    public bool Available => DaysInSeason > 0;

    /// <summary>The view of the calendar at a day.</summary>
    /// <param name="calendar">The era's calendar.</param>
    /// <param name="day">The day to resolve.</param>
    /// <param name="forced">A season to report instead of the calendar's; the day in season is
    /// clamped to its length.</param>
    public static SeasonView Read(SeasonCalendar calendar, int day, Season? forced = null)
    {
        if (calendar == null) throw new ArgumentNullException(nameof(calendar));
        // Read with the calendar's own phase. The forced season replaces only the season reported,
        // not the day.
        var position = calendar.At(day);
        var season = forced ?? position.Season;
        var length = calendar.DaysIn(season);
        return new(
            (int)season,
            Math.Min(position.DayInSeason, length),
            length,
            position.DayOfYear,
            calendar.YearLength,
            revision: 0);
    }

    /// <summary>The same view for a SeasonClock already computed, e.g. by anchored geometry.</summary>
    public static SeasonView FromClock(SeasonClock clock, Season? forced = null)
    {
        var season = forced ?? clock.Season;
        var length = clock.DaysIn(season);
        // Clamped at both ends, so a negative clock day reports 0.
        var dayInSeason = Math.Min(Math.Max(0, clock.DayInSeason), length);
        return new((int)season, dayInSeason, length, clock.DayOfYear, clock.YearLength, revision: 0);
    }

    /// <summary>The same phase with its publication revision stamped.</summary>
    public SeasonView WithRevision(int revision) => new(Season, DayInSeason, DaysInSeason, DayOfYear, YearLength, revision);

    /// <summary>The view as the (Season, DayInSeason, DaysInSeason, DayOfYear, YearLength,
    /// Revision) tuple that crosses the public boundary, so the consumer needs no reference
    /// to this type.</summary>
    public Tuple<int, int, int, int, int, int> ToTuple()
        => Tuple.Create(Season, DayInSeason, DaysInSeason, DayOfYear, YearLength, Revision);

    /// <summary>Inverse of ToTuple. Throws on a tuple that is not a valid view.</summary>
    public static SeasonView FromTuple(Tuple<int, int, int, int, int, int> tuple)
    {
        if (!TryFromTuple(tuple, out var view))
            throw new ArgumentException("Invalid season reading.", nameof(tuple));
        return view;
    }

    /// <summary>Checks that the tuple denotes one of the Season values and a consistent phase
    /// before building the view.</summary>
    public static bool TryFromTuple(
        Tuple<int, int, int, int, int, int>? tuple,
        out SeasonView view)
    {
        view = default;
        if (tuple == null) return false;
        if (tuple.Item1 is < 0 or >= Seasons.Count) return false;
        // Unlike SeasonClockView, a length of 0 is accepted here, so an unavailable view survives
        // the round trip.
        if (tuple.Item3 < 0 || tuple.Item5 < tuple.Item3
            || tuple.Item2 < 0 || tuple.Item2 > tuple.Item3
            || tuple.Item4 < 0 || tuple.Item4 > tuple.Item5) return false;
        view = new(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4, tuple.Item5, tuple.Item6);
        return true;
    }

    /// <summary>Whether every phase field agrees, the revision included.</summary>
    public bool Equals(SeasonView other)
        => Season == other.Season
           && DayInSeason == other.DayInSeason && DaysInSeason == other.DaysInSeason
           && DayOfYear == other.DayOfYear && YearLength == other.YearLength && Revision == other.Revision;

    public override bool Equals(object? obj) => obj is SeasonView other && Equals(other);

    /// <remarks>Revision is mixed in, because Equals includes it.</remarks>
    public override int GetHashCode() => unchecked(((((Season * 397 ^ DayInSeason) * 397 ^ DaysInSeason) * 397
        ^ DayOfYear) * 397 ^ YearLength) * 397 ^ Revision);
}

/// <summary>The single place a published SeasonView's revision is decided: the revision
/// advances whenever the phase changes.</summary>
public sealed class SeasonViewRevision
{
    private int revision;
    private bool seen;
    private SeasonView last;

    /// <summary>The revision to stamp onto the view just observed.</summary>
    public int Observe(SeasonView view)
    {
        // The stored phase is revision-stripped: only the phase fields participate in
        // the comparison.
        var content = view.WithRevision(0);
        // The first observe always counts as a change. Revisions therefore start at 1, and 0 stays
        // the unstamped value.
        if (!seen || !content.Equals(last))
        {
            seen = true;
            last = content;
            // Equal phases in a row keep the revision. Any phase change, including back to an
            // earlier one, advances it.
            revision++;
        }

        return revision;
    }

    /// <remarks>Observes the view first, then returns it stamped with the resulting revision.</remarks>
    public SeasonView Stamp(SeasonView view) => view.WithRevision(Observe(view));
}
