/*
 * Carries a snapshot of an anchored season clock as eight plain integers, under a fixed id and
 * contract version. FromClock copies a SeasonClock in and ToTuple flattens the view. TryFromTuple
 * rebuilds a view only after checking that the fields describe one consistent clock. Equality and
 * hashing cover all eight fields, the revision included.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Integration;

/// <summary>The anchored season clock as published to other plugins.</summary>
public readonly struct SeasonClockView(
    int season, int dayInSeason, int daysInSeason, int dayOfYear, int yearLength,
    int worldDay, int anchorDay, int revision) : IEquatable<SeasonClockView>
{
    public const string Id = "cyribex.seasons.clock";

    /// <summary>The version of the published clock view layout.</summary>
    public static readonly Version ContractVersion = new(1, 0);

    public int Season { get; } = season;
    public int DayInSeason { get; } = dayInSeason;
    public int DaysInSeason { get; } = daysInSeason;
    public int DayOfYear { get; } = dayOfYear;
    public int YearLength { get; } = yearLength;
    public int WorldDay { get; } = worldDay;
    public int AnchorDay { get; } = anchorDay;
    public int Revision { get; } = revision;
    public bool Available => DaysInSeason > 0;

    /// <summary>
    /// Copies the clock's fields as they stand, taking the current season's length from DaysIn.
    /// Unlike TryFromTuple, it clamps and checks nothing.
    /// </summary>
    public static SeasonClockView FromClock(SeasonClock clock) => new(
        (int)clock.Season, clock.DayInSeason, clock.DaysIn(clock.Season), clock.DayOfYear,
        clock.YearLength, clock.WorldDay, clock.AnchorDay, clock.Revision);

    /// <summary>The published value as a tuple.</summary>
    public (int season, int dayInSeason, int daysInSeason, int dayOfYear, int yearLength, int worldDay, int anchorDay,
        int revision) ToTuple()
        => (Season, DayInSeason, DaysInSeason, DayOfYear, YearLength, WorldDay, AnchorDay, Revision);

    public static bool TryFromTuple(
        (int season, int dayInSeason, int daysInSeason, int dayOfYear, int yearLength, int worldDay, int anchorDay, int revision) tuple,
        out SeasonClockView view)
    {
        view = default;
        // An all-zero tuple is what ToTuple gives for a default view. It is accepted as that
        // unavailable view, which the daysInSeason < 1 check below would otherwise reject.
        if (tuple.daysInSeason == 0 && tuple.dayInSeason == 0 && tuple.yearLength == 0
            && tuple.worldDay == 0 && tuple.anchorDay == 0 && tuple.revision == 0
            && tuple.season == 0 && tuple.dayOfYear == 0)
        {
            view = default;
            return true;
        }
        if (tuple.season is < 0 or >= Seasons.Count) return false;
        // The ranges are inclusive at the top: with 10 days in the season and a 40-day year,
        // dayInSeason 0..10 and dayOfYear 0..40 pass.
        if (tuple.daysInSeason < 1 || tuple.yearLength < tuple.daysInSeason || tuple.dayInSeason < 0
            || tuple.dayInSeason > tuple.daysInSeason || tuple.dayOfYear < 0 || tuple.dayOfYear > tuple.yearLength) return false;
        // The anchor must lie at or before the world day and exactly dayInSeason days back: anchor
        // 40 and world 43 need dayInSeason 3. The revision is never checked.
        if (tuple.worldDay < tuple.anchorDay || tuple.worldDay - tuple.anchorDay != tuple.dayInSeason) return false;
        view = new(tuple.season, tuple.dayInSeason, tuple.daysInSeason, tuple.dayOfYear,
            tuple.yearLength, tuple.worldDay, tuple.anchorDay, tuple.revision);
        return true;
    }

    public bool Equals(SeasonClockView other) => Season == other.Season && DayInSeason == other.DayInSeason
        && DaysInSeason == other.DaysInSeason && DayOfYear == other.DayOfYear && YearLength == other.YearLength
        && WorldDay == other.WorldDay && AnchorDay == other.AnchorDay && Revision == other.Revision;

    public override bool Equals([NotNullWhen(true)] object? obj) => obj is SeasonClockView other && Equals(other);

    /// <summary>
    /// Folds the same eight fields Equals compares, using multiply-by-397 and xor. Unchecked lets
    /// the products wrap instead of throwing.
    /// </summary>
    public override int GetHashCode() => unchecked(((((((Season * 397 ^ DayInSeason) * 397 ^ DaysInSeason)
        * 397 ^ DayOfYear) * 397 ^ YearLength) * 397 ^ WorldDay) * 397 ^ AnchorDay) * 397 ^ Revision);
}
