/*
 * Binds every Solstice setting to a BepInEx config file and resolves the value the game should
 * use. The constructor binds all settings with autosave off and saves once. Bind then registers
 * non-local, visible entries with CyribexBlockedOptions and routes file change and reload events
 * to the Changed event. Get chooses by scope: server-authoritative values come from
 * CyribexConfig.Effective, cheats from SolsticeCheats.Effective under the server lock, and local
 * ones from the entry. ApplyImport writes parsed values for bool, int and float settings. After
 * Shutdown clears the entries, Entry and Get throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Effects;

namespace ZalraRia.Solstice.Runtime
{
    public sealed class SolsticeConfig
    {
        #region Fields

        /// <summary>
        /// Key passed to the Cyribex authority, blocking and effective-value calls in this class.
        /// </summary>
        private const string Product = "com.cyribex.solstice";

        private readonly ConfigFile file;
        /// <summary>
        /// Holds one entry per setting from SolsticeSettings.All, filled in the constructor;
        /// entries.Add throws on a duplicate setting.
        /// </summary>
        private readonly Dictionary<SolsticeSetting, ConfigEntryBase> entries = new Dictionary<SolsticeSetting, ConfigEntryBase>();
        /// <summary>
        /// Calendar() reuses this instance while all four effective season lengths match these
        /// cached counts.
        /// </summary>
        private SeasonCalendar cachedCalendar;
        private int cachedSpring;
        private int cachedSummer;
        private int cachedFall;
        private int cachedWinter;

        #endregion
        #region Lifecycle

        private SolsticeConfig(ConfigFile file)
        {
            this.file = file;
            var saving = file.SaveOnConfigSet;
            // Autosave is paused so that binding many entries writes the file only once, at the
            // end; finally restores the caller's flag even if a bind throws.
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var setting in SolsticeSettings.All) BindSetting(setting);
            }
            finally
            {
                file.SaveOnConfigSet = saving;
            }
            file.Save();
        }

        public static SolsticeConfig Bind(ConfigFile file, CyribexLog log)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (log == null) throw new ArgumentNullException("log");
            var settings = new SolsticeConfig(file);
            // Local and hidden settings are not registered for blocking.
            foreach (var pair in settings.entries.Where(p => p.Key.Scope != SettingScope.Local && !p.Key.Hidden))
                CyribexBlockedOptions.Track(Product, pair.Value, Map(pair.Key.Scope), true);
            // Both handlers only raise Changed; Shutdown removes them again.
            file.SettingChanged += settings.OnSettingChanged;
            file.ConfigReloaded += settings.OnReloaded;
            log.Verbose("Configuration bound: " + Count(SettingScope.Local) + " Local, "
                + Count(SettingScope.ServerAuthoritative) + " ServerAuthoritative, "
                + Count(SettingScope.Cheat) + " Cheat.");
            return settings;
        }

        public static ConfigScope Map(SettingScope scope)
        {
            switch (scope)
            {
                case SettingScope.Local: return ConfigScope.Local;
                case SettingScope.ServerAuthoritative: return ConfigScope.ServerAuthoritative;
                case SettingScope.Cheat: return ConfigScope.Cheat;
            }
            // Reached only for a value outside the three named scopes, such as a cast integer.
            throw new ArgumentException("Unknown scope.", "scope");
        }

        /// <summary>
        /// Only World cheats map to Extreme; every other category falls back to the enum's
        /// default value.
        /// </summary>
        public static MischiefCategory CategoryOf(SolsticeSetting cheat)
        {
            return SolsticeSettings.CategoryOf(cheat) == CheatCategory.World
                ? MischiefCategory.Extreme
                : default(MischiefCategory);
        }

        #endregion
        #region Properties

        public ConfigFile File { get { return file; } }

        public event Action Changed;

        public ConfigEntryBase Entry(SolsticeSetting setting)
        {
            ConfigEntryBase entry;
            // Throws ArgumentNullException for null and ArgumentException for a setting not bound
            // here, including every setting after Shutdown.
            if (!entries.TryGetValue(setting ?? throw new ArgumentNullException("setting"), out entry))
                throw new ArgumentException("Not a Solstice setting.", "setting");
            return entry;
        }

        #endregion
        #region Methods

        public T Get<T>(SolsticeSetting<T> setting)
        {
            // The cast relies on BindSetting having created a ConfigEntry<T> of the setting's own
            // T.
            var entry = (ConfigEntry<T>)Entry(setting);
            switch (setting.Scope)
            {
                case SettingScope.ServerAuthoritative:
                    // The local entry and the default go to CyribexConfig.Effective, and its
                    // result is normalized like a local value.
                    return setting.Normalize(CyribexConfig.Effective(
                        entry,
                        Product,
                        ConfigScope.ServerAuthoritative,
                        setting.Default,
                        true
                    ));
                case SettingScope.Cheat:
                    // Cheat values are not passed through Normalize here; the lock state comes
                    // from CheatLocked.
                    return SolsticeCheats.Effective(setting, CheatLocked(), entry.Value);
                default:
                    return setting.Normalize(entry.Value);
            }
        }

        public SeasonCalendar Calendar()
        {
            // All four lengths are read through Get, so effective values are compared; e.g.
            // reading 10, 10, 10, 10 twice returns the same SeasonCalendar instance.
            var spring = Get(SolsticeSettings.Calendar.DaysIn(Season.Spring));
            var summer = Get(SolsticeSettings.Calendar.DaysIn(Season.Summer));
            var fall = Get(SolsticeSettings.Calendar.DaysIn(Season.Fall));
            var winter = Get(SolsticeSettings.Calendar.DaysIn(Season.Winter));
            if (cachedCalendar != null && cachedSpring == spring && cachedSummer == summer
                && cachedFall == fall && cachedWinter == winter) return cachedCalendar;
            var calendar = new SeasonCalendar(spring, summer, fall, winter);
            cachedSpring = spring;
            cachedSummer = summer;
            cachedFall = fall;
            cachedWinter = winter;
            cachedCalendar = calendar;
            return calendar;
        }

        public ProtectionRules Protection()
        {
            // Get is passed as a delegate, so the rules read the same effective values as direct
            // callers.
            return SolsticeSettings.RulesFrom(Get);
        }

        public SeasonEffects Effects(Season season)
        {
            return SolsticeSettings.Seasons.For(season).Resolve(Get, Get);
        }

        public Season? HeldSeason(out bool blocked)
        {
            var setting = SolsticeSettings.Cheats.SeasonOverride;
            // blocked uses the raw entry: a non-Off local choice counts as blocked while the
            // server locks cheats, and the returned season comes from the effective value via Get.
            var held = ((ConfigEntry<SeasonOverride>)Entry(setting)).Value;
            blocked = held != SeasonOverride.Off && CheatLocked();
            return SeasonOverrides.ToSeason(Get(setting));
        }

        public void ReportBlockedCheat(SolsticeSetting<SeasonOverride> cheat, string label = null)
        {
            // Only cheat-scoped settings are accepted; anything else throws before reporting.
            if (cheat == null || cheat.Scope != SettingScope.Cheat)
                throw new ArgumentException("Expected a Solstice cheat.", "cheat");
            CyribexBlockedOptions.TryUse(Product, cheat.Id, ConfigScope.Cheat, label, true);
        }

        public void Shutdown()
        {
            file.SettingChanged -= OnSettingChanged;
            file.ConfigReloaded -= OnReloaded;
            // After entries are cleared, later Entry and Get calls throw; dropping Changed
            // releases its subscribers.
            foreach (var entry in entries.Values) CyribexBlockedOptions.Untrack(entry);
            entries.Clear();
            Changed = null;
        }

        public int ApplyImport(IReadOnlyList<ImportChange> changes)
        {
            // Returns the number of settings actually changed; a null list changes nothing.
            if (changes == null) return 0;
            var applied = 0;
            var saving = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var change in changes)
                {
                    ConfigEntryBase entry;
                    var setting = SolsticeSettings.Find(change.Id);
                    // Unknown ids and settings not bound in this instance are skipped without a
                    // message.
                    if (setting == null || !entries.TryGetValue(setting, out entry)) continue;
                    if (ApplyOne(setting, entry, change.Text)) applied++;
                }
            }
            finally
            {
                file.SaveOnConfigSet = saving;
                // Saves once after the batch and only if something changed; the flag is restored
                // even if a change throws.
                if (applied > 0) file.Save();
            }
            return applied;
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            Changed?.Invoke();
        }

        private void OnReloaded(object sender, EventArgs e)
        {
            Changed?.Invoke();
        }

        private static bool CheatLocked()
        {
            return CyribexAuthority.Decide(Product, ConfigScope.Cheat, true).Source == ConfigValueSource.ServerAuthority;
        }

        private void BindSetting(SolsticeSetting setting)
        {
            ConfigEntryBase entry;
            // int and float settings get an AcceptableValueRange from their Minimum and Maximum,
            // and the other supported types get none. Any other type throws, and because this runs
            // in the constructor, the whole bind fails.
            switch (setting)
            {
                case SolsticeSetting<bool> boolean:
                    entry = Bind(boolean, null);
                    break;
                case SolsticeSetting<int> integer:
                    entry = Bind(integer, new AcceptableValueRange<int>((int)integer.Minimum, (int)integer.Maximum));
                    break;
                case SolsticeSetting<float> number:
                    entry = Bind(number, new AcceptableValueRange<float>((float)number.Minimum, (float)number.Maximum));
                    break;
                case SolsticeSetting<string> text:
                    entry = Bind(text, null);
                    break;
                case SolsticeSetting<SeasonOverride> choice:
                    entry = Bind(choice, null);
                    break;
                default:
                    throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
            }
            entries.Add(setting, entry);
        }

        private ConfigEntry<T> Bind<T>(SolsticeSetting<T> setting, AcceptableValueBase acceptable)
        {
            // Cheats bind from setting.Safe with a category from CategoryOf, not from Default;
            // hidden non-cheat settings go through BindHidden.
            if (setting.Scope == SettingScope.Cheat)
                return CyribexConfig.BindCheat(
                    file, setting.Section, setting.Key, setting.Safe, setting.Description, CategoryOf(setting), acceptable
                );
            return setting.Hidden
                ? CyribexConfig.BindHidden(file, setting.Section, setting.Key, setting.Default, setting.Description, Map(setting.Scope), acceptable)
                : CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default, setting.Description, Map(setting.Scope), acceptable);
        }

        private static int Count(SettingScope scope)
        {
            // Counts from SolsticeSettings.All rather than the bound entries, leaving hidden
            // settings out of the log line.
            return SolsticeSettings.All.Count(s => s.Scope == scope && !s.Hidden);
        }

        private static bool ApplyOne(SolsticeSetting setting, ConfigEntryBase entry, string text)
        {
            // Parses the text for the setting's type, then lets ShouldApply decide from the
            // current, default and new values rendered as strings; string and SeasonOverride
            // settings reach the end and return false.
            switch (setting)
            {
                case SolsticeSetting<bool> boolean:
                {
                    bool parsed;
                    if (!bool.TryParse(text, out parsed)) return false;
                    var typed = (ConfigEntry<bool>)entry;
                    // Booleans are compared as lowercase "true" or "false" text.
                    if (!SeasonConfigImport.ShouldApply(typed.Value ? "true" : "false", boolean.Default ? "true" : "false", parsed ? "true" : "false")) return false;
                    typed.Value = boolean.Normalize(parsed);
                    return true;
                }
                case SolsticeSetting<int> integer:
                {
                    int parsed;
                    // Integer style with the invariant culture accepts only an optional sign and
                    // surrounding whitespace, so "1,000" fails and the change is skipped.
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
                    // Normalizing before ShouldApply means the comparison uses the value that
                    // would be stored.
                    parsed = integer.Normalize(parsed);
                    var typed = (ConfigEntry<int>)entry;
                    if (!SeasonConfigImport.ShouldApply(
                        typed.Value.ToString(CultureInfo.InvariantCulture),
                        integer.Default.ToString(CultureInfo.InvariantCulture),
                        parsed.ToString(CultureInfo.InvariantCulture))) return false;
                    typed.Value = parsed;
                    return true;
                }
                case SolsticeSetting<float> number:
                {
                    float parsed;
                    if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
                    parsed = number.Normalize(parsed);
                    var typed = (ConfigEntry<float>)entry;
                    // Floats are compared through Format, so 0.1 and 0.1000001 both render as
                    // "0.1" and count as equal.
                    if (!SeasonConfigImport.ShouldApply(Format(typed.Value), Format(number.Default), Format(parsed))) return false;
                    typed.Value = parsed;
                    return true;
                }
            }
            return false;
        }

        private static string Format(float value)
        {
            // At most three decimals in the invariant culture; e.g. 1.23456 gives "1.235" and 2
            // gives "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
