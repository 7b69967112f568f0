/*
 * Turns the text of a season config JSON into an ImportPlan of proposed setting changes and
 * applies nothing itself. Plan parses the text with JsonReader and picks either the four-season
 * layout or a single object with a season field. It passes each season body to ReadSeason, which
 * sorts every field into Changes, Unmapped or Unknown using the Fields and OwnedElsewhere tables.
 * ShouldApply is a separate per-value check left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Config
{
    public readonly struct ImportChange
    {
        public ImportChange(string id, string text)
        {
            Id = id;
            Text = text;
        }

        public string Id { get; }
        public string Text { get; }
    }

    public sealed class ImportPlan
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<ImportChange> Changes { get; } = new List<ImportChange>();
        public List<string> Unmapped { get; } = new List<string>();
        public List<string> Unknown { get; } = new List<string>();
    }

    /// <summary>
    /// Maps a season config JSON onto setting changes, listing fields that
    /// belong elsewhere and fields it does not know.
    /// </summary>
    public static class SeasonConfigImport
    {
        /// <summary>
        /// True only when all three are non-null, current equals the default by ordinal comparison,
        /// and the proposal differs. Example: current "1", default "1", proposed "1.5" gives true,
        /// while a current "2" or a proposed "1" gives false.
        /// </summary>
        public static bool ShouldApply(string current, string factoryDefault, string proposed)
            => current != null && factoryDefault != null && proposed != null
               && string.Equals(current, factoryDefault, StringComparison.Ordinal)
               && !string.Equals(proposed, factoryDefault, StringComparison.Ordinal);

        /// <summary>
        /// The "Calendar" value is a marker that ReadSeason turns into a per-season day count entry
        /// rather than a season.name entry.
        /// </summary>
        private static readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["daysInSeason"] = "Calendar",
            ["plantsGrowthMultiplier"] = "Plants Growth Multiplier",
            ["beehiveProductionMultiplier"] = "Beehive Production Multiplier",
            ["foodDrainMultiplier"] = "Food Drain Multiplier",
            ["staminaDrainMultiplier"] = "Stamina Drain Multiplier",
            ["fireplaceDrainMultiplier"] = "Fireplace Drain Multiplier",
            ["sapCollectingSpeedMultiplier"] = "Sap Collecting Speed Multiplier",
            ["rainProtection"] = "Rain Protection",
            ["windIntensityMultiplier"] = "Wind Intensity Multiplier",
            ["restedBuffDurationMultiplier"] = "Rested Buff Duration Multiplier",
        };

        /// <summary>
        /// These known keys go to Unmapped instead of Changes, and ReadSeason checks this set
        /// before Fields.
        /// </summary>
        private static readonly HashSet<string> OwnedElsewhere = new HashSet<string>(StringComparer.Ordinal)
        {
            "nightLength", "torchAsFiresource", "torchDurabilityDrain", "woodFromTreesMultiplier",
            "livestockProcreationMultiplier", "meatFromAnimalsMultiplier", "treesRegrowthChance",
            "overheatIn2WarmClothes",
        };

        public static ImportPlan Plan(string json)
        {
            var plan = new ImportPlan();
            if (string.IsNullOrWhiteSpace(json)) { plan.Error = "Import file is empty."; return plan; }
            JsonValue root;
            // Only FormatException becomes an error message; any other parser exception reaches
            // the caller.
            try { root = JsonReader.Parse(json); }
            catch (FormatException e) { plan.Error = e.Message; return plan; }
            if (root.Kind != JsonKind.Object) { plan.Error = "Import file must be a JSON object."; return plan; }
            plan.Ok = true;
            // Any one season key selects the four-season layout. A missing season then gives a
            // null body that ReadSeason skips, so a file with only "winter" is accepted, and other
            // top-level keys are ignored.
            if (root.Object.ContainsKey("spring") || root.Object.ContainsKey("summer")
                || root.Object.ContainsKey("fall") || root.Object.ContainsKey("winter"))
                foreach (Season season in Seasons.All) ReadSeason(plan, season, Child(root, season.ToString().ToLowerInvariant()));
            else if (TrySeason(Child(root, "season"), out Season single)) ReadSeason(plan, single, root);
            else { plan.Ok = false; plan.Error = "Import file needs spring, summer, fall and winter objects, or a season field."; }
            return plan;
        }

        private static void ReadSeason(ImportPlan plan, Season season, JsonValue body)
        {
            if (body == null) return;
            if (body.Kind != JsonKind.Object) { plan.Unknown.Add(season.ToString().ToLowerInvariant()); return; }
            foreach (KeyValuePair<string, JsonValue> field in body.Object)
            {
                // In the single-season layout the body is the root, which still holds the field
                // that chose the season.
                if (field.Key == "season") continue;
                if (OwnedElsewhere.Contains(field.Key)) { plan.Unmapped.Add(season.ToString().ToLowerInvariant() + "." + field.Key); continue; }
                if (!Fields.TryGetValue(field.Key, out string name)) { plan.Unknown.Add(season.ToString().ToLowerInvariant() + "." + field.Key); continue; }
                if (!TryText(field.Value, out string text)) { plan.Unknown.Add(season.ToString().ToLowerInvariant() + "." + field.Key); continue; }
                // Example: "daysInSeason": 12 under winter becomes "Calendar.Days In Winter" =
                // "12", and "foodDrainMultiplier": 1.5 becomes "Winter.Food Drain Multiplier" =
                // "1.5".
                string entry = name == "Calendar" ? "Calendar.Days In " + season : season + "." + name;
                plan.Changes.Add(new ImportChange(entry, text));
            }
        }

        private static bool TryText(JsonValue value, out string text)
        {
            text = "";
            switch (value.Kind)
            {
                case JsonKind.Bool: text = value.Bool ? "true" : "false"; return true;
                // Uses at most three decimals in invariant culture with trailing zeros dropped: 2
                // gives "2", 1.25 gives "1.25" and 0.33333 gives "0.333".
                case JsonKind.Number: text = value.Number.ToString("0.###", CultureInfo.InvariantCulture); return true;
                case JsonKind.String: text = value.Text ?? ""; return true;
                default: return false;
            }
        }

        private static JsonValue Child(JsonValue root, string name)
            => root.Object != null && root.Object.TryGetValue(name, out JsonValue v) ? v : null;

        private static bool TrySeason(JsonValue value, out Season season)
        {
            season = Season.Spring;
            // Matching ignores case, so "WINTER" works; IsDefined rejects numeric text that
            // Enum.TryParse accepts but that names no member.
            return value != null && value.Kind == JsonKind.String && value.Text != null
                && Enum.TryParse(value.Text, true, out season) && Enum.IsDefined(typeof(Season), season);
        }
    }
}
