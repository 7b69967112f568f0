/*
 * Lists the translation keys behind the user-visible text, and All pairs each key with its
 * argument count. The named constants let code refer to a key without repeating its string, and
 * SeasonName derives a season's key from the enum. All gathers every named constant exactly once,
 * the four season names, and further keys given only as literals, including the configuration
 * headings, names and help texts. The order of All does not follow the order of the constants.
 */
using System.Collections.Generic;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Localization;

/// <summary>Translation keys for the user-visible text, each with the number of arguments it takes.</summary>
public static class SolsticeTextKeys
{
    /// <summary>
    /// BlockedSetByServer through BlockedAuthorityPending are each registered in All with no
    /// arguments.
    /// </summary>
    public const string BlockedSetByServer = "blocked_set_by_server";
    public const string BlockedVanillaServer = "blocked_vanilla_server";
    public const string BlockedProductDisabled = "blocked_product_disabled";
    public const string BlockedNotAdmin = "blocked_not_admin";
    public const string BlockedAuthorityPending = "blocked_authority_pending";
    /// <summary>
    /// OffNoCrucible and OffNoSolstice take no arguments in All, where they follow the step-aside
    /// key.
    /// </summary>
    public const string OffNoCrucible = "off_no_crucible";
    public const string OffNoSolstice = "off_no_solstice";
    /// <summary>
    /// Registered in All with one argument.
    /// </summary>
    public const string SeasonStarted = "season_started";
    /// <summary>
    /// Registered with three arguments, the same count as CommandStatusOverride.
    /// </summary>
    public const string CommandStatus = "cmd_status";
    /// <summary>
    /// Also three arguments, so this text and CommandStatus are filled from the same number of
    /// values.
    /// </summary>
    public const string CommandStatusOverride = "cmd_status_override";
    /// <summary>
    /// CommandInactive, CommandHelp and CommandWaiting take no arguments.
    /// </summary>
    public const string CommandInactive = "cmd_inactive";
    public const string CommandHelp = "cmd_help";
    public const string CommandWaiting = "cmd_waiting";
    /// <summary>
    /// Of the six plant keys, only PlantFreezing takes an argument, one; the other five take none.
    /// </summary>
    public const string PlantFrostResistant = "plant_frost_resistant";
    public const string PlantHeatProtected = "plant_heat_protected";
    public const string PlantSurvivedWinter = "plant_survived_winter";
    /// <summary>
    /// The one plant key registered with an argument.
    /// </summary>
    public const string PlantFreezing = "plant_freezing";
    public const string PlantWillPerish = "plant_will_perish";
    public const string PlantExposed = "plant_exposed";
    /// <summary>
    /// StatusOverheat and StatusOverheatTip take no arguments.
    /// </summary>
    public const string StatusOverheat = "status_overheat";
    public const string StatusOverheatTip = "status_overheat_tip";
    /// <summary>
    /// Registered with two arguments.
    /// </summary>
    public const string StatusSeasonTip = "status_season_tip";
    /// <summary>
    /// HudSeason takes two arguments and HudHeat none.
    /// </summary>
    public const string HudSeason = "hud_season";
    public const string HudHeat = "hud_heat";

    /// <summary>
    /// Lowers the enum name with the invariant culture, so the key does not depend on the machine's
    /// language: Season.Fall gives season_fall and Season.Winter gives season_winter. All registers
    /// Spring, Summer, Fall and Winter through this method, so renaming one of those enum members
    /// changes its key.
    /// </summary>
    public static string SeasonName(Season season) => "season_" + season.ToString().ToLowerInvariant();

    /// <summary>
    /// The first literal equals StepAsideNotice.KeyOf(SolsticeModule.Seasons), which is step_aside_
    /// followed by the lowercased module name, and it takes one argument. Configuration keys follow
    /// two shapes: cfg_&lt;section&gt;_heading for each section, and
    /// cfg_&lt;section&gt;__&lt;setting&gt;_name with its _help twin, with a double underscore
    /// between section and setting. Each season gets its days_in_&lt;season&gt; pair under calendar
    /// plus nine settings of its own, which makes twenty entries per season. A key spelled here
    /// must match the string code builds elsewhere, such as the KeyOf result.
    /// </summary>
    public static IReadOnlyList<TextKey> All { get; } =
    [
        new("step_aside_seasons", 1),
        new(OffNoCrucible, 0),
        new(OffNoSolstice, 0),
        new(BlockedSetByServer, 0),
        new(BlockedVanillaServer, 0),
        new(BlockedProductDisabled, 0),
        new(BlockedNotAdmin, 0),
        new(BlockedAuthorityPending, 0),
        new("cheat_season_override", 0),
        new(SeasonName(Season.Spring), 0),
        new(SeasonName(Season.Summer), 0),
        new(SeasonName(Season.Fall), 0),
        new(SeasonName(Season.Winter), 0),
        new(SeasonStarted, 1),
        new(CommandStatus, 3),
        new(CommandStatusOverride, 3),
        new(CommandInactive, 0),
        new(CommandHelp, 0),
        new(CommandWaiting, 0),
        new(PlantFrostResistant, 0),
        new(PlantHeatProtected, 0),
        new(PlantSurvivedWinter, 0),
        new(PlantFreezing, 1),
        new(PlantWillPerish, 0),
        new(PlantExposed, 0),
        new(StatusOverheat, 0),
        new(StatusOverheatTip, 0),
        new(StatusSeasonTip, 2),
        new(HudSeason, 2),
        new(HudHeat, 0),
        new("cfg_visuals_heading", 0),
        new("cfg_visuals__world_tint_name", 0),
        new("cfg_visuals__world_tint_help", 0),
        new("cfg_visuals__snow_cover_name", 0),
        new("cfg_visuals__snow_cover_help", 0),
        new("cfg_visuals__frozen_water_name", 0),
        new("cfg_visuals__frozen_water_help", 0),
        new("cfg_visuals__minimap_tint_name", 0),
        new("cfg_visuals__minimap_tint_help", 0),
        new("cfg_visuals__season_indicator_name", 0),
        new("cfg_visuals__season_indicator_help", 0),
        new("cfg_visuals__season_icons_name", 0),
        new("cfg_visuals__season_icons_help", 0),
        new("cfg_visuals__heat_meter_name", 0),
        new("cfg_visuals__heat_meter_help", 0),
        new("cfg_music_heading", 0),
        new("cfg_music__seasonal_music_name", 0),
        new("cfg_music__seasonal_music_help", 0),
        new("cfg_general_heading", 0),
        new("cfg_calendar_heading", 0),
        new("cfg_spring_heading", 0),
        new("cfg_summer_heading", 0),
        new("cfg_fall_heading", 0),
        new("cfg_winter_heading", 0),
        new("cfg_protection_heading", 0),
        new("cfg_climate_heading", 0),
        new("cfg_notices_heading", 0),
        new("cfg_cheats_heading", 0),
        new("cfg_general__enabled_name", 0),
        new("cfg_general__enabled_help", 0),
        new("cfg_protection__heat_protects_crops_name", 0),
        new("cfg_protection__heat_protects_crops_help", 0),
        new("cfg_protection__shield_generator_protects_name", 0),
        new("cfg_protection__shield_generator_protects_help", 0),
        new("cfg_protection__shield_generator_protects_in_winter_only_name", 0),
        new("cfg_protection__shield_generator_protects_in_winter_only_help", 0),
        new("cfg_protection__winter_hardy_crops_name", 0),
        new("cfg_protection__winter_hardy_crops_help", 0),
        new("cfg_protection__crops_perish_name", 0),
        new("cfg_protection__crops_perish_help", 0),
        new("cfg_protection__perish_from_day_name", 0),
        new("cfg_protection__perish_from_day_help", 0),
        new("cfg_protection__freeze_seconds_name", 0),
        new("cfg_protection__freeze_seconds_help", 0),
        new("cfg_protection__winter_harvest_chance_name", 0),
        new("cfg_protection__winter_harvest_chance_help", 0),
        new("cfg_protection__crops_to_control_name", 0),
        new("cfg_protection__crops_to_control_help", 0),
        new("cfg_climate__season_status_name", 0),
        new("cfg_climate__season_status_help", 0),
        new("cfg_climate__warm_clothes_overheat_name", 0),
        new("cfg_climate__warm_clothes_overheat_help", 0),
        new("cfg_climate__cooling_foods_name", 0),
        new("cfg_climate__cooling_foods_help", 0),
        new("cfg_notices__season_message_name", 0),
        new("cfg_notices__season_message_help", 0),
        new("cfg_cheats__season_override_name", 0),
        new("cfg_cheats__season_override_help", 0),
        new("cfg_calendar__days_in_spring_name", 0),
        new("cfg_calendar__days_in_spring_help", 0),
        new("cfg_spring__plants_growth_multiplier_name", 0),
        new("cfg_spring__plants_growth_multiplier_help", 0),
        new("cfg_spring__beehive_production_multiplier_name", 0),
        new("cfg_spring__beehive_production_multiplier_help", 0),
        new("cfg_spring__food_drain_multiplier_name", 0),
        new("cfg_spring__food_drain_multiplier_help", 0),
        new("cfg_spring__stamina_drain_multiplier_name", 0),
        new("cfg_spring__stamina_drain_multiplier_help", 0),
        new("cfg_spring__fireplace_drain_multiplier_name", 0),
        new("cfg_spring__fireplace_drain_multiplier_help", 0),
        new("cfg_spring__sap_collecting_speed_multiplier_name", 0),
        new("cfg_spring__sap_collecting_speed_multiplier_help", 0),
        new("cfg_spring__rested_buff_duration_multiplier_name", 0),
        new("cfg_spring__rested_buff_duration_multiplier_help", 0),
        new("cfg_spring__wind_intensity_multiplier_name", 0),
        new("cfg_spring__wind_intensity_multiplier_help", 0),
        new("cfg_spring__rain_protection_name", 0),
        new("cfg_spring__rain_protection_help", 0),
        new("cfg_calendar__days_in_summer_name", 0),
        new("cfg_calendar__days_in_summer_help", 0),
        new("cfg_summer__plants_growth_multiplier_name", 0),
        new("cfg_summer__plants_growth_multiplier_help", 0),
        new("cfg_summer__beehive_production_multiplier_name", 0),
        new("cfg_summer__beehive_production_multiplier_help", 0),
        new("cfg_summer__food_drain_multiplier_name", 0),
        new("cfg_summer__food_drain_multiplier_help", 0),
        new("cfg_summer__stamina_drain_multiplier_name", 0),
        new("cfg_summer__stamina_drain_multiplier_help", 0),
        new("cfg_summer__fireplace_drain_multiplier_name", 0),
        new("cfg_summer__fireplace_drain_multiplier_help", 0),
        new("cfg_summer__sap_collecting_speed_multiplier_name", 0),
        new("cfg_summer__sap_collecting_speed_multiplier_help", 0),
        new("cfg_summer__rested_buff_duration_multiplier_name", 0),
        new("cfg_summer__rested_buff_duration_multiplier_help", 0),
        new("cfg_summer__wind_intensity_multiplier_name", 0),
        new("cfg_summer__wind_intensity_multiplier_help", 0),
        new("cfg_summer__rain_protection_name", 0),
        new("cfg_summer__rain_protection_help", 0),
        new("cfg_calendar__days_in_fall_name", 0),
        new("cfg_calendar__days_in_fall_help", 0),
        new("cfg_fall__plants_growth_multiplier_name", 0),
        new("cfg_fall__plants_growth_multiplier_help", 0),
        new("cfg_fall__beehive_production_multiplier_name", 0),
        new("cfg_fall__beehive_production_multiplier_help", 0),
        new("cfg_fall__food_drain_multiplier_name", 0),
        new("cfg_fall__food_drain_multiplier_help", 0),
        new("cfg_fall__stamina_drain_multiplier_name", 0),
        new("cfg_fall__stamina_drain_multiplier_help", 0),
        new("cfg_fall__fireplace_drain_multiplier_name", 0),
        new("cfg_fall__fireplace_drain_multiplier_help", 0),
        new("cfg_fall__sap_collecting_speed_multiplier_name", 0),
        new("cfg_fall__sap_collecting_speed_multiplier_help", 0),
        new("cfg_fall__rested_buff_duration_multiplier_name", 0),
        new("cfg_fall__rested_buff_duration_multiplier_help", 0),
        new("cfg_fall__wind_intensity_multiplier_name", 0),
        new("cfg_fall__wind_intensity_multiplier_help", 0),
        new("cfg_fall__rain_protection_name", 0),
        new("cfg_fall__rain_protection_help", 0),
        new("cfg_calendar__days_in_winter_name", 0),
        new("cfg_calendar__days_in_winter_help", 0),
        new("cfg_winter__plants_growth_multiplier_name", 0),
        new("cfg_winter__plants_growth_multiplier_help", 0),
        new("cfg_winter__beehive_production_multiplier_name", 0),
        new("cfg_winter__beehive_production_multiplier_help", 0),
        new("cfg_winter__food_drain_multiplier_name", 0),
        new("cfg_winter__food_drain_multiplier_help", 0),
        new("cfg_winter__stamina_drain_multiplier_name", 0),
        new("cfg_winter__stamina_drain_multiplier_help", 0),
        new("cfg_winter__fireplace_drain_multiplier_name", 0),
        new("cfg_winter__fireplace_drain_multiplier_help", 0),
        new("cfg_winter__sap_collecting_speed_multiplier_name", 0),
        new("cfg_winter__sap_collecting_speed_multiplier_help", 0),
        new("cfg_winter__rested_buff_duration_multiplier_name", 0),
        new("cfg_winter__rested_buff_duration_multiplier_help", 0),
        new("cfg_winter__wind_intensity_multiplier_name", 0),
        new("cfg_winter__wind_intensity_multiplier_help", 0),
        new("cfg_winter__rain_protection_name", 0),
        new("cfg_winter__rain_protection_help", 0)
    ];
}
