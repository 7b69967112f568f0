using System;

namespace ZalraRia.Solstice
{
    /// <summary>
    /// Shared identifiers for the add-on.
    /// </summary>
    public static class SolsticeCore
    {
        public const string PluginGuid = "com.cyribex.solstice";
        /// <summary>
        /// Identifier used before the current PluginGuid.
        /// </summary>
        public const string LegacyPluginGuid = "com.zalraria.solstice";
        public const string ProductName = "Solstice";
        public const string ProductVersion = "0.1.5";
        public const string Family = "Runestone";
        public const string TokenNamespace = "solstice";
        public const string TokenPrefix = "cyribex_solstice_";
        public const string SupportedGameVersion = "1.0.17";
    }

    /// <summary>
    /// Bit flags for the per-frame systems a season change touches.
    /// </summary>
    [Flags]
    public enum SeasonFrameSystem
    {
        None = 0,
        WeatherListSwap = 1 << 0,
        EnvironmentVariants = 1 << 1,
        MusicInvalidate = 1 << 2,
        VisualsRepaint = 1 << 3,
        MinimapTint = 1 << 4,
    }

    /// <summary>
    /// Result of moving an older settings file.
    /// </summary>
    public enum LegacyFileOutcome
    {
        None,
        Migrated,
        KeptNew,
        Failed,
    }
}
