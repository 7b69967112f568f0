/*
 * Pins down the season calendar library: how world days map to seasons, how a saved season clock
 * is written to text and parsed back, how that clock is reconciled with the current world day, how
 * elapsed seconds are scaled by per-season rates, and how night lengths are blended. Every test
 * builds its own calendar and clock, so none depends on another's state.
 */
using ZalraRia.Solstice.Calendar;
using Xunit;

namespace Solstice.Tests.Library;

public class CalendarTests
{
    /// <summary>
    /// Ten-day seasons make a 40-day year: day 11 opens summer, day 41 wraps to spring day 1 with
    /// day of year 1, and day 0 reports zero for both counts.
    /// </summary>
    [Theory]
    [InlineData(0, Season.Spring, 0, 0)]
    [InlineData(10, Season.Spring, 10, 10)]
    [InlineData(11, Season.Summer, 1, 11)]
    [InlineData(25, Season.Fall, 5, 25)]
    [InlineData(40, Season.Winter, 10, 40)]
    [InlineData(41, Season.Spring, 1, 1)]
    public void DefaultCalendarPlacesDays(int day, Season season, int dayInSeason, int dayOfYear)
    {
        var position = SeasonCalendar.Default.At(day);
        Assert.Equal(season, position.Season);
        Assert.Equal(dayInSeason, position.DayInSeason);
        Assert.Equal(dayOfYear, position.DayOfYear);
    }

    [Fact]
    public void UnevenLengthsAndZeroLengthsAreRaised()
    {
        // The zero-length summer is raised to one day, so the year is 3+1+5+2 = 11: spring is days
        // 1–3, summer day 4, fall days 5–9 and winter days 10–11.
        var calendar = new SeasonCalendar(3, 0, 5, 2);
        Assert.Equal(11, calendar.YearLength);
        Assert.Equal(Season.Summer, calendar.SeasonOf(4));
        Assert.Equal(Season.Fall, calendar.SeasonOf(5));
        Assert.Equal(2, calendar.At(11).DayInSeason);
        Assert.Equal(0, new SeasonPosition(Season.Fall, 12, 0, 10).DaysLeft);
        Assert.Equal(Season.Spring, Seasons.Next(Season.Winter));
        Assert.Equal(Season.Winter, Seasons.Previous(Season.Spring));
    }

    [Fact]
    public void ClockTextRoundTrips()
    {
        // The text reads as version s1, anchor day 20 where fall began, season index 2, the four
        // season lengths, world day 23 and revision 1.
        var clock = SeasonClocks.Seed(23, SeasonCalendar.Default);
        string text = SeasonClockText.Format(clock);
        Assert.Equal("s1.20.2.10.10.10.10.23.1", text);
        Assert.True(SeasonClockText.TryParse(text, out var back, out var parse));
        Assert.Equal(ClockParse.Ok, parse);
        Assert.Equal(clock, back);
        Assert.Equal(text, SeasonClockText.Canonical(text));
    }

    /// <summary>
    /// Each row alters one field of that text. A higher version tag is Newer. A missing field,
    /// season 9, day 35 past the fall that began at 20, day 19 before the anchor, a zero length or
    /// trailing text are all Corrupt.
    /// </summary>
    [Theory]
    [InlineData(null, ClockParse.Missing)]
    [InlineData("", ClockParse.Missing)]
    [InlineData("s2.20.2.10.10.10.10.23.1", ClockParse.Newer)]
    [InlineData("s1.20.2.10.10.10.10.23", ClockParse.Corrupt)]
    [InlineData("s1.20.9.10.10.10.10.23.1", ClockParse.Corrupt)]
    [InlineData("s1.20.2.10.10.10.10.35.1", ClockParse.Corrupt)]
    [InlineData("s1.20.2.10.10.10.10.19.1", ClockParse.Corrupt)]
    [InlineData("s1.20.2.0.10.10.10.23.1", ClockParse.Corrupt)]
    [InlineData("s1.20.2.10.10.10.10.23.1x", ClockParse.Corrupt)]
    public void ClockTextRejects(string text, ClockParse expected)
    {
        Assert.False(SeasonClockText.TryParse(text, out _, out var parse));
        Assert.Equal(expected, parse);
        Assert.Null(SeasonClockText.Canonical(text));
    }

    [Fact]
    public void ReconcileWalksForwardAndKeepsTheAnchorAcrossLengthChanges()
    {
        var seeded = SeasonClocks.Seed(5, SeasonCalendar.Default);
        Assert.Equal(0, seeded.AnchorDay);

        var sameDay = SeasonClocks.Reconcile(seeded, 5, SeasonCalendar.Default);
        Assert.Equal(seeded, sameDay);

        // Day 27 falls in fall (days 21–30), so the clock moves to anchor 20 and day in season 7,
        // and its revision rises from 1 to 2.
        var later = SeasonClocks.Reconcile(seeded, 27, SeasonCalendar.Default);
        Assert.Equal(Season.Fall, later.Season);
        Assert.Equal(20, later.AnchorDay);
        Assert.Equal(7, later.DayInSeason);
        Assert.Equal(2, later.Revision);

        // A longer spring keeps the season under way: day 15 is still spring.
        var longer = SeasonClocks.Reconcile(seeded, 15, new SeasonCalendar(20, 10, 10, 10));
        Assert.Equal(Season.Spring, longer.Season);
        Assert.Equal(15, longer.DayInSeason);
    }

    [Fact]
    public void ReconcileReseedsWhenTheWorldDayWentBackBeforeTheClock()
    {
        var saved = new SeasonClock(30, Season.Winter, 10, 10, 10, 10, 35, 4);
        // World day 3 is before the saved day 35, so the clock restarts at spring day 3, yet the
        // revision still rises from 4 to 5 rather than resetting.
        var back = SeasonClocks.Reconcile(saved, 3, SeasonCalendar.Default);
        Assert.Equal(Season.Spring, back.Season);
        Assert.Equal(3, back.DayInSeason);
        Assert.Equal(5, back.Revision);
    }

    [Fact]
    public void ScaledTimeWalksBackAcrossSeasons()
    {
        // Day length 100 s, now in summer day 1 (world day 11 -> seconds 1100..1200).
        double scaled = SeasonTime.Scale(150, 1150, 100, SeasonCalendar.Default,
            season => season == Season.Summer ? 2 : 0.5);
        // 50 s of summer at 2, then 100 s of spring at 0.5.
        Assert.Equal(150, scaled, 3);
        // A negative span yields 0, and a day length of 0 returns the span of 7 unscaled.
        Assert.Equal(0, SeasonTime.Scale(-1, 1150, 100, SeasonCalendar.Default, _ => 2));
        Assert.Equal(7, SeasonTime.Scale(7, 1150, 0, SeasonCalendar.Default, _ => 2));
    }

    [Fact]
    public void NightLengthBlendsTowardNeighbours()
    {
        int Night(Season s) => s == Season.Winter ? 50 : s == Season.Spring ? 30 : 10;
        var calendar = SeasonCalendar.Default;
        // Spring keeps its own 30 without blending and in mid-season. On day 1 it is pulled 8 of
        // the 20 points toward winter's 50, giving 38, and on day 10 it is pulled toward summer's
        // 10.
        Assert.Equal(30, NightLength.For(calendar, Night, Season.Spring, 1, false));
        Assert.Equal(30, NightLength.For(calendar, Night, Season.Spring, 5, true));
        Assert.Equal(38, NightLength.For(calendar, Night, Season.Spring, 1, true));
        Assert.True(NightLength.For(calendar, Night, Season.Spring, 10, true) < 30);
        Assert.Equal(0.15f, NightLength.DayStartFraction(30), 3);
    }
}
