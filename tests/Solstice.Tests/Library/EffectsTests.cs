/*
 * Pins the crop and climate rules as pure functions: the winter freeze cycle and the order of its
 * protections, crop name and roll helpers, the freeze timer, pace wording, position protection,
 * cold plants, and the climate and season default tables. The Decide helper fixes every
 * CropWinter.Decide argument except the ones a test varies. Each case therefore starts from a crop
 * that should freeze, on day 5 with a 120 second window and a roll of 0.9, and changes one input.
 */
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Effects;
using Xunit;

namespace Solstice.Tests.Library;

public class EffectsTests
{
    /// <summary>
    /// The defaults describe a crop that should start freezing: day 5 is past the 3 passed beside
    /// it, and a roll of 0.9 is above the 0.33 chance.
    /// </summary>
    private static CropWinterDecision Decide(bool placeProtected = false, bool hardy = false, bool heat = false,
        bool survived = false, int day = 5, float window = 120f, bool started = false, double remaining = 0, double roll = 0.9)
        => CropWinter.Decide(true, true, true, false, true, placeProtected, hardy, heat, survived,
            day, 3, window, 0.33f, started, remaining, roll);

    [Fact]
    public void CropWinterWalksTheFreezeCycle()
    {
        var begin = Decide();
        Assert.Equal(CropWinterAction.BeginFreeze, begin.Action);
        Assert.Equal(CropHover.Freezing, begin.Hover);
        // A freeze that has just begun shows the whole window of 120 seconds.
        Assert.Equal(120, begin.HoverSeconds);
        var stay = Decide(started: true, remaining: 4.1);
        // A remaining 4.1 seconds is shown as 5, a whole count rounded up.
        Assert.Equal((CropWinterAction.StayFreezing, 5), (stay.Action, stay.HoverSeconds));
        Assert.Equal(CropWinterAction.Perish, Decide(started: true, remaining: 0).Action);
        Assert.Equal(CropHover.WillPerish, Decide(started: true, remaining: 0).Hover);
        // With the window spent, a roll of 0.2, below the 0.33 chance, survives where 0.9
        // perished.
        Assert.Equal(CropWinterAction.Survive, Decide(started: true, remaining: 0, roll: 0.2).Action);
        // A zero window perishes at once instead of starting a freeze.
        Assert.Equal(CropWinterAction.Perish, Decide(window: 0).Action);
    }

    [Fact]
    public void CropWinterSparesProtectedCropsInOrder()
    {
        // The checks run in order: a protected place wins even over a hardy crop, and nothing is
        // shown.
        Assert.Equal((CropWinterAction.None, CropHover.None), Pair(Decide(placeProtected: true, hardy: true)));
        // Hardiness outranks heat and clears a freeze that has already started.
        Assert.Equal((CropWinterAction.ClearFreeze, CropHover.FrostResistant), Pair(Decide(hardy: true, heat: true, started: true)));
        Assert.Equal((CropWinterAction.None, CropHover.HeatProtected), Pair(Decide(heat: true)));
        Assert.Equal((CropWinterAction.None, CropHover.Survived), Pair(Decide(survived: true)));
        // Day 2 comes before the threshold day 3, so the crop is only marked as exposed.
        Assert.Equal((CropWinterAction.None, CropHover.Exposed), Pair(Decide(day: 2)));
        // With the second switch off, a running freeze is cleared rather than finished, even
        // though 10 remains.
        var off = CropWinter.Decide(true, false, true, false, true, false, false, false, false, 5, 3, 120, 0.33f, true, 10, 0.5);
        Assert.Equal(CropWinterAction.ClearFreeze, off.Action);
    }

    /// <summary>
    /// Reduces a decision to the pair of action and hover that the protection cases compare.
    /// </summary>
    private static (CropWinterAction, CropHover) Pair(CropWinterDecision d) => (d.Action, d.Hover);

    [Fact]
    public void CropHelpersNameRollAndCount()
    {
        // The clone suffix is stripped whether or not a space comes before it.
        Assert.Equal("Pickable_Barley", CropWinter.PrefabName("Pickable_Barley (Clone)"));
        Assert.Equal("Tree", CropWinter.PrefabName("Tree(Clone)"));
        Assert.True(CropWinter.SurvivedWinter(35, 30, 10));
        // An equal value is not enough: 35 passes against 30, but 30 does not.
        Assert.False(CropWinter.SurvivedWinter(30, 30, 10));
        // Rolls depend only on the seed and index, change when the index changes, and stay below 1
        // even for the largest inputs.
        Assert.Equal(CropWinter.Roll(42, 7), CropWinter.Roll(42, 7));
        Assert.NotEqual(CropWinter.Roll(42, 7), CropWinter.Roll(42, 8));
        Assert.InRange(CropWinter.Roll(long.MaxValue, int.MaxValue), 0, 0.9999999);

        var timer = new CropFreezeTimer();
        // The first running call starts the timer at time 10 and returns the full 5000.
        Assert.Equal(5000, timer.Advance(5000, true, 10));
        // Two seconds later, at time 12, 2000 is taken off, which leaves 3000.
        Assert.Equal(3000, timer.Advance(5000, true, 12));
        // Eight more seconds would pass zero, so the result is held at 1.
        Assert.Equal(1, timer.Advance(3000, true, 20));
        // A call with the flag off returns the value untouched, and the next running call, at 31,
        // starts again from 800.
        Assert.Equal(800, timer.Advance(800, false, 30));
        Assert.Equal(800, timer.Advance(800, true, 31));
    }

    [Fact]
    public void PaceReadsMultipliersAsWords()
    {
        // Zero and NaN both count as paused, so a bad multiplier never reads as running.
        Assert.Equal(SeasonPaceKind.Paused, SeasonPace.Kind(0));
        Assert.Equal(SeasonPaceKind.Paused, SeasonPace.Kind(float.NaN));
        Assert.Equal(SeasonPaceKind.Slowed, SeasonPace.Kind(0.5f));
        Assert.Equal(SeasonPaceKind.Full, SeasonPace.Kind(1));
        // The count includes the current day: day 3 of 10 leaves 8, and a day past the end still
        // gives 1.
        Assert.Equal(8, SeasonPace.DaysLeft(3, 10));
        Assert.Equal(1, SeasonPace.DaysLeft(12, 10));
        Assert.Equal("Winter 8", SeasonPace.FormatHover(false, "Winter", 8, "{0} held", "{0} {1}"));
        // A held season uses the first format and drops the day count.
        Assert.Equal("Winter held", SeasonPace.FormatHover(true, "Winter", 8, "{0} held", "{0} {1}"));
        // An empty season name gives empty text.
        Assert.Equal("", SeasonPace.FormatHover(false, "", 8, "{0} held", "{0} {1}"));
    }

    [Fact]
    public void ProtectionAndColdRules()
    {
        var rules = new ProtectionRules(true, true);
        // Interior outranks terrain, and terrain outranks the shield.
        Assert.Equal(PositionProtection.Interior, rules.Decide(new PositionFacts(true, true, false, true), Season.Winter));
        Assert.Equal(PositionProtection.Terrain, rules.Decide(new PositionFacts(false, false, true, true), Season.Winter));
        Assert.Equal(PositionProtection.Shield, rules.Decide(new PositionFacts(false, false, false, true), Season.Winter));
        // With the second flag set the shield counts only in winter; when that flag is cleared, as
        // on the next line, the shield also applies in summer.
        Assert.Equal(PositionProtection.None, rules.Decide(new PositionFacts(false, false, false, true), Season.Summer));
        Assert.Equal(PositionProtection.Shield, new ProtectionRules(true, false).Decide(new PositionFacts(false, false, false, true), Season.Summer));
        Assert.False(new ProtectionRules(false, false).ShieldActive(Season.Winter));

        // The list is split on commas, trimmed, and matched without regard to case.
        Assert.True(WinterCrops.Parse("A, b").Survives(false, new[] { "B" }));
        // An empty list still survives when the flag passed in allows it.
        Assert.True(WinterCrops.Parse("").Survives(true, new string[0]));
        Assert.True(ColdPlants.IsTooCold(true, Season.Winter, 0, false, false));
        Assert.False(ColdPlants.IsTooCold(true, Season.Winter, 0.1f, false, false));
        // The last flag exempts the plant even at 0.
        Assert.False(ColdPlants.IsTooCold(true, Season.Winter, 0, false, true));
        Assert.Equal(11d, ColdPlants.AdjustedAge(0, Season.Winter, 0));
        Assert.Equal(5d, ColdPlants.AdjustedAge(5, Season.Winter, 0));
    }

    [Fact]
    public void ClimateRulesAndSeasonTables()
    {
        // Overheating needs two warm items; having only one, or setting the final flag, prevents
        // it.
        Assert.True(ClimateRules.Overheating(true, true, false, 2, false));
        Assert.False(ClimateRules.Overheating(true, true, false, 1, false));
        Assert.False(ClimateRules.Overheating(true, true, false, 2, true));
        // Snow cover is the day over the length, so 5 of 10 gives 0.5, and the fourth flag clears
        // it.
        Assert.Equal(0.5f, ClimateRules.SnowCover(Season.Winter, 5, 10, false, false));
        Assert.Equal(0f, ClimateRules.SnowCover(Season.Winter, 5, 10, true, false));
        // Water is frozen on day 6 of winter but not on day 10.
        Assert.True(ClimateRules.WaterFrozen(Season.Winter, 6));
        Assert.False(ClimateRules.WaterFrozen(Season.Winter, 10));
        Assert.False(ClimateRules.StatusApplies(true, false, true));

        Assert.Equal(0f, SeasonEffects.Defaults(Season.Winter).PlantsGrowthMultiplier);
        Assert.True(SeasonEffects.Defaults(Season.Summer).OverheatIn2WarmClothes);
        Assert.Equal(1.2f, SeasonStatTable.Defaults(Season.Spring).RaiseSkills["Run"]);
        Assert.Equal("Resistant", SeasonStatTable.Defaults(Season.Winter).DamageModifiers["Fire"]);
    }
}
