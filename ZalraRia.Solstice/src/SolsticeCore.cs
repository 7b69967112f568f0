/*
 * Constant identity strings for the plugin: current and legacy identifiers, product name, product
 * version, family, token namespace, token prefix and the supported game version.
 */
using System;

namespace ZalraRia.Solstice
{
    public static class SolsticeCore
    {
        public const string PluginGuid = "com.cyribex.solstice";
        public const string LegacyPluginGuid = "com.zalraria.solstice";
        public const string ProductName = "Solstice";
        public const string ProductVersion = "0.1.5";
        public const string Family = "Runestone";
        public const string TokenNamespace = "solstice";
        public const string TokenPrefix = "cyribex_solstice_";
        public const string SupportedGameVersion = "1.0.17";
    }
}
