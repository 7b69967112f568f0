// Stand-in for Crucible's configuration side, written from its callers: scoped bindings, the
// authority that decides whether a value is local or the server's, blocked options, and the world
// setting binding kept in the world's global keys.
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Local, ServerAuthoritative, Cheat }
    public enum ConfigValueSource { Local, ServerAuthority, Default }
    public enum ConfigBlockReason { None, Pending, Absent, ClaimedElsewhere }
    public enum MischiefCategory { Mild, Extreme }

    public readonly struct AuthorityDecision
    {
        public AuthorityDecision(ConfigValueSource source) { Source = source; }
        public ConfigValueSource Source { get; }
    }

    public static class CyribexAuthority
    {
        /// <summary>Whether the product runs in this session, and if not, why.</summary>
        public static bool ProductActive(string product, ref ConfigBlockReason reason)
        {
            CrucibleSession session = Plugin.Session;
            if (session.Authority) { reason = ConfigBlockReason.None; return true; }
            if (!session.AuthorityReady) { reason = ConfigBlockReason.Pending; return false; }
            if (!session.ServerHasCrucible) { reason = ConfigBlockReason.Absent; return false; }
            if (!session.ServerRuns(product)) { reason = ConfigBlockReason.ClaimedElsewhere; return false; }
            reason = ConfigBlockReason.None;
            return true;
        }

        /// <summary>Where a value of this scope comes from: this player's file, the server's, or the default.</summary>
        public static AuthorityDecision Decide(string product, ConfigScope scope, bool adminMayOverride)
        {
            CrucibleSession session = Plugin.Session;
            if (scope == ConfigScope.Local || session.Authority) return new AuthorityDecision(ConfigValueSource.Local);
            ConfigBlockReason reason = ConfigBlockReason.None;
            if (!ProductActive(product, ref reason)) return new AuthorityDecision(ConfigValueSource.Default);
            if (scope == ConfigScope.Cheat && adminMayOverride && session.Admin) return new AuthorityDecision(ConfigValueSource.Local);
            return new AuthorityDecision(ConfigValueSource.ServerAuthority);
        }
    }

    public static class CyribexConfig
    {
        internal const string HiddenTag = "Hidden";

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, string description, ConfigScope scope, AcceptableValueBase acceptable = null)
            => file.Bind(section, key, value, new ConfigDescription(description, acceptable, scope));

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T value, string description, ConfigScope scope = ConfigScope.ServerAuthoritative, AcceptableValueBase acceptable = null)
            => file.Bind(section, key, value, new ConfigDescription(description, acceptable, scope, HiddenTag));

        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safe, string description, MischiefCategory category, AcceptableValueBase acceptable = null)
            => file.Bind(section, key, safe, new ConfigDescription(description, acceptable, ConfigScope.Cheat, category));

        /// <summary>The value in force: the local one, the server's, or the fallback while neither applies.</summary>
        public static T Effective<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T fallback, bool adminMayOverride)
        {
            switch (CyribexAuthority.Decide(product, scope, adminMayOverride).Source)
            {
                case ConfigValueSource.Local:
                    return entry.Value;
                case ConfigValueSource.ServerAuthority:
                    if (!Plugin.Session.ServerValues.TryGetValue(product + "/" + entry.Definition, out string text)) return fallback;
                    try { return (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture)); }
                    catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { return fallback; }
                default:
                    return fallback;
            }
        }

        /// <summary>The product's shared values as a server sends them to its clients.</summary>
        public static Dictionary<string, string> ServerSnapshot(string product, ConfigFile file)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in file.Entries)
                if (Array.IndexOf(entry.Description.Tags, ConfigScope.Local) < 0) values[product + "/" + entry.Definition] = entry.GetSerializedValue();
            return values;
        }
    }

    public static class CyribexBlockedOptions
    {
        private static readonly Dictionary<ConfigEntryBase, (string Product, ConfigScope Scope)> tracked = new Dictionary<ConfigEntryBase, (string, ConfigScope)>();
        private static readonly ManualLogSource log = new ManualLogSource("Crucible");

        public static void Track(string product, ConfigEntryBase entry, ConfigScope scope, bool adminMayOverride) => tracked[entry] = (product, scope);
        public static void Untrack(ConfigEntryBase entry) => tracked.Remove(entry);

        /// <summary>Whether the option may be used now; a blocked one is reported to the player.</summary>
        public static bool TryUse(string product, string optionId, ConfigScope scope, string label, bool adminMayOverride)
        {
            if (CyribexAuthority.Decide(product, scope, adminMayOverride).Source == ConfigValueSource.Local) return true;
            string text = (string.IsNullOrEmpty(label) ? optionId : label) + " is set by the server and has no effect here.";
            log.LogWarning(text);
            Notices.Show(text);
            return false;
        }
    }

    public enum WorldSettingWriteStatus { Applied, Unchanged, NotAuthority, NoWorld, Rejected }

    public readonly struct WorldSettingWriteResult
    {
        public WorldSettingWriteResult(WorldSettingWriteStatus status) { Status = status; }
        public WorldSettingWriteStatus Status { get; }
    }

    /// <summary>How a world setting is kept in a global key: bound to the world's id so another world's record is not read.</summary>
    public static class WorldSettingStorage
    {
        public static string Encode(long worldUid, string text)
            => worldUid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));

        public static bool TryDecode(long worldUid, string encoded, out string text, bool allowOtherWorld)
        {
            text = null;
            if (string.IsNullOrEmpty(encoded)) return false;
            int split = encoded.IndexOf(':');
            if (split <= 0 || !long.TryParse(encoded.Substring(0, split), out long uid) || (uid != worldUid && !allowOtherWorld)) return false;
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Substring(split + 1))); }
            catch (FormatException) { return false; }
            return true;
        }
    }

    public sealed class WorldSettingBinding : IDisposable
    {
        private readonly string key;
        private readonly ConfigEntry<string> fallback;
        private readonly Func<string, string> canonical;

        internal WorldSettingBinding(string key, ConfigEntry<string> fallback, Func<string, string> canonical)
        {
            this.key = key;
            this.fallback = fallback;
            this.canonical = canonical;
        }

        /// <summary>The world's value in canonical form: the global key of this world, else the fallback entry; null when neither reads.</summary>
        public string WorldText
        {
            get
            {
                if (ZoneSystem.instance != null && ZNet.instance != null && ZoneSystem.instance.GetGlobalKey(key, out string encoded))
                    return WorldSettingStorage.TryDecode(ZNet.instance.GetWorldUID(), encoded, out string text, false) ? canonical(text) : null;
                return fallback == null || string.IsNullOrEmpty(fallback.Value) ? null : canonical(fallback.Value);
            }
        }

        /// <summary>Only the world's authority writes; the value must be canonical.</summary>
        public WorldSettingWriteResult Set(string text)
        {
            if (ZNet.instance == null || ZoneSystem.instance == null) return new WorldSettingWriteResult(WorldSettingWriteStatus.NoWorld);
            if (!ZNet.instance.IsServer()) return new WorldSettingWriteResult(WorldSettingWriteStatus.NotAuthority);
            string value = canonical(text);
            if (value == null) return new WorldSettingWriteResult(WorldSettingWriteStatus.Rejected);
            if (value == WorldText) return new WorldSettingWriteResult(WorldSettingWriteStatus.Unchanged);
            ZoneSystem.instance.SetGlobalKey(key, WorldSettingStorage.Encode(ZNet.instance.GetWorldUID(), value));
            if (fallback != null) fallback.Value = value;
            return new WorldSettingWriteResult(WorldSettingWriteStatus.Applied);
        }

        public void Dispose() => CyribexWorldSettings.Forget(this);
    }

    public static class CyribexWorldSettings
    {
        private static readonly List<WorldSettingBinding> bindings = new List<WorldSettingBinding>();

        public static WorldSettingBinding Register(string product, string key, ConfigEntry<string> fallback, Func<string, string> canonical)
        {
            var binding = new WorldSettingBinding(key, fallback, canonical ?? (t => t));
            bindings.Add(binding);
            return binding;
        }

        internal static void Forget(WorldSettingBinding binding) => bindings.Remove(binding);
    }
}
