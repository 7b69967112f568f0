using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Solstice.Weather {
    // One row of an environment list: the variable, and its relative long-run
    // share of the biome's time.
    public sealed class EnvironmentWeight {
        /// <summary>
        /// A null name becomes an empty string, so name comparisons never meet null.
        /// </summary>
        public EnvironmentWeight(string name, float weight, object source = null) {
            Name = name ?? "";
            Weight = weight;
            Source = source;
        }

        public string Name { get; }
        public float Weight { get; }

        // The host object this row was copied from. A variant the season
        // introduces has no host object, so Source stays null.
        public object Source { get; }
    }

    public sealed class EnvironmentAdd {
        public EnvironmentAdd(string biome, string environment, float weight) {
            Biome = biome;
            Environment = environment;
            Weight = weight;
        }
        public string Biome { get; }
        public string Environment { get; }
        public float Weight { get; }
    }

    public sealed class EnvironmentReplace {
        public EnvironmentReplace(string environment, string replaceTo) {
            Environment = environment;
            ReplaceTo = replaceTo;
        }
        public string Environment { get; }
        public string ReplaceTo { get; }
    }

    public sealed class EnvironmentRemove {
        public EnvironmentRemove(string biome, string environment) {
            Biome = biome;
            Environment = environment;
        }
        public string Biome { get; }
        public string Environment { get; }
    }

    // Per-variation environment edits: added and removed environment lists
    // for a biome, and replaced environment lists for one environment.
    public sealed class SeasonEnvironmentRules {
        public List<EnvironmentAdd> Add { get; } = new List<EnvironmentAdd>();
        public List<EnvironmentReplace> Replace { get; } = new List<EnvironmentReplace>();
        public List<EnvironmentRemove> Remove { get; } = new List<EnvironmentRemove>();

        public int Count => Add.Count + Replace.Count + Remove.Count;
    }

    // Pure selection logic for per-variation environment lists.
    //
    // The season does not replace the baseline — it edits the biome's
    // list, so every edit is relative to what the biome has now:
    //   * Add: append the named environment to the biome's list.
    //   * Replace: swap the environment for that environment in every biome.
    //   * Remove: drop the environment from the biome's list; identity is the
    //     string, never an index, so duplicate entries are all removed.
    // Biome names match normalized against the setup and enum name.
    public static class EnvironmentRules {
        public static List<EnvironmentWeight> Apply(
            SeasonEnvironmentRules rules,
            string setupName,
            string enumName,
            IEnumerable<EnvironmentWeight> baseline,
            Func<string, bool> exists,
            Action<string> onSkipped = null) {

            if (rules == null) throw new ArgumentNullException(nameof(rules));
            if (baseline == null) throw new ArgumentNullException(nameof(baseline));
            if (exists == null) throw new ArgumentNullException(nameof(exists));

            // Copy each baseline row rather than aliasing it, so an edit here
            // does not change the baseline it is derived from.
            var list = baseline
                .Where(w => w != null)
                .Select(w => new EnvironmentWeight(w.Name, w.Weight, w.Source))
                .ToList();

            // The order is Add, then Replace, then Remove, so an added row can still be replaced
            // or removed by the same rules.
            foreach (var add in rules.Add) {
                if (add == null || string.IsNullOrWhiteSpace(add.Environment)) continue;
                if (IsForeign(add.Environment)) continue;
                if (!BiomeMatches(add.Biome, setupName, enumName)) continue;
                // Existence is checked only after the biome matches, so skips are reported only
                // for biomes the add addresses.
                if (!exists(add.Environment)) { onSkipped?.Invoke(add.Environment); continue; }
                // A new row has no host object, so its Source is null.
                list.Add(new EnvironmentWeight(add.Environment, add.Weight));
            }

            // A replace names no biome. It rewrites matching rows in whatever list it is applied
            // to.
            foreach (var replace in rules.Replace) {
                if (replace == null) continue;
                if (string.IsNullOrWhiteSpace(replace.Environment) ||
                    string.IsNullOrWhiteSpace(replace.ReplaceTo)) continue;
                // Neither the removed nor the introduced environment may be a
                // foreign variant.
                if (IsForeign(replace.Environment) || IsForeign(replace.ReplaceTo)) continue;

                bool missingReported = false;
                for (int i = 0; i < list.Count; i++) {
                    // Names match exactly and case-sensitively, unlike biome names.
                    if (!string.Equals(list[i].Name, replace.Environment, StringComparison.Ordinal)) continue;
                    // The target's existence is queried for each matching row.
                    if (!exists(replace.ReplaceTo)) {
                        // Report once per edit, not once per matching row.
                        if (!missingReported) onSkipped?.Invoke(replace.ReplaceTo);
                        missingReported = true;
                        continue;
                    }
                    // The replacement keeps the row's weight but not its Source.
                    list[i] = new EnvironmentWeight(replace.ReplaceTo, list[i].Weight);
                }
            }

            foreach (var remove in rules.Remove) {
                if (remove == null || string.IsNullOrWhiteSpace(remove.Environment)) continue;
                if (IsForeign(remove.Environment)) continue;
                if (!BiomeMatches(remove.Biome, setupName, enumName)) continue;
                // This removes every row with that name, including rows added above.
                list.RemoveAll(w => string.Equals(w.Name, remove.Environment, StringComparison.Ordinal));
            }

            return list;
        }

        // Environments with this prefix are left alone by the season rules.
        public const string TempestPrefix = "Tempest_";

        /// <summary>
        /// Null is not foreign. The match is ordinal, so "tempest_" is not foreign.
        /// </summary>
        public static bool IsForeign(string environment) =>
            environment != null && environment.StartsWith(TempestPrefix, StringComparison.Ordinal);

        // True when a configured biome name addresses this biome, matching
        // normalized against the setup name and the enum name
        // (e.g. "Snow Lowlands" → SnowLowlands).
        public static bool BiomeMatches(string configuredName, string setupName, string enumName) {
            // A blank configured name addresses no biome.
            if (string.IsNullOrWhiteSpace(configuredName)) return false;
            // Matching also ignores case, so "snow-lowlands" matches SnowLowlands.
            var configured = Normalize(configuredName);
            if (!string.IsNullOrWhiteSpace(setupName) &&
                string.Equals(configured, Normalize(setupName), StringComparison.OrdinalIgnoreCase)) return true;
            return !string.IsNullOrWhiteSpace(enumName) &&
                   string.Equals(configured, Normalize(enumName), StringComparison.OrdinalIgnoreCase);
        }

        // Strips spaces, underscores and hyphens.
        private static string Normalize(string name) =>
            string.IsNullOrWhiteSpace(name) ? "" : name.Replace(" ", "").Replace("_", "").Replace("-", "");
    }
}
