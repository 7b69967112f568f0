using System;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Effects;

/// <summary>Seasonal status, overheating, snow-cover and frozen-water rules, kept free of Unity
/// so they can be tested.</summary>
public static class ClimateRules
{
    /// <summary>The regeneration rate used while overheating.</summary>
    public const float OverheatRegen = 0.8f;

    /// <summary>The first winter day on which water is frozen.</summary>
    public const int WaterFreezesFromDay = 6;

    /// <summary>The last winter day on which water is frozen.</summary>
    public const int WaterFreezesUntilDay = 9;

    /// <summary>
    /// Applies only outdoors and outside the Ashlands and Deep North, and only with the setting on.
    /// </summary>
    public static bool StatusApplies(bool enabled, bool interior, bool ashlandsOrDeepNorth)
        => enabled && !interior && !ashlandsOrDeepNorth;

    /// <summary>
    /// Takes more than one warm clothing piece, so two or more. A cooling food or shelter or cold
    /// prevents it either way.
    /// </summary>
    public static bool Overheating(bool settingOn, bool seasonOverheats, bool shelteredOrCold,
        int warmClothes, bool coolingFood)
        => settingOn && seasonOverheats && !shelteredOrCold && !coolingFood && warmClothes > 1;

    /// <summary>The snow cover in winter, growing with the days elapsed and capped at one;
    /// zero outside winter or where the place or heat protects.</summary>
    public static float SnowCover(Season season, int dayInSeason, int daysInSeason, bool placeProtected,
        bool heatProtected)
        => season == Season.Winter && !placeProtected && !heatProtected && daysInSeason >= 1 && dayInSeason >= 1
            ? Math.Min(1f, dayInSeason / (float)daysInSeason) : 0f;

    /// <summary>
    /// Days 6 to 9 inclusive. A winter shorter than six days never freezes water.
    /// </summary>
    public static bool WaterFrozen(Season season, int dayInSeason)
        => season == Season.Winter && dayInSeason is >= WaterFreezesFromDay and <= WaterFreezesUntilDay;
}
