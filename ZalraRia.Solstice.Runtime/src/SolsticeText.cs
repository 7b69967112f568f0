using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Solstice.Runtime;

/// <summary>
/// Resolves Solstice text through Crucible. The authored catalog is embedded in the mod.
/// </summary>
public static class SolsticeText
{
    private static CyribexTranslations catalog;

    public static ProductTranslations Translations { get; private set; }

    public static void Initialize(BepInPlugin metadata, ManualLogSource log)
    {
        // Language keys ignore case, so resources named in different cases map to one table entry.
        var tables = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var assembly = typeof(SolsticeText).Assembly;
        foreach (string language in CyribexLanguages.Supported)
        {
            using var stream = assembly.GetManifestResourceStream(
                "Solstice.localization." + language + ".json");
            // A language with no embedded resource is left out of the table and not treated as an
            // error.
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                tables.Add(language, reader.ReadToEnd());
            }
        }

        Translations = new ProductTranslations("solstice", tables);
        // Text falls back to the key itself until this registration succeeds.
        catalog = CyribexTranslations.Register(metadata, Translations, null, log);
    }

    /// <summary>The current language's text. Without a catalog the key itself is returned.</summary>
    public static string Text(string key) => catalog?.Text(key) ?? key;

    /// <summary>
    /// The current language's text with its arguments.
    /// </summary>
    public static string Format(string key, params object[] arguments) => catalog?.Format(key, arguments) ?? key;

    /// <summary>Per frame: observes a language change.</summary>
    public static void Tick() => catalog?.Update();

    public static void Shutdown()
    {
        catalog?.Dispose();
        catalog = null;
        Translations = null;
    }

    /// <summary>
    /// Shown centred on the HUD, or written to the log when the process has no HUD to show it on.
    /// </summary>
    public static void Centre(string text, CyribexLog log)
    {
        // On a headless process, or before the message HUD exists, the text goes to the log
        // instead of being lost.
        if (CyribexHeadless.AllowsUi && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }
        else
        {
            log.Info(text);
        }
    }
}
