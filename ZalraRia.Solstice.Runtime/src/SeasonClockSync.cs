/*
 * Keeps one SeasonClock per world in step with a Crucible world setting, with a hidden config
 * entry as fallback carrier. Initialize binds that entry and registers the binding; Advance, given
 * the world day and calendar, reads the stored text from the binding or else the raw global key
 * decoded with the world UID. It then parses the text, and the host reconciles it and writes any
 * correction while clients adopt it as read. Unreadable or newer-format records turn Current off
 * without being overwritten. ClearSession drops per-world state and Shutdown also releases the
 * binding.
 */
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Integration;

namespace ZalraRia.Solstice.Runtime
{
    // The season clock through Crucible's world settings, kept in the world key mw.solstice.clock.
    public static class SeasonClockSync
    {
        private static CyribexLog? log;
        private static ConfigEntry<string>? fallback;
        private static WorldSettingBinding? binding;
        /// <summary>
        /// UID of the world last read; 0 after ClearSession, so the next Advance counts any live
        /// world as new.
        /// </summary>
        private static long world;
        private static SeasonClock? current;
        /// <summary>
        /// Canonical text last written or adopted; null means no clock has been established this
        /// session.
        /// </summary>
        private static string? lastWritten;
        private static bool available;
        /// <summary>
        /// Each warning is logged once per world until a successful parse clears it.
        /// </summary>
        private static bool warnedNewer, warnedCorrupt;
        /// <summary>
        /// Starts at Applied so a first successful write logs nothing; a warning is logged only
        /// when the status changes.
        /// </summary>
        private static WorldSettingWriteStatus lastWrite = WorldSettingWriteStatus.Applied;

        // Null while there is no authority (no game, a restored world, sync unavailable): render
        // safe, no seasonal change.
        public static SeasonClock? Current => available ? current : null;

        // The fallback is a hidden entry, the one carrier a non-hosting client can read.
        public static void Initialize(CyribexLog logger, ConfigFile config)
        {
            log = logger;
            fallback = CyribexConfig.BindHidden(config, "World", "Clock", "", "Managed by Solstice: required fallback of the guarded world key mw.solstice.clock. The season clock lives in the world, not in this file.");
            binding = CyribexWorldSettings.Register("com.cyribex.solstice", "mw.solstice.clock", fallback, SeasonClockText.Canonical);
        }

        // Reconciles the binding with the live world. Returns whether Current changed.
        public static bool Advance(int worldDay, SeasonCalendar lengths)
        {
            SeasonClock? before = Current;
            if (lengths is null || ZNet.instance == null || ZNet.World == null || ZoneSystem.instance == null || !SolsticeModules.Active(SolsticeModule.Seasons))
            {
                ClearSession();
                return before != null;
            }
            long uid = ZNet.instance.GetWorldUID();
            // A different world UID clears the session and re-arms both warnings.
            if (uid != world)
            {
                ClearSession();
                world = uid;
                warnedNewer = warnedCorrupt = false;
            }
            bool host = ZNet.instance.IsServer();
            string? text = binding?.WorldText;
            // With no binding text, the raw global key is decoded with this world's UID.
            if (string.IsNullOrEmpty(text) && ZoneSystem.instance.GetGlobalKey("mw.solstice.clock", out string encoded))
            {
                if (!WorldSettingStorage.TryDecode(uid, encoded, out text, false) || string.IsNullOrEmpty(text))
                {
                    if (!warnedCorrupt) { warnedCorrupt = true; log?.Warning("Season clock mw.solstice.clock has an unreadable world record. Solstice preserves it and leaves seasonal effects off."); }
                    available = false; current = null; return !Same(before, Current);
                }
            }
            if (string.IsNullOrEmpty(text))
            {
                // A client with no stored clock has nothing to read and turns effects off.
                if (!host) { available = false; current = null; return !Same(before, Current); }
                // A host that already holds a clock repairs it from memory instead of reseeding.
                if (current.HasValue && lastWritten != null)
                {
                    SeasonClock repaired = SeasonClocks.Reconcile(current.Value, worldDay, lengths);
                    if (!repaired.Equals(current.Value)) Write(repaired); else available = true;
                    return !Same(before, Current);
                }
                // If the write is rejected, Write changes nothing and the next Advance reaches
                // this seed again.
                Write(SeasonClocks.Seed(worldDay, lengths));
                return !Same(before, Current);
            }
            if (!SeasonClockText.TryParse(text!, out SeasonClock stored, out ClockParse status))
            {
                // A newer build's clock is recognized and left alone; damage is reported instead.
                if (status == ClockParse.Newer)
                {
                    if (!warnedNewer) { warnedNewer = true; log?.Warning("Season clock mw.solstice.clock is a newer version. Solstice leaves it unread and does not overwrite it."); }
                    available = false; current = null; return !Same(before, Current);
                }
                if (!warnedCorrupt) { warnedCorrupt = true; log?.Warning("Season clock mw.solstice.clock could not be read. Solstice preserves it and leaves seasonal effects off."); }
                available = false; current = null; return !Same(before, Current);
            }
            // A good parse re-arms both warnings so a later problem is reported again.
            warnedCorrupt = false;
            warnedNewer = false;
            // Clients adopt the stored clock verbatim without reconciling it.
            if (!host) { current = stored; available = true; lastWritten = text; return !Same(before, Current); }
            // The host writes only when reconciling changed the clock; otherwise it adopts it and
            // records its canonical text.
            SeasonClock corrected = SeasonClocks.Reconcile(stored, worldDay, lengths);
            if (!corrected.Equals(stored)) Write(corrected);
            else { current = corrected; available = true; lastWritten = SeasonClockText.Format(corrected); }
            return !Same(before, Current);
        }

        public static void Shutdown()
        {
            ClearSession();
            binding?.Dispose();
            binding = null;
            fallback = null;
            log = null;
        }

        // A replaced game session invalidates a clock read from it.
        public static void ClearSession()
        {
            current = null;
            available = false;
            lastWritten = null;
            world = 0;
        }

        /// <summary>
        /// A rejected status leaves current, lastWritten and available untouched.
        /// </summary>
        private static void Write(SeasonClock clock)
        {
            if (binding is null) return;
            string text = SeasonClockText.Format(clock);
            WorldSettingWriteResult written = binding.Set(text);
            if (written.Status != lastWrite)
            {
                lastWrite = written.Status;
                if (written.Status != WorldSettingWriteStatus.Applied && written.Status != WorldSettingWriteStatus.Unchanged)
                    log?.Warning("Season clock not written: " + written.Status + ".");
            }
            if (written.Status != WorldSettingWriteStatus.Applied && written.Status != WorldSettingWriteStatus.Unchanged) return;
            current = clock;
            lastWritten = text;
            available = true;
        }

        /// <summary>
        /// Two nulls count as the same; one null and one clock do not.
        /// </summary>
        private static bool Same(SeasonClock? left, SeasonClock? right)
        {
            if (left is null || right is null) return left is null && right is null;
            return left.Value.Equals(right.Value);
        }
    }
}
