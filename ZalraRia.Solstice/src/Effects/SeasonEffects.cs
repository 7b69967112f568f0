/*
 * Holds one season's effect settings as mutable properties whose initializers are the base values,
 * and builds the stock set for each season by overriding some of them. Wired names the same nine
 * settings that SeasonConfigImport's Fields table maps to season-scoped entries. The keys that
 * table reports as owned elsewhere match the remaining properties except DaysInSeason, which
 * becomes a calendar entry. CalendarOf reads one day count per season into a SeasonCalendar.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Effects
{
    /// <summary>A season's effect settings with their defaults.</summary>
    public sealed class SeasonEffects
    {
        /// <summary>
        /// nameof keeps the entries in step with property renames. DaysInSeason and the night,
        /// torch, wood, livestock, meat, regrowth and overheat settings are not listed.
        /// </summary>
        public static readonly IReadOnlyList<string> Wired = Array.AsReadOnly(new[]
        {
            nameof(PlantsGrowthMultiplier), nameof(BeehiveProductionMultiplier), nameof(FoodDrainMultiplier),
            nameof(StaminaDrainMultiplier), nameof(FireplaceDrainMultiplier), nameof(SapCollectingSpeedMultiplier),
            nameof(RestedBuffDurationMultiplier), nameof(WindIntensityMultiplier), nameof(RainProtection)
        });

        /// <summary>
        /// Any property a season's case in Defaults leaves alone keeps its initializer, so
        /// DaysInSeason is 10 and TorchDurabilityDrain 0.1 for every season.
        /// </summary>
        public int DaysInSeason { get; set; } = 10;
        public int NightLength { get; set; } = 30;
        public bool TorchAsFiresource { get; set; }
        public float TorchDurabilityDrain { get; set; } = 0.1f;
        public bool RainProtection { get; set; }
        public bool OverheatIn2WarmClothes { get; set; }

        public float PlantsGrowthMultiplier { get; set; } = 1f;
        public float BeehiveProductionMultiplier { get; set; } = 1f;
        public float FoodDrainMultiplier { get; set; } = 1f;
        public float StaminaDrainMultiplier { get; set; } = 1f;
        public float FireplaceDrainMultiplier { get; set; } = 1f;
        public float SapCollectingSpeedMultiplier { get; set; } = 1f;
        public float WoodFromTreesMultiplier { get; set; } = 1f;
        public float WindIntensityMultiplier { get; set; } = 1f;
        public float RestedBuffDurationMultiplier { get; set; } = 1f;
        public float LivestockProcreationMultiplier { get; set; } = 1f;
        public float MeatFromAnimalsMultiplier { get; set; } = 1f;
        /// <summary>
        /// Starts at 0, unlike the multipliers above, which start at 1.
        /// </summary>
        public float TreesRegrowthChance { get; set; }

        /// <summary>
        /// Every property is an int, float or bool, so the memberwise copy shares nothing and can
        /// be changed without affecting the source.
        /// </summary>
        public SeasonEffects Clone() => (SeasonEffects)MemberwiseClone();

        /// <summary>The built-in values for a season.</summary>
        public static SeasonEffects Defaults(Season season)
        {
            var e = new SeasonEffects();
            switch (season)
            {
                // Spring leaves food and stamina drain at 1 and the night at 30; Fall does the
                // same, but writes its fireplace drain out as 1.
                case Season.Spring:
                    e.PlantsGrowthMultiplier = 2f; e.BeehiveProductionMultiplier = .5f; e.FireplaceDrainMultiplier = .75f;
                    e.SapCollectingSpeedMultiplier = 2f; e.WoodFromTreesMultiplier = .75f; e.WindIntensityMultiplier = .9f;
                    e.RestedBuffDurationMultiplier = 1.25f; e.LivestockProcreationMultiplier = 1.5f; e.MeatFromAnimalsMultiplier = .5f;
                    e.TreesRegrowthChance = .9f; break;
                case Season.Summer:
                    e.PlantsGrowthMultiplier = 1.5f; e.BeehiveProductionMultiplier = 2f; e.FoodDrainMultiplier = .75f;
                    e.NightLength = 15; e.StaminaDrainMultiplier = .8f; e.FireplaceDrainMultiplier = .25f;
                    e.SapCollectingSpeedMultiplier = 1.25f; e.WoodFromTreesMultiplier = .75f; e.WindIntensityMultiplier = 1.1f;
                    e.RestedBuffDurationMultiplier = 1.5f; e.LivestockProcreationMultiplier = 1.25f; e.OverheatIn2WarmClothes = true;
                    e.MeatFromAnimalsMultiplier = .75f; e.TreesRegrowthChance = .75f; break;
                case Season.Fall:
                    e.PlantsGrowthMultiplier = .5f; e.BeehiveProductionMultiplier = 1.5f; e.FireplaceDrainMultiplier = 1f;
                    e.TorchAsFiresource = true; e.SapCollectingSpeedMultiplier = .5f; e.WoodFromTreesMultiplier = 1.25f;
                    e.WindIntensityMultiplier = 1.2f; e.RestedBuffDurationMultiplier = .85f; e.LivestockProcreationMultiplier = .75f;
                    e.MeatFromAnimalsMultiplier = 1.25f; e.TreesRegrowthChance = .25f; break;
                // Only Winter sets plant growth and beehive output to 0 and turns on
                // RainProtection.
                case Season.Winter:
                    e.PlantsGrowthMultiplier = 0f; e.BeehiveProductionMultiplier = 0f; e.FoodDrainMultiplier = 1.25f;
                    e.NightLength = 45; e.TorchAsFiresource = true; e.StaminaDrainMultiplier = 1.2f; e.FireplaceDrainMultiplier = 2f;
                    e.SapCollectingSpeedMultiplier = .25f; e.RainProtection = true; e.WoodFromTreesMultiplier = 1.5f;
                    e.WindIntensityMultiplier = .9f; e.RestedBuffDurationMultiplier = .75f; e.LivestockProcreationMultiplier = .5f;
                    e.MeatFromAnimalsMultiplier = 1.5f; e.TreesRegrowthChance = 0f; break;
                // Any value outside the four seasons throws instead of returning base values.
                default: throw new ArgumentOutOfRangeException(nameof(season));
            }
            return e;
        }

        /// <summary>
        /// daysIn is called once for each season, in Spring, Summer, Fall, Winter order.
        /// </summary>
        public static SeasonCalendar CalendarOf(Func<Season, int> daysIn)
            => new SeasonCalendar(daysIn(Season.Spring), daysIn(Season.Summer), daysIn(Season.Fall), daysIn(Season.Winter));
    }
}
