/*
 * Checks the seasonal weather through HostRun queries: each biome's weather pool swaps in winter
 * variants, and a variant that does not exist is skipped with a single logged notice. It also
 * checks that the season's weather reset waits while the environment is forced or an event is
 * running, that cloned and tinted variants go away when the plugin is disabled or stopped, and
 * that music follows the season.
 */
using System.Linq;
using Xunit;

namespace Solstice.Tests.Runtime;

public class WeatherJobTests
{
    [Fact]
    public void WeatherPoolFollowsTheSeasonAndSkipsMissingEnvironments()
    {
        // The --trace argument lets the run print the notice counted at the end of this test.
        using var run = new HostRun(null, "--trace");
        Assert.Contains("Meadows: Clear 1, Rain 0.5, Misty 0.5, Rain 0.5", run.Run("pool Meadows"));
        run.Run("set Cheats.Season Override = Winter");
        Assert.Contains("Meadows: Clear Winter 1, Snow Winter 0.5, Misty 0.5, Snow Winter 1", run.Run("pool Meadows"));
        Assert.Contains("Plains: Heath clear Winter 1, SnowStorm Winter 0.5", run.Run("pool Plains"));

        // Removing the storm environments leaves the winter pool for Mistlands with one variant
        // that does not exist.
        EnvMan.instance.m_environments.RemoveAll(e => e.m_name.StartsWith("Twilight_SnowStorm"));
        string output = run.Run("pool Mistlands", "pool Mistlands");
        Assert.Contains("Mistlands: Clear Winter 1, Twilight_Snow Winter 1", output);
        // Splitting on the notice gives one more piece than it has matches, so the test shows the
        // notice is logged only once over two queries.
        Assert.Equal(1, output.Split("Seasonal environment Twilight_SnowStorm Winter does not exist in this game").Length - 1);
    }

    [Fact]
    public void WeatherResetWaitsForForcedEnvironmentAndEvents()
    {
        using var run = new HostRun(null, "--trace");
        // With an environment forced and an event running when the season changes, the reset is
        // held back first by the forced environment, then by the event.
        run.Run("force Misty", "event local", "skip 10", "wait 6");
        Assert.Contains("weather reset waiting, yielding to ForcedEnvironment", run.Run("cap cyribex.diagnostics.com.cyribex.solstice"));
        run.Run("force off", "wait 6");
        Assert.Contains("weather reset waiting, yielding to TempestEvent", run.Run("cap cyribex.diagnostics.com.cyribex.solstice"));
        Assert.Contains("Weather reset for the new season.", run.Run("event off", "wait 6"));
        Assert.Contains("weather reset idle", run.Run("cap cyribex.diagnostics.com.cyribex.solstice"));
    }

    [Fact]
    public void VariantsAreClonedTintedAndRemovedWhenOff()
    {
        using var run = new HostRun();
        string envs = run.Run("envs");
        // Variants are clones under new names, and the DoesNotContain checks require their colours
        // and flags to differ from those exact values.
        Assert.Contains("Clear Winter: night fog RGBA(0.385, 0.413, 0.489, 1.000), night sun RGBA(0.450, 0.478, 0.554, 1.000), day sun RGBA(0.840, 0.840, 0.840, 1.000), light 0.82", envs);
        Assert.Contains("Snow Winter: ", envs);
        Assert.DoesNotContain("Snow Winter: night fog RGBA(0.385, 0.413, 0.489, 1.000), night sun RGBA(0.450, 0.478, 0.554, 1.000), day sun RGBA(1.000, 1.000, 1.000, 1.000), light 1.00, wet", envs);
        Assert.Contains("Swamp Summer: ", envs);
        Assert.DoesNotContain("Swamp Summer: night fog RGBA(0.480, 0.424, 0.387, 1.000), night sun RGBA(0.545, 0.489, 0.452, 1.000), day sun RGBA(1.000, 1.000, 1.000, 1.000), light 1.00, wet, cold", envs);

        run.Run("set Cheats.Season Override = Winter", "wait 2");
        Assert.Contains("environment Clear Winter", run.Run("env"));
        // Disabling the plugin removes every Winter variant and brings back the plain Clear
        // environment.
        run.Run("set General.Enabled = false");
        Assert.DoesNotContain("Winter", run.Run("envs"));
        Assert.Contains("environment Clear,", run.Run("env"));
        run.Run("set General.Enabled = true");
        Assert.Contains("Clear Winter", run.Run("envs"));
        run.Stop();
        // Stopping the run must leave no cloned winter environments behind.
        Assert.DoesNotContain(EnvMan.instance.m_environments, e => e.m_name.EndsWith(" Winter"));
    }

    [Fact]
    public void MusicTakesTheSeasonsTrackUntilSwitchedOff()
    {
        using var run = new HostRun();
        Assert.Contains("ambient meadows, chosen meadows, playing meadows", run.Run("music"));
        // Winter takes over with the deepnorth track, and switching seasonal music off goes back
        // to the meadows track.
        run.Run("set Cheats.Season Override = Winter", "wait 2");
        Assert.Contains("chosen deepnorth, playing deepnorth", run.Run("music"));
        run.Run("set Music.Seasonal Music = false");
        Assert.Contains("chosen meadows, playing meadows", run.Run("music"));
    }
}
