/*
 * Exercises core library pieces directly, with no game running: the legacy settings-file move, the
 * error guard around ticks that reports once per window, per-frame timing flags, and the published
 * season views, facts string and step-aside decision. Each test builds literal inputs, calls
 * static helpers and checks exact results, so the expected values fix the boundaries. Only the
 * migration test touches disk, and it uses a fresh temp folder that it deletes at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ZalraRia.Solstice;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Visuals;
using Xunit;

namespace Solstice.Tests.Library;

public class CoreTests
{
    /// <summary>
    /// Each call returns a new, empty folder under the temp path, named with a dashless GUID, so
    /// tests never share files.
    /// </summary>
    private static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "solstice-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void LegacyFileMovesOnceAndKeepsABackup()
    {
        string folder = Folder();
        // An empty folder is the no-op case: with nothing to move, the outcome is None.
        Assert.Equal(LegacyFileOutcome.None, LegacyFileMigration.Run(folder, "old.cfg", "new.cfg").Outcome);
        File.WriteAllText(Path.Combine(folder, "old.cfg"), "old");
        // The plain backup name is already taken, which forces the numbered name checked below, so
        // an earlier backup is never overwritten.
        File.WriteAllText(Path.Combine(folder, "old.cfg.bak"), "earlier");
        var result = LegacyFileMigration.PrepareSettings(folder, "old.cfg", "new.cfg");
        Assert.Equal(LegacyFileOutcome.Migrated, result.Outcome);
        Assert.Equal(Path.Combine(folder, "old.cfg.1.bak"), result.Backup);
        Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "new.cfg")));
        Assert.False(File.Exists(Path.Combine(folder, "old.cfg")));
        // No temporary migrate files may be left once the move completes.
        Assert.Empty(Directory.GetFiles(folder, "*.migrate-*"));

        File.WriteAllText(Path.Combine(folder, "old.cfg"), "again");
        // Once the new file exists, an old file that reappears is left alone and the new content
        // stays "old".
        Assert.Equal(LegacyFileOutcome.KeptNew, LegacyFileMigration.Run(folder, "old.cfg", "new.cfg").Outcome);
        Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "new.cfg")));
        // Names that differ only by case are rejected, because on a case-insensitive file system
        // they are the same file.
        Assert.Throws<ArgumentException>(() => LegacyFileMigration.Run(folder, "a.cfg", "A.cfg"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TickGuardReportsOncePerWindow()
    {
        // next holds the earliest time the guard may report again; it starts at 0 so that the
        // first failure reports.
        double next = 0;
        int reports = 0;
        TickGuard.Run(() => throw new InvalidOperationException(), ref next, 5, _ => reports++);
        // At 30 the failure falls inside the window opened at 5, so it is swallowed without a
        // report.
        TickGuard.Run(() => throw new InvalidOperationException(), ref next, 30, _ => reports++);
        Assert.Equal(1, reports);
        TickGuard.Run(() => throw new InvalidOperationException(), ref next, 65, _ => reports++);
        Assert.Equal(2, reports);
        TickGuard.Run(() => { }, ref next, 66, _ => reports++);
        // Trace: the report at 5 pushes next to 65, the report at 65 pushes it to 125, and the
        // successful call at 66 leaves it there.
        Assert.Equal(125, next);
    }

    [Fact]
    public void FrameAccountingSumsOnlyTimedSystems()
    {
        // Frame state is static, so it is cleared first to drop flags left over from other tests.
        SeasonFrame.ClearWork();
        long start = SeasonFrame.Stamp();
        Thread.Sleep(2);
        SeasonFrame.Add(SeasonFrameSystem.WeatherListSwap, start);
        // Each flag in a combined Add is recorded as having run, but the music counter stays 0,
        // while the weather swap counter is above 0.
        SeasonFrame.Add(SeasonFrameSystem.MusicInvalidate | SeasonFrameSystem.VisualsRepaint, start);
        // Mark records that a system ran without timing it.
        SeasonFrame.Mark(SeasonFrameSystem.MinimapTint);
        Assert.True(SeasonFrame.WeatherSwapTicks > 0);
        Assert.Equal(0, SeasonFrame.MusicTicks);
        Assert.Equal("weather list swap, music invalidate, visuals repaint, minimap tint", SeasonFrame.Describe(SeasonFrame.Ran));
        // A value that matches no named flag is described as "none".
        Assert.Equal("none", SeasonFrame.Describe((SeasonFrameSystem)64));
        SeasonFrame.ClearWork();
        Assert.Equal(SeasonFrameSystem.None, SeasonFrame.Ran);
        // Half of Stopwatch.Frequency ticks is half a second, which is 500 ms.
        Assert.Equal(500, SeasonFrame.Milliseconds(System.Diagnostics.Stopwatch.Frequency / 2));
    }

    [Fact]
    public void PublishedViewsRoundTripAndRevise()
    {
        var clock = SeasonClocks.Seed(23, SeasonCalendar.Default);
        var held = SeasonView.FromClock(clock, Season.Winter);
        Assert.Equal(((int)Season.Winter, 3, 10), (held.Season, held.DayInSeason, held.DaysInSeason));
        // The tuple is the shape exchanged with other plugins, so a round trip must give back an
        // equal view.
        Assert.Equal(held, SeasonView.FromTuple(held.ToTuple()));
        // Season indexes start at 0 for the four seasons, so an index of 4 is out of range and
        // parsing fails.
        Assert.False(SeasonView.TryFromTuple(Tuple.Create(4, 0, 0, 0, 0, 0), out _));

        var revisions = new SeasonViewRevision();
        Assert.Equal(1, revisions.Observe(held));
        // A change to the revision alone does not count as a change, so the counter stays at 1;
        // the unheld view below differs and raises it to 2.
        Assert.Equal(1, revisions.Observe(held.WithRevision(9)));
        Assert.Equal(2, revisions.Observe(SeasonView.FromClock(clock)));

        var view = SeasonClockView.FromClock(clock);
        Assert.True(SeasonClockView.TryFromTuple(view.ToTuple(), out var back) && back.Equals(view));
        // A default tuple still parses, into a view marked as not available.
        Assert.True(SeasonClockView.TryFromTuple(default, out var none) && !none.Available);

        Assert.Equal("", SeasonFacts.Format(default));
        var facts = SeasonFacts.Format(new SeasonFactValues(true, 3, 2, 4, 10, 34, 40, 34, 30, 2, true, false, 45, 0.225f,
            1.5f, 1.5f, 0.5f, true, 0.1f, false, 0f, 0.4f, false));
        // Facts are key=value text: the true flag reads back as "1", and 0.225f reads back as
        // "0.225".
        Assert.True(SeasonFacts.TryGet(facts, "held", out var heldText) && heldText == "1");
        Assert.True(SeasonFacts.TryGet(facts, "daystart", out var start) && start == "0.225");
        Assert.False(SeasonFacts.TryGet(facts, "missing", out _));

        // Only the first plugin id makes the module step aside; a plugin that is merely named
        // Seasons adds no second notice.
        var decision = ModuleStepAside.Decide(new[] { new InstalledPlugin("RustyMods.Seasonality", "x"), new InstalledPlugin("other", "Seasons") });
        Assert.True(decision.SteppedAside(SolsticeModule.Seasons));
        Assert.Equal("step_aside_seasons", decision.Notices.Single().Key);
        Assert.False(ModuleStepAside.Decide(new InstalledPlugin[0]).Any);
        // The icon is raw RGBA: four bytes for each pixel of a Size by Size square.
        Assert.Equal(SeasonIcon.Size * SeasonIcon.Size * 4, SeasonIcon.Draw(Season.Fall).Length);
    }
}
