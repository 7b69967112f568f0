/*
 * Tests how the season tables reshape a biome's weather pool, and how hand-written add, replace
 * and remove rules keep weights and sources while skipping names the game lacks. It also tests
 * which seasonal variants exist, when an environment refresh waits for another system to yield,
 * and which music track each season picks. Game lists the environment names that count as
 * existing, so every rule result is checked against it.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Solstice.Audio;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Weather;
using Xunit;

namespace Solstice.Tests.Library;

public class WeatherTests
{
    /// <summary>
    /// These are the names the existence check accepts; any rule output outside this list is
    /// reported as skipped.
    /// </summary>
    private static readonly string[] Game = { "Clear", "Heath clear", "Rain", "Misty", "Darklands_dark", "Snow", "SnowStorm",
        "Twilight_Snow", "Twilight_SnowStorm", "Clear Winter", "Heath clear Winter", "Snow Winter", "SnowStorm Winter",
        "Twilight_Snow Winter", "Twilight_SnowStorm Winter", "Swamp Summer", "Misty Fall" };

    /// <summary>
    /// Gives each baseline name a weight of 1, applies the season's table for the biome, and fails
    /// the test if any name it produced was missing from Game.
    /// </summary>
    private static List<string> Pool(Season season, string biome, params string[] baseline)
    {
        var skipped = new List<string>();
        var pool = EnvironmentRules.Apply(SeasonBiomeEnvironments.For(season), "", biome,
            baseline.Select(n => new EnvironmentWeight(n, 1f)), n => Game.Contains(n), skipped.Add);
        Assert.Empty(skipped);
        return pool.Select(w => w.Name).ToList();
    }

    [Fact]
    public void BiomeTableEditsEachSeasonsPool()
    {
        // In winter Meadows, Clear and Rain become their winter variants, Misty stays, and one
        // more Snow Winter is added.
        Assert.Equal(new[] { "Clear Winter", "Snow Winter", "Misty", "Snow Winter" }, Pool(Season.Winter, "Meadows", "Clear", "Rain", "Misty"));
        Assert.Equal(new[] { "Heath clear Winter", "SnowStorm Winter" }, Pool(Season.Winter, "Plains", "Heath clear", "Misty"));
        // Summer drops Rain from Meadows.
        Assert.Equal(new[] { "Clear", "Misty" }, Pool(Season.Summer, "Meadows", "Clear", "Rain", "Misty"));
        // Summer Swamp keeps the base entry and adds its variant.
        Assert.Equal(new[] { "Darklands_dark", "Swamp Summer" }, Pool(Season.Summer, "Swamp", "Darklands_dark"));
        Assert.Equal(new[] { "Clear", "Rain" }, Pool(Season.Spring, "Meadows", "Clear"));
        // Spring adds Rain to Meadows but leaves Mountain alone.
        Assert.Equal(new[] { "Clear" }, Pool(Season.Spring, "Mountain", "Clear"));
    }

    [Fact]
    public void RulesKeepSourcesSkipMissingAndForeignNames()
    {
        var rules = new SeasonEnvironmentRules();
        // The biome is matched against the display name without regard to case, so this rule
        // applies, but its environment is missing and is skipped.
        rules.Add.Add(new EnvironmentAdd("snow lowlands", "Nowhere", 1f));
        // This rule targets another biome, so it does not apply.
        rules.Add.Add(new EnvironmentAdd("Meadows", "Tempest_Storm", 1f));
        // A replacement with a missing name is skipped, and both Rain entries stay.
        rules.Replace.Add(new EnvironmentReplace("Rain", "Gone"));
        rules.Remove.Add(new EnvironmentRemove("Other", "Clear"));
        // The source object must travel unchanged with the entry it came with.
        var source = new object();
        var skipped = new List<string>();
        var pool = EnvironmentRules.Apply(rules, "Snow Lowlands", "SnowLowlands",
            new[] { new EnvironmentWeight("Clear", 2f, source), new EnvironmentWeight("Rain", 1f), new EnvironmentWeight("Rain", 1f) },
            n => n != "Nowhere" && n != "Gone", skipped.Add);
        Assert.Equal(new[] { "Clear", "Rain", "Rain" }, pool.Select(w => w.Name));
        Assert.Same(source, pool[0].Source);
        // Skipped names are reported in the order their rules ran.
        Assert.Equal(new[] { "Nowhere", "Gone" }, skipped);
    }

    [Fact]
    public void VariantsComeFromTheTableWithTheirSources()
    {
        var all = EnvironmentVariants.All;
        // Each variant names the base environment it derives from and carries its own colour
        // channels.
        Assert.Contains(all, v => v.Name == "Clear Winter" && v.Source == "Clear" && v.Red == 186);
        Assert.Contains(all, v => v.Name == "Swamp Summer" && v.Source == "Darklands_dark" && v.Red == 255);
        Assert.Contains(all, v => v.Name == "Twilight_SnowStorm Winter" && v.Source == "Twilight_SnowStorm");
        Assert.Contains(all, v => v.Name == "Misty Fall" && v.Green == 112);
        Assert.DoesNotContain(all, v => v.Name == "Rain");
        // The base of every variant must itself be in the game list.
        Assert.All(all, v => Assert.Contains(v.Source, Game));
        Assert.True(SeasonSky.DimsLowlandClear("Heath clear Winter"));
        // Clear-day sun scaling turns 10 into 8.4.
        Assert.Equal(8.4f, SeasonSky.Scale(10, SeasonSky.ClearDaySun), 3);
    }

    [Fact]
    public void RefreshWaitsForTheYieldButNotForever()
    {
        // A forced environment outranks a tempest as the reason to yield.
        Assert.Equal(YieldReason.ForcedEnvironment, WeatherYield.Decide(true, true, true).Reason);
        Assert.Equal(YieldReason.TempestEvent, WeatherYield.Decide(true, true, false).Reason);
        Assert.False(WeatherYield.Decide(true, false, false).Yield);

        var refresh = new EnvironmentRefresh();
        // Without a request there is nothing to refresh.
        Assert.False(refresh.Tick(0, default));
        refresh.Request(100);
        // The second request does not move the deadline set by the first one at 100.
        refresh.Request(500);
        var holding = WeatherYield.Decide(true, true, false);
        Assert.False(refresh.Tick(3699, holding));
        // While another system holds the weather, the refresh waits until 3600 after the first
        // request, so it fires at 3700 and not at 3699.
        Assert.True(refresh.Tick(3700, holding));
        Assert.False(refresh.Pending);
        refresh.Request(10);
        // With nothing holding the weather, the refresh runs on the next tick after the request.
        Assert.True(refresh.Tick(11, WeatherYield.Decide(false, false, false)));
    }

    [Fact]
    public void MusicPicksTheSeasonsTrackAndLeavesReservedOnes()
    {
        var tracks = new[]
        {
            new MusicTrack("meadows", true, true), new MusicTrack("plains", true, true),
            new MusicTrack("mountain_night", false, true), new MusicTrack("mountain", true, true),
            new MusicTrack("deepnorth", true, false), new MusicTrack("boss_mountain", true, true),
        };
        // The result is the index of the chosen track, or -1 to leave the music as it is.
        Assert.Equal(1, SeasonMusic.Select(Season.Summer, "blackforest", tracks, tracks.Length));
        Assert.Equal(2, SeasonMusic.Select(Season.Winter, "meadows", tracks, tracks.Length));
        // Winter and fall in Meadows pick different tracks, at indexes 2 and 3.
        Assert.Equal(3, SeasonMusic.Select(Season.Fall, "meadows", tracks, tracks.Length));
        Assert.Equal(-1, SeasonMusic.Select(Season.Spring, "meadows", tracks, tracks.Length));
        // Combat, and also an empty track count, leave the music alone.
        Assert.Equal(-1, SeasonMusic.Select(Season.Summer, "combat", tracks, tracks.Length));
        Assert.Equal(-1, SeasonMusic.Select(Season.Summer, "blackforest", tracks, 1 - 1));
        // Location tracks count as reserved.
        Assert.True(SeasonMusic.IsReserved("location_crypt"));
    }
}
