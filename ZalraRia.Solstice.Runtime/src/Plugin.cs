/*
 * Registers Solstice with Crucible in Awake, starts its season modules and Harmony patches in
 * Start, runs ten timed per-frame ticks in Update, and tears everything down in Shutdown. Awake
 * migrates older config files, binds settings and the clock sync, and then sets Ready. Start runs
 * only when Ready and sets started once every module is up. Update runs the text tick whenever
 * Ready but runs ticks 1–9 only after started, each timed and fault-isolated through TickGuard.
 * LateUpdate logs a timing line for frames with a day change or Enabled toggle, then clears the
 * shared SeasonFrame flags; any failure in Awake or Start goes to Shutdown, which drops Ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Integration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Solstice.Runtime
{
    /// <summary>
    /// Jotunn's network check requires every peer to have this mod, comparing versions at
    /// minor-level strictness.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.28")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.20")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony id, so UnpatchAll in Shutdown removes only the patches made
        /// under it.
        /// </summary>
        public const string Guid = "com.cyribex.solstice";
        public const string Name = "Solstice";
        public const string Version = "0.1.5";
        public const string Family = "Runestone";

        /// <summary>
        /// Set true only at the end of a successful Awake and false in Shutdown; every Unity
        /// callback here checks it first.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// Null before Awake binds it and again after Shutdown.
        /// </summary>
        public static SolsticeConfig? Settings { get; private set; }
        private ProductRegistration? registration;
        private CyribexLog? log;
        private Harmony? harmony;
        /// <summary>
        /// True only after Start finished every step; Update runs ticks 1–9 only while it is set.
        /// </summary>
        private bool started;
        /// <summary>
        /// Last seen value of the Enabled setting, so OnSettingsChanged raises EnabledToggled only
        /// on a real flip.
        /// </summary>
        private bool generalEnabled;
        /// <summary>
        /// Set in Update when it consumes EnabledToggled and read and cleared in LateUpdate.
        /// </summary>
        private bool logThisFrame;
        /// <summary>
        /// True only when Update ran all ten ticks this frame; LateUpdate reports only then.
        /// </summary>
        private bool measured;
        /// <summary>
        /// Stopwatch ticks for the whole Update, from before tick 0 to after tick 9.
        /// </summary>
        private long total;
        private bool tracing;
        /// <summary>
        /// GC collection counts per generation at the start of a traced frame; LateUpdate logs the
        /// difference.
        /// </summary>
        private int gc0;
        private int gc1;
        private int gc2;
        private int traceFrame;
        private long frameStart;

        private void Awake()
        {
            log = CyribexLog.For(Logger, Name);
            try
            {
                // Throwing here lands in the catch below, so Ready stays false and no later
                // callback does anything.
                if (!CruciblePlugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                // Migration runs before settings are bound, so a reloaded config file is what
                // SolsticeConfig.Bind reads.
                CarryOverLegacyFiles(log);
                registration = CruciblePlugin.Services.Register(new ProductMetadata(Guid, Name, new Version(Version), new Version(0, 1), new Version(0, 1), MultiplayerPolicy.RequiredOnBothSides, Family));
                Settings = SolsticeConfig.Bind(Config, log);
                generalEnabled = Settings.Get<bool>(SolsticeSettings.General.Enabled);
                // Subscribed after generalEnabled holds its starting value, so the first change is
                // compared against a real baseline.
                Settings.Changed += OnSettingsChanged;
                SolsticeText.Initialize(Info.Metadata, Logger);
                SeasonClockSync.Initialize(log, Config);
                Ready = true;
                log.Info("Solstice registered; modules start after plugin discovery.");
            }
            catch (Exception error)
            {
                log.Error("Solstice initialization rejected: " + error.GetType().Name + ": " + error.Message);
                // Shutdown here and again from OnDestroy means teardown can run twice; its steps
                // tolerate null fields.
                Shutdown();
            }
        }

        private void CarryOverLegacyFiles(CyribexLog log)
        {
            // GetDirectoryName returns null for a root path, in which case the BepInEx config
            // folder is used.
            string folder = Path.GetDirectoryName(Config.ConfigFilePath) ?? Paths.ConfigPath;
            string file = Path.GetFileName(Config.ConfigFilePath);
            const string legacySettings = "com.zalraria.solstice.cfg";
            // Only a migrated settings file makes the already-open ConfigFile reload; the import
            // marker is not a config and needs no reload.
            if (Report(log, LegacyFileMigration.PrepareSettings(folder, legacySettings, file), legacySettings, file, "Settings were")) Config.Reload();
            Report(log, LegacyFileMigration.PrepareSettings(Paths.ConfigPath, "com.zalraria.solstice.seasons-import", "com.cyribex.solstice.seasons-import"), "com.zalraria.solstice.seasons-import", "com.cyribex.solstice.seasons-import", "The seasons import marker was");
        }

        /// <summary>
        /// Logs one line per outcome and returns true only for Migrated; any other outcome value
        /// falls to default, logs nothing and returns false.
        /// </summary>
        private static bool Report(CyribexLog log, LegacyFileResult result, string legacyName, string currentName, string what)
        {
            switch (result.Outcome)
            {
                case LegacyFileOutcome.Migrated:
                    // Without a backup path the message ends with the result's Problem text
                    // instead of naming the kept old file.
                    log.Info(what + " carried over from " + legacyName + (result.Backup != null ? "; the old file is kept as " + Path.GetFileName(result.Backup) + "." : ". " + result.Problem));
                    return true;
                case LegacyFileOutcome.KeptNew:
                    log.Info(legacyName + " was left untouched because " + currentName + " already exists.");
                    return false;
                case LegacyFileOutcome.Failed:
                    log.Warning(what + " not carried over from " + legacyName + " (" + result.Problem + "); the old file is untouched.");
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does nothing when Awake failed. Harmony patching comes last, so patched game code only
        /// runs after the modules above are initialized.
        /// </summary>
        private void Start()
        {
            if (!Ready || registration == null || log == null) return;
            try
            {
                SolsticeModules.Decide(log);
                // The null-forgiving operator rests on Ready: it is only true after Awake bound
                // Settings.
                SeasonImport.Run(Settings!, log);
                SolsticeSeasons.Initialize(log);
                SeasonVisuals.Initialize(log);
                SeasonWinterLook.Initialize(log);
                SolsticeWeather.Initialize(log);
                SeasonEnvironmentVariants.Initialize(log);
                // Capability is registered before commands or UI buttons.
                SeasonCapability.Register(registration);
                CommandManager.Instance.AddConsoleCommand(new SolsticeCommand());
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Reached only if no step above threw; a throw goes to Shutdown, which also
                // unpatches anything already applied.
                started = true;
            }
            catch (Exception error)
            {
                log.Error("Solstice modules rejected: " + error.GetType().Name + ": " + error.Message);
                Shutdown();
            }
        }

        private void Update()
        {
            if (!Ready) return;
            // The tick and reporter arrays are built lazily on the first Update.
            EnsureTicks();
            tracing = log != null && log.IsEnabled(LogSeverity.Trace);
            if (tracing)
            {
                frameStart = Stopwatch.GetTimestamp();
                // UnityEngine.Time is fully qualified because this class's own Time method would
                // otherwise be chosen.
                traceFrame = UnityEngine.Time.frameCount;
                gc0 = GC.CollectionCount(0);
                gc1 = GC.CollectionCount(1);
                gc2 = GC.CollectionCount(2);
            }
            // One shared clock is restarted per frame; each tick's cost is read as a difference on
            // it.
            clock.Restart();
            // Tick 0 (text) runs even before Start has finished, unlike the other nine.
            elapsed[0] = Time(0, ticks![0]);
            if (!started || log == null) return;
            if (SeasonFrame.EnabledToggled)
            {
                // The toggle is consumed here and carried to LateUpdate in logThisFrame.
                SeasonFrame.EnabledToggled = false;
                logThisFrame = true;
            }
            for (int index = 1; index < TickCount; index++) elapsed[index] = Time(index, ticks![index]);
            total = clock.ElapsedTicks;
            measured = true;
        }

        /// <summary>
        /// When not Ready, clears every frame flag so nothing stale is reported or kept for later
        /// frames.
        /// </summary>
        private void LateUpdate()
        {
            if (!Ready)
            {
                SeasonFrame.DayMoved = false;
                SeasonFrame.EnabledToggled = false;
                SeasonFrame.ClearWork();
                logThisFrame = false;
                measured = false;
                return;
            }
            // SeasonFrame values are copied before being reset below.
            bool dayMoved = SeasonFrame.DayMoved;
            bool trace = logThisFrame;
            bool toggled = SeasonFrame.EnabledToggled;
            SeasonFrameSystem ran = SeasonFrame.Ran;
            long weatherTicks = SeasonFrame.WeatherSwapTicks;
            long musicTicks = SeasonFrame.MusicTicks;
            // Reports only frames with a full measurement and a reason. For example, a day change
            // on a frame where Update returned early has measured false, so nothing is logged.
            bool report = measured && (dayMoved || trace) && log != null;
            // Trace is checked again at frame end, so a level change between Update and LateUpdate
            // suppresses the line.
            if (report && tracing && log!.IsEnabled(LogSeverity.Trace))
            {
                long frameEnd = Stopwatch.GetTimestamp();
                int deltaGc0 = GC.CollectionCount(0) - gc0;
                int deltaGc1 = GC.CollectionCount(1) - gc1;
                int deltaGc2 = GC.CollectionCount(2) - gc2;
                int endFrame = UnityEngine.Time.frameCount;
                // Any failure while building or writing the line is swallowed so logging cannot
                // break the frame.
                try
                {
                    log.Debug(FrameText(dayMoved, trace, total, elapsed, weatherTicks, musicTicks, ran)
                        + " frame=" + traceFrame
                        + " endFrame=" + endFrame
                        + " thread=" + Thread.CurrentThread.ManagedThreadId
                        + " startTicks=" + frameStart
                        + " endTicks=" + frameEnd
                        + " gc=" + deltaGc0 + "/" + deltaGc1 + "/" + deltaGc2);
                }
                catch
                {
                }
            }
            SeasonFrame.DayMoved = false;
            logThisFrame = false;
            measured = false;
            // The frame's work is kept only when a toggle was raised after Update and nothing was
            // reported, leaving it for the next Update.
            if (report || !toggled) SeasonFrame.ClearWork();
        }

        /// <summary>
        /// Runs once; the reporter and tick arrays are indexed alike, and their order must match
        /// TickNames and FrameText.
        /// </summary>
        private void EnsureTicks()
        {
            if (ticks != null) return;
            reporters = new Action<Exception>[TickCount];
            for (int index = 0; index < TickCount; index++)
            {
                // Copying the loop variable gives each closure its own index; capturing index
                // directly would share the final value.
                int captured = index;
                reporters[index] = error => NoteFault(captured, error);
            }
            // The modules lambda reads log when it runs, not when the array is built.
            ticks = new Action[] {
                SolsticeText.Tick,
                () => SolsticeModules.Tick(log),
                SolsticeSeasons.Tick,
                SeasonVisuals.Tick,
                SeasonWinterLook.Tick,
                SeasonIndicator.Tick,
                SeasonStatus.Tick,
                SeasonHeatHud.Tick,
                () => SeasonEnvironmentVariants.Ensure(global::EnvMan.instance, true),
                SolsticeWeather.Tick
            };
        }

        /// <summary>
        /// Returns the stopwatch ticks spent in this one tick.
        /// </summary>
        private long Time(int index, Action tick)
        {
            long before = clock.ElapsedTicks;
            // Each tick gets its own nextFault slot by reference plus uptime seconds, and failures
            // go to that tick's reporter.
            TickGuard.Run(tick, ref nextFault[index], uptime.Elapsed.TotalSeconds, reporters![index]);
            return clock.ElapsedTicks - before;
        }

        private void NoteFault(int index, Exception error)
        {
            // Does nothing when log is null.
            log?.Warning("Solstice " + TickNames[index] + " tick: " + error.GetType().Name + ": " + error.Message);
        }

        private static string FrameText(bool day, bool enabled, long updateTicks, long[] parts, long weatherTicks, long musicTicks, SeasonFrameSystem ran)
        {
            // Called only when a day changed or a toggle was logged. For example, day true and
            // enabled false gives "day change".
            string reason = day && enabled ? "day change and Enabled toggle" : day ? "day change" : "Enabled toggle";
            // parts follow ticks: 0 text, 1 modules, 2 seasons, 3 visuals, 4 winter, 5 indicator,
            // 6 status, 7 heat, 8 variants, 9 weather.
            return "Solstice " + reason + " frame: update "
                + SeasonFrame.Milliseconds(updateTicks) + " ms (text "
                + SeasonFrame.Milliseconds(parts[0])
                + ", modules " + SeasonFrame.Milliseconds(parts[1])
                + ", seasons " + SeasonFrame.Milliseconds(parts[2])
                + ", visuals " + SeasonFrame.Milliseconds(parts[3])
                + ", winter " + SeasonFrame.Milliseconds(parts[4])
                + ", indicator " + SeasonFrame.Milliseconds(parts[5])
                + ", status " + SeasonFrame.Milliseconds(parts[6])
                + ", heat " + SeasonFrame.Milliseconds(parts[7])
                + ", variants " + SeasonFrame.Milliseconds(parts[8])
                + ", weather " + SeasonFrame.Milliseconds(parts[9])
                + "; weather list swap " + SeasonFrame.Milliseconds(weatherTicks)
                + ", music invalidate " + SeasonFrame.Milliseconds(musicTicks)
                + "). Ran: " + SeasonFrame.Describe(ran) + ".";
        }

        /// <summary>
        /// Every settings change invalidates the four season caches; EnabledToggled is raised only
        /// when Enabled actually flips, e.g. true to true with another setting changed raises
        /// nothing.
        /// </summary>
        private void OnSettingsChanged()
        {
            if (Settings != null)
            {
                bool enabled = Settings.Get<bool>(SolsticeSettings.General.Enabled);
                if (enabled != generalEnabled)
                {
                    generalEnabled = enabled;
                    SeasonFrame.EnabledToggled = true;
                }
            }
            SolsticeSeasons.Invalidate();
            SeasonVisuals.Invalidate();
            SeasonWinterLook.Invalidate();
            SeasonMusicRuntime.Invalidate();
        }

        private void OnDestroy() { Shutdown(); }

        /// <summary>
        /// Each step has its own try so one failing stop cannot skip the rest.
        /// </summary>
        private void Shutdown()
        {
            Ready = false;
            started = false;
            logThisFrame = false;
            measured = false;
            SeasonFrame.DayMoved = false;
            SeasonFrame.EnabledToggled = false;
            SeasonFrame.ClearWork();
            try { SeasonCrops.Shutdown(); } catch (Exception error) { log?.Warning("Solstice crop watch stop: " + error.GetType().Name); }
            try { SeasonEnvironmentVariants.Shutdown(); } catch (Exception error) { log?.Warning("Solstice sky restore: " + error.GetType().Name); }
            try { SeasonWinterLook.Shutdown(); } catch (Exception error) { log?.Warning("Solstice winter look stop: " + error.GetType().Name); }
            try { harmony?.UnpatchAll(Guid); } catch (Exception error) { log?.Warning("Solstice unpatch: " + error.GetType().Name); }
            harmony = null;
            try { SeasonHeatHud.Shutdown(); } catch (Exception error) { log?.Warning("Solstice heat meter stop: " + error.GetType().Name); }
            try { SeasonStatus.Shutdown(); } catch (Exception error) { log?.Warning("Solstice status stop: " + error.GetType().Name); }
            try { SeasonMarks.Shutdown(); } catch (Exception error) { log?.Warning("Solstice season marks stop: " + error.GetType().Name); }
            try { SeasonMusicRuntime.Shutdown(); } catch (Exception error) { log?.Warning("Solstice music stop: " + error.GetType().Name); }
            // Each object is independent; one failed restore must not leave later applier state.
            foreach (Action shutdown in new Action[] { SeasonIndicator.Shutdown, SeasonVisuals.Shutdown, SeasonStatus.Shutdown, SeasonEnvironmentVariants.Shutdown, SeasonClockSync.Shutdown, SolsticeWeather.Shutdown, SolsticeSeasons.Shutdown, SolsticeModules.Reset, SolsticeText.Shutdown })
            {
                try { shutdown(); }
                catch (Exception error) { log?.Warning("Solstice teardown: " + error.GetType().Name); }
            }
            // Settings and the Crucible registration are released only after the modules have
            // stopped.
            Settings?.Shutdown();
            Settings = null;
            registration?.Dispose();
            registration = null;
            SeasonFrame.ClearWork();
        }

        /// <summary>
        /// Restarted at each Update and shared by Time for the per-tick differences.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        // Wall seconds since this plugin started, for isolating each tick from the others.
        private readonly Stopwatch uptime = Stopwatch.StartNew();
        /// <summary>
        /// One next-fault time per tick, passed by reference to TickGuard.Run.
        /// </summary>
        private readonly double[] nextFault = new double[TickCount];
        /// <summary>
        /// Same order as the ticks array; NoteFault names a failing tick from here.
        /// </summary>
        private static readonly string[] TickNames = { "text", "modules", "seasons", "visuals", "winter", "indicator", "status", "heat", "variants", "weather" };
        /// <summary>
        /// Per-tick stopwatch ticks for the current frame, read by FrameText.
        /// </summary>
        private readonly long[] elapsed = new long[TickCount];
        /// <summary>
        /// Must equal the length of ticks, TickNames, elapsed and nextFault; every loop runs to it.
        /// </summary>
        private const int TickCount = 10;
        private Action[]? ticks;
        private Action<Exception>[]? reporters;
    }
}
