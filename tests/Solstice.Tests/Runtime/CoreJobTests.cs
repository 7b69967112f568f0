/*
 * Runs the whole plugin inside a simulated host through HostRun, driving it with console commands
 * and reading its log output and world files. The tests cover refusal at start-up, the settings
 * file and the file it is carried over from, a one-time defaults import, the world clock shared
 * between host and client, season changes, the override cheat, the master switch, localisation,
 * stepping aside, the published capabilities and error isolation in ticks. Each run starts on
 * Spring day 1 of 10 unless its data folder says otherwise, and runs given the same folder see
 * each other's saved state.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Solstice.Tests.Runtime;

public class CoreJobTests
{
    /// <summary>
    /// Counts literal occurrences, escaping the text so that dots and brackets are not read as
    /// pattern syntax.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void StartIsRefusedWithoutCrucible()
    {
        // When the required dependency is reported as not ready, start-up is rejected and the
        // console command is never registered.
        using var run = new HostRun(null, "--no-crucible");
        Assert.Contains("Solstice initialization rejected: InvalidOperationException: Required Crucible is not ready", run.Output);
        Assert.Contains("Unknown command solstice", run.Run("solstice"));
    }

    [Fact]
    public void SettingsFileHoldsEverySectionAndChangesReachTheModules()
    {
        using var run = new HostRun();
        string file = File.ReadAllText(Path.Combine(run.Config, "com.cyribex.solstice.cfg"));
        foreach (string section in new[] { "General", "Calendar", "Spring", "Summer", "Fall", "Winter", "Protection", "Climate", "Notices", "Visuals", "Music", "Cheats", "World" })
            Assert.Contains("[" + section + "]", file);
        Assert.Contains("Clock = ", file);
        // Setting 500 leaves the value at 100, and the file still holds 100 afterwards.
        Assert.Contains("Calendar.Days In Spring = 100", run.Run("set Calendar.Days In Spring = 500"));
        Assert.Contains("Days In Spring = 100", File.ReadAllText(Path.Combine(run.Config, "com.cyribex.solstice.cfg")));
        // The status line reports the unchanged length of 100.
        Assert.Contains("Season: Spring, day 1 of 100.", run.Run("solstice"));
    }

    [Fact]
    public void LegacySettingsAreCarriedOverOnce()
    {
        string data = Path.Combine(Path.GetTempPath(), "solstice-legacy-" + Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(data, "config"));
        // Only the old settings file and the old import marker exist, so the first run must carry
        // both over.
        File.WriteAllText(Path.Combine(data, "config", "com.zalraria.solstice.cfg"), "[Calendar]\nDays In Spring = 7\n");
        File.WriteAllText(Path.Combine(data, "config", "com.zalraria.solstice.seasons-import"), "digest");
        using (var run = new HostRun(data))
        {
            Assert.Contains("Settings were carried over from com.zalraria.solstice.cfg; the old file is kept as com.zalraria.solstice.cfg.bak.", run.Output);
            Assert.Contains("The seasons import marker was carried over from com.zalraria.solstice.seasons-import", run.Output);
            Assert.Equal("digest", File.ReadAllText(Path.Combine(data, "config", "com.cyribex.solstice.seasons-import")));
            // The carried-over length of 7 is in effect.
            Assert.Contains("day 1 of 7", run.Run("solstice"));
        }
        // A change to the old file after the move must have no effect, because the new file now
        // exists.
        File.WriteAllText(Path.Combine(data, "config", "com.zalraria.solstice.cfg"), "[Calendar]\nDays In Spring = 9\n");
        using (var again = new HostRun(data))
        {
            Assert.Contains("com.zalraria.solstice.cfg was left untouched because com.cyribex.solstice.cfg already exists.", again.Output);
            Assert.Contains("day 1 of 7", again.Run("solstice"));
        }
    }

    [Fact]
    public void SeasonsImportChangesDefaultsOncePerContent()
    {
        string data = Path.Combine(Path.GetTempPath(), "solstice-import-" + Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(data, "config"));
        string json = Path.Combine(data, "config", "Solstice.seasons.json");
        // One field is mapped, the spring days, and one has no setting, the night length.
        File.WriteAllText(json, "{\"spring\":{\"daysInSeason\":6,\"nightLength\":20}}");
        using (var run = new HostRun(data))
        {
            Assert.Contains("Seasons import applied 1 default setting. Left unmapped: 1. Unknown fields: 0.", run.Output);
            Assert.Contains("day 1 of 6", run.Run("solstice"));
            // This manual change must survive the broken import that follows.
            run.Run("set Calendar.Days In Spring = 10");
        }
        using (var same = new HostRun(data))
            Assert.DoesNotContain("Seasons import", same.Output);
        // Truncated JSON cannot be parsed, so the import is refused and the earlier setting of 10
        // stays.
        File.WriteAllText(json, "{\"spring\":");
        using (var bad = new HostRun(data))
        {
            Assert.Contains("Seasons import was not applied:", bad.Output);
            Assert.Contains("day 1 of 10", bad.Run("solstice"));
        }
    }

    [Fact]
    public void HostSeedsTheWorldClockAndAClientOnlyReadsIt()
    {
        string data = Path.Combine(Path.GetTempPath(), "solstice-clock-" + Path.GetRandomFileName());
        string key;
        using (var host = new HostRun(data))
        {
            // The host writes the clock record to the world when it starts.
            key = host.Run("keys");
            Assert.Contains("mw.solstice.clock = ", key);
            host.Run("skip 11");
            // Skipping 11 days from day 1 of 10 crosses out of Spring and lands on Summer day 2.
            Assert.Contains("Season: Summer, day 2 of 10.", host.Run("solstice"));
            key = host.Run("keys");
        }
        using (var client = new HostRun(data, "--client"))
        {
            Assert.Contains("Season: Summer, day 2 of 10.", client.Run("solstice"));
            // A client only reads the clock: its skip must leave the stored record exactly as the
            // host left it.
            client.Run("skip 3");
            Assert.Equal(key, client.Run("keys"));
        }
        // An unreadable record is reported once and left as it is, not overwritten.
        File.WriteAllLines(Path.Combine(data, "world.txt"), new[] { "uid\t20261214", "time\t1300", "key\tmw.solstice.clock\tgarbage" });
        using (var broken = new HostRun(data))
        {
            Assert.Contains("Season clock mw.solstice.clock has an unreadable world record.", broken.Output);
            broken.Run("skip 1");
            Assert.Equal(1, Count(broken.Output, "unreadable world record"));
            Assert.Contains("mw.solstice.clock = garbage", broken.Run("keys"));
        }
        // A record in a newer format is also reported once and kept unchanged.
        string newer = ZalraRia.Cyribex.Crucible.WorldSettingStorage.Encode(20261214, "s2.0.0.10.10.10.10.1.1");
        File.WriteAllLines(Path.Combine(data, "world.txt"), new[] { "uid\t20261214", "time\t1300", "key\tmw.solstice.clock\t" + newer });
        using (var later = new HostRun(data))
        {
            later.Run("skip 1");
            Assert.Equal(1, Count(later.Output, "Season clock mw.solstice.clock is a newer version."));
            Assert.Contains("mw.solstice.clock = " + newer, later.Run("keys"));
        }
    }

    [Fact]
    public void DayCrossingASeasonPublishesTheNewSeason()
    {
        using var run = new HostRun(null, "--trace");
        // Ten days from Spring day 1 reach Summer day 1, which must announce the season, reset the
        // weather and log the frame.
        string output = run.Run("skip 10");
        Assert.Contains("Season changed to Summer (day 1 of 10).", output);
        Assert.Contains("[Centre] Summer has begun", output);
        Assert.Contains("Weather reset for the new season.", output);
        Assert.Contains("Solstice day change frame: update", output);
    }

    [Fact]
    public void SeasonOverrideHoldsASeasonUnlessTheServerLocksIt()
    {
        string data = Path.Combine(Path.GetTempPath(), "solstice-cheat-" + Path.GetRandomFileName());
        using (var host = new HostRun(data))
        {
            // The host applies the override at once and reports the season as held.
            Assert.Contains("Season changed to Winter", host.Run("set Cheats.Season Override = Winter"));
            Assert.Contains("Season: Winter (held by the Season Override cheat), day 1 of 10.", host.Run("solstice"));
        }
        // The client reads the host's data but ignores the override set on the server, and reports
        // the real season.
        using var client = new HostRun(data, "--client");
        Assert.Contains("Season Override is set by the server and has no effect here.", client.Output);
        Assert.Contains("Season: Spring, day 1 of 10.", client.Run("solstice"));
    }

    [Fact]
    public void MasterSwitchStopsEffectsButKeepsTheSeason()
    {
        using var run = new HostRun();
        Assert.Contains("effects=1", run.Run("cap cyribex.seasons.facts"));
        // Turning the master switch off sets the effects fact to 0, while the clock keeps the
        // season.
        run.Run("set General.Enabled = false");
        Assert.Contains("effects=0", run.Run("cap cyribex.seasons.facts"));
        Assert.Contains("Season: Spring, day 1 of 10.", run.Run("solstice"));
    }

    [Fact]
    public void ConsoleCommandPrintsStatusHelpAndWaiting()
    {
        using var run = new HostRun();
        Assert.Contains("Season: Spring, day 1 of 10.", run.Run("solstice status"));
        // An unknown argument prints the usage text.
        Assert.Contains("Usage: solstice [status]", run.Run("solstice what"));
    }

    [Fact]
    public void ClientWithoutAClockWaits()
    {
        using var run = new HostRun(null, "--client");
        // A client with no clock in its world waits instead of assuming a season.
        Assert.Contains("Solstice is waiting for the season clock of this world.", run.Run("solstice"));
    }

    [Fact]
    public void PlayerTextComesFromTheEmbeddedCatalog()
    {
        using var run = new HostRun();
        // Reads the embedded English catalog straight from the assembly resource.
        string json = new StreamReader(typeof(ZalraRia.Solstice.Runtime.Plugin).Assembly.GetManifestResourceStream("Solstice.localization.English.json")).ReadToEnd();
        // The four pace keys are added because the key list does not include them, yet they must
        // still be present.
        foreach (var key in ZalraRia.Solstice.Localization.SolsticeTextKeys.All.Select(k => k.Key).Concat(new[] { "pace_paused", "pace_slowed", "pace_paused_held", "pace_slowed_held" }))
        {
            Assert.Contains("\"" + key + "\"", json);
            // If a resolved text equalled its key, the lookup would have fallen back instead of
            // finding the text.
            Assert.NotEqual(key, ZalraRia.Solstice.Runtime.SolsticeText.Text(key));
        }
        Assert.Contains("has begun", ZalraRia.Solstice.Runtime.SolsticeText.Format("season_started", "Fall"));
    }

    [Fact]
    public void RivalStepsAsideAndProductOffIsToldOnce()
    {
        using (var run = new HostRun(null, "--plugin", "RustyMods.Seasonality"))
        {
            // Stepping aside is logged at start-up.
            Assert.Contains("Solstice seasons module steps aside: Seasonality is installed.", run.Output);
            run.Run("wait 5");
            // Across waiting 5, the centre notice appears only once.
            Assert.Equal(1, Count(run.Output, "[Centre] Solstice's seasons stand aside because Seasonality is installed."));
            Assert.Contains("module: seasons off (steps aside: Seasonality)", run.Run("cap cyribex.diagnostics.com.cyribex.solstice"));
        }
        // A client joined to a server that does not run the plugin must be told once that it is
        // off.
        using var client = new HostRun(null, "--client", "--server", "crucible");
        client.Run("wait 5");
        Assert.Equal(1, Count(client.Output, "[Centre] Solstice is off: the server does not run Solstice."));
    }

    [Fact]
    public void CapabilitiesAnswerAsAnotherModCallsThem()
    {
        using var run = new HostRun();
        run.Run("skip 3");
        // After skipping 3 days, each tuple starts with season 0 for Spring, day 4 and length 10.
        Assert.Contains("cyribex.seasons.view = (0, 4, 10, 4, 40, ", run.Run("cap cyribex.seasons.view"));
        Assert.Contains("cyribex.seasons.clock = (0, 4, 10, 4, 40, 4, 0, ", run.Run("cap cyribex.seasons.clock"));
        Assert.Contains("day=4;length=10", run.Run("cap cyribex.seasons.facts"));
        // The HUD capability reports the occupied boxes as a tuple led by True.
        Assert.Contains("cyribex.hud.occupied = (True, ", run.Run("cap cyribex.hud.occupied"));
        Assert.Contains("season: Spring, day 4 of 10", run.Run("cap cyribex.diagnostics.com.cyribex.solstice"));
    }

    [Fact]
    public void ThrowingTickIsReportedOnceAndOthersRun()
    {
        using var run = new HostRun();
        // After disconnecting, the seasons tick throws; across waiting 30 the failure must be
        // reported only once.
        string output = run.Run("disconnect", "wait 30");
        Assert.Equal(1, Count(output, "Solstice seasons tick: NullReferenceException"));
        // The failure does not stop the plugin: it stays ready and still answers the status
        // command.
        Assert.True(ZalraRia.Solstice.Runtime.Plugin.Ready);
        Assert.Contains("Season: Spring, day 1 of 10.", run.Run("solstice"));
    }
}
