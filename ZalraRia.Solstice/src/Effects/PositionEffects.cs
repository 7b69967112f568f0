using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Effects
{
    /// <summary>Where one player body stands.</summary>
    public readonly struct PositionFacts
    {
        public PositionFacts(bool interior, bool ashlandsOrDeepNorth, bool highMountain, bool insideShield)
        {
            Interior = interior;
            AshlandsOrDeepNorth = ashlandsOrDeepNorth;
            HighMountain = highMountain;
            InsideShield = insideShield;
        }

        public bool Interior { get; }
        public bool AshlandsOrDeepNorth { get; }
        public bool HighMountain { get; }
        public bool InsideShield { get; }
    }

    public sealed class ProtectionRules
    {
        private readonly bool shield;
        private readonly bool winterOnly;

        public ProtectionRules(bool shieldProtects, bool shieldWinterOnly)
        {
            shield = shieldProtects;
            winterOnly = shieldWinterOnly;
        }

        /// <summary>
        /// With shieldProtects off the shield never counts. With winterOnly on it counts only in
        /// winter.
        /// </summary>
        public bool ShieldActive(Season season) => shield && (!winterOnly || season == Season.Winter);

        /// <summary>Interior wins over terrain, which wins over the shield.</summary>
        public PositionProtection Decide(PositionFacts facts, Season season)
        {
            if (facts.Interior) return PositionProtection.Interior;
            if (facts.AshlandsOrDeepNorth || facts.HighMountain) return PositionProtection.Terrain;
            // The shield is checked only when neither interior nor terrain applies, so its season
            // rule never affects those two cases.
            if (ShieldActive(season) && facts.InsideShield) return PositionProtection.Shield;
            return PositionProtection.None;
        }
    }

    /// <summary>Plants named in a comma list that winter spares.</summary>
    public sealed class WinterCrops
    {
        private readonly HashSet<string> names;

        private WinterCrops(HashSet<string> names) { this.names = names; }

        /// <summary>
        /// Names are lowercased with the invariant culture and compared ordinally. Blanks are
        /// dropped, duplicates merge, and a null list gives an empty set.
        /// </summary>
        public static WinterCrops Parse(string list) => new WinterCrops(new HashSet<string>(
            (list ?? "").Split(',').Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Length > 0), StringComparer.Ordinal));

        /// <summary>The comma list trimmed and with empties dropped.</summary>
        public static string Normalize(string list) => string.Join(",",
            (list ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0));

        /// <summary>True for a cold-tolerant plant or one whose grown prefab is listed.</summary>
        public bool Survives(bool toleratesCold, IEnumerable<string> grownPrefabNames)
            => toleratesCold || grownPrefabNames.Any(n => names.Contains((n ?? "").ToLowerInvariant()));
    }

    /// <summary>
    /// Whether a growing plant freezes in winter.
    /// </summary>
    public static class ColdPlants
    {
        /// <summary>
        /// Only a growth multiplier of exactly 0 counts. Winter's default is 0, so any positive
        /// setting lets plants keep growing.
        /// </summary>
        public static bool IsTooCold(bool healthy, Season season, float growthMultiplier, bool hardy, bool heatProtected)
            => healthy && season == Season.Winter && growthMultiplier == 0f && !hardy && !heatProtected;

        /// <summary>
        /// A winter plant with no recorded age and no growth is given a small fixed age.
        /// </summary>
        public static double AdjustedAge(double secondsSincePlanted, Season season, float growthMultiplier)
        {
            // Only zero age, zero growth and winter together get the fixed 11 seconds. Every other
            // input comes back unchanged.
            if (secondsSincePlanted != 0 || growthMultiplier != 0f || season != Season.Winter) return secondsSincePlanted;
            return 11d;
        }
    }
}
