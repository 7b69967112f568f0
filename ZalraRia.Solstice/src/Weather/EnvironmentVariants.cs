using System;
using System.Collections.Generic;

namespace ZalraRia.Solstice.Weather {
    // One per-season variant of a baseline environment: its variable name, what
    // it is taken from, and its own colour.
    public readonly struct EnvironmentVariant {
        public EnvironmentVariant(string name, string source, byte red, byte green, byte blue) {
            Name = name;
            Source = source;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public string Name { get; }
        public string Source { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    // Per-season minimap colours for the environment variants the seasons add.
    public static class EnvironmentVariants {
        // Variants end in these words, and a variant is named Source + suffix
        // where Source is the baseline environment it is taken from.
        private static readonly string[] Suffixes = { " Summer", " Fall", " Winter" };

        /// <summary>
        /// The name must be longer than its suffix, so " Winter" alone is not a variant.
        /// </summary>
        public static bool IsVariant(string name) => Suffix(name) != null;

        /// <summary>
        /// Built once, on first use of the type, from every season's rules.
        /// </summary>
        public static IReadOnlyList<EnvironmentVariant> All { get; } = Build();

        private static List<EnvironmentVariant> Build() {
            // Sorted dictionary: the variants come out in the same order in
            // every session, whatever order the seasons enumerate in.
            var found = new SortedDictionary<string, EnvironmentVariant>(StringComparer.Ordinal);
            foreach (var season in Calendar.Seasons.All) {
                var rules = SeasonBiomeEnvironments.For(season);
                // Only Replace targets and Add names are collected. Remove entries never create a
                // variant.
                foreach (var replace in rules.Replace)
                    Add(found, replace.ReplaceTo);
                foreach (var add in rules.Add)
                    Add(found, add.Environment);
            }
            var list = new List<EnvironmentVariant>();
            foreach (var variant in found.Values)
                list.Add(variant);
            return list;
        }

        private static void Add(SortedDictionary<string, EnvironmentVariant> found, string name) {
            string suffix = Suffix(name);
            // The first season to name a variant fixes its source and colour. Later duplicates are
            // ignored.
            if (suffix == null || found.ContainsKey(name)) return;

            // The source is the name without its suffix; Swamp Summer is taken
            // from a different baseline.
            string source = name.Substring(0, name.Length - suffix.Length);
            // The only name whose source is not its own prefix.
            if (name == "Swamp Summer") source = "Darklands_dark";

            byte r, g, b;
            // Every name here has one of the three suffixes, so default means " Winter".
            switch (suffix) {
                case " Summer": r = 255; g = 214; b = 140; break;
                case " Fall":   r = 196; g = 112; b = 48;  break;
                default:        r = 186; g = 206; b = 214; break;
            }
            // The keys sort ordinally, so uppercase names come before lowercase ones.
            found.Add(name, new EnvironmentVariant(name, source, r, g, b));
        }

        private static string? Suffix(string? name) {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var suffix in Suffixes)
                if (name.EndsWith(suffix, StringComparison.Ordinal) && name.Length > suffix.Length)
                    return suffix;
            return null;
        }
    }
}
