// Stand-in for Crucible's translation catalog, written from its callers: each product's embedded
// JSON tables, one per language; text falls back to the key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        public static readonly string[] Supported = { "English", "German", "French", "Spanish" };

        /// <summary>The player's language.</summary>
        public static string Current { get; set; } = "English";
    }

    public sealed class ProductTranslations
    {
        public ProductTranslations(string product, IReadOnlyDictionary<string, string> tables)
        {
            Product = product;
            Tables = tables;
        }

        public string Product { get; }
        /// <summary>Each language's JSON text: an object of key to text.</summary>
        public IReadOnlyDictionary<string, string> Tables { get; }
    }

    public sealed class CyribexTranslations : IDisposable
    {
        private static readonly Dictionary<string, CyribexTranslations> registered = new Dictionary<string, CyribexTranslations>(StringComparer.Ordinal);
        private readonly ProductTranslations translations;
        private readonly string languageOverride;
        private readonly ManualLogSource log;
        private Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, string> english = new Dictionary<string, string>(StringComparer.Ordinal);
        private string language;

        private CyribexTranslations(ProductTranslations translations, string languageOverride, ManualLogSource log)
        {
            this.translations = translations;
            this.languageOverride = languageOverride;
            this.log = log;
            english = Read("English");
            Update();
        }

        public static CyribexTranslations Register(BepInPlugin owner, ProductTranslations translations, string languageOverride, ManualLogSource log)
        {
            if (translations == null) throw new ArgumentNullException(nameof(translations));
            var catalog = new CyribexTranslations(translations, languageOverride, log);
            registered[translations.Product] = catalog;
            return catalog;
        }

        public static CyribexTranslations Find(string product) => product != null && registered.TryGetValue(product, out var found) ? found : null;

        /// <summary>The text for the key in the current language, then English, then the key itself.</summary>
        public string Text(string key)
            => key != null && (texts.TryGetValue(key, out string text) || english.TryGetValue(key, out text)) ? text : key;

        public string Format(string key, params object[] arguments)
        {
            string text = Text(key);
            try { return string.Format(CultureInfo.CurrentCulture, text, arguments); }
            catch (FormatException) { return text; }
        }

        /// <summary>Rereads the tables when the player's language changed.</summary>
        public void Update()
        {
            string wanted = languageOverride ?? CyribexLanguages.Current;
            if (wanted == language) return;
            language = wanted;
            texts = Read(wanted);
        }

        public void Dispose()
        {
            if (Find(translations.Product) == this) registered.Remove(translations.Product);
        }

        private Dictionary<string, string> Read(string name)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!translations.Tables.TryGetValue(name, out string json)) return table;
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    if (property.Value.ValueKind == JsonValueKind.String) table[property.Name] = property.Value.GetString();
            }
            catch (JsonException e)
            {
                log?.LogWarning(translations.Product + " " + name + " translations unreadable: " + e.Message);
            }
            return table;
        }
    }
}
