/*
 * Keeps two status effects on the local player in step with the season each tick: the season
 * effect, whose stats come from SeasonStatTable and whose name, tooltip and icon follow the
 * current season and day, and the overheat warning, present only while ClimateRules.Overheating
 * holds. Templates are built once in memory and given to SEMan.AddStatusEffect, and the returned
 * live instances are remembered and checked by reference every tick, so an effect the game removed
 * is added again. Cached season, day and length values keep stats and text from being rewritten
 * each tick. ReleaseLive removes the live effects and clears that cache, and Shutdown also
 * destroys the templates.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Effects;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Localization;
using ZalraRia.Solstice.Visuals;
using UnityEngine;

namespace ZalraRia.Solstice.Runtime;

/// <summary>
/// The mod's two effects on the player: the season's own, and the overheat warning.
/// Each effect is an in-memory template handed to the player's <c>SEMan</c>, and is removed
/// the moment its condition stops holding.
/// </summary>
public static class SeasonStatus
{
    private const string SeasonKey  = "SolsticeSeason";
    private const string OverheatKey = "SolsticeOverheat";
    /// <summary>
    /// Templates are what gets passed to AddStatusEffect, and the live fields hold the instances
    /// SEMan returned, which are the ones actually edited.
    /// </summary>
    private static SolsticeSeasonStatus seasonTemplate;
    private static SE_Stats overheatTemplate;
    private static SolsticeSeasonStatus seasonLive;
    private static SE_Stats overheatLive;
    /// <summary>
    /// Season and instance last passed to Apply, so stats are reapplied only on a new instance or a
    /// season change.
    /// </summary>
    private static Season? cachedSeason;
    private static SolsticeSeasonStatus cachedEffect;
    /// <summary>
    /// Last text written to the live season effect, with -1 meaning nothing has been written yet.
    /// </summary>
    private static string cachedSeasonName = "";
    private static int cachedDay = -1;
    private static int cachedLength = -1;
    /// <summary>
    /// Parsed roster plus the settings text it came from, parsed again only when that text changes.
    /// </summary>
    private static WinterCrops coolingFoods;
    private static string coolingText = "";

    /// <summary>What the heat meter is drawn from (<see cref="HeatMeter"/>).</summary>
    public static float ShownHeat { get; private set; }

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        // While the player is missing or loading, only the meter is zeroed and any live effects
        // are left as they are.
        if (player == null || player.m_isLoading || player.m_nview == null || !player.m_nview.IsValid())
        {
            ShownHeat = 0f;
            return;
        }

        var seman = player.GetSEMan();
        if (seman == null) return;

        // Passed to both holds, so when false each one drops its effect.
        bool effects = SolsticeSeasons.Effects != null && SolsticeSeasons.Current != null
            && SolsticeSeasons.View.Available;
        HoldSeason(player, seman, effects);
        HoldOverheat(player, seman, effects);
    }

    public static void Shutdown()
    {
        // Live effects are removed before their templates are destroyed.
        ReleaseLive();
        if (seasonTemplate != null) UnityEngine.Object.Destroy(seasonTemplate);
        if (overheatTemplate != null) UnityEngine.Object.Destroy(overheatTemplate);
        seasonTemplate = null;
        overheatTemplate = null;
    }

    /// <summary>
    /// Strips the two effects off the local player and forgets the cached season state.
    /// </summary>
    public static void ReleaseLive()
    {
        var player = Player.m_localPlayer;
        var seman = player != null ? player.GetSEMan() : null;
        if (seman != null)
        {
            // Removal is by name hash, and the references are cleared even when no SEMan was
            // found.
            if (seasonLive != null) seman.RemoveStatusEffect(seasonLive.NameHash(), false);
            if (overheatLive != null) seman.RemoveStatusEffect(overheatLive.NameHash(), false);
        }

        seasonLive = null;
        overheatLive = null;
        cachedSeason = null;
        cachedEffect = null;
        cachedSeasonName = "";
        cachedDay = -1;
        cachedLength = -1;
        ShownHeat = 0f;
    }

    // ------------------------------------------------------------------ season hold

    private static void HoldSeason(Player player, SEMan seman, bool effects)
    {
        var season = SolsticeSeasons.Current;
        // On any failed condition the effect is dropped and the cache cleared, so the next time it
        // applies the stats are written again.
        if (!effects || season == null || !SolsticeSeasons.SeasonStatusEnabled
            || !ClimateRules.StatusApplies(true, player.InInterior(), AshOrDeep(player)))
        {
            Drop<SolsticeSeasonStatus>(seman, ref seasonLive);
            cachedSeason = null;
            cachedEffect = null;
            return;
        }

        var template = SeasonTemplate();
        // Worn compares by reference, so a first tick or an instance removed elsewhere both lead
        // to a fresh add.
        if (!Worn(seman, seasonLive))
        {
            seasonLive = seman.AddStatusEffect(template, false, 0, 0f, -1) as SolsticeSeasonStatus;
        }

        var effect = seasonLive;
        if (effect == null) return;

        // A fresh instance starts with template values, so Apply runs for it even when the season
        // is unchanged.
        bool held = ReferenceEquals(cachedEffect, effect);
        if (!held || cachedSeason != season)
        {
            Apply(effect, SeasonStatTable.Defaults(season.Value));
            cachedEffect = effect;
            cachedSeason = season;
        }

        var view = SolsticeSeasons.View;
        string key = SolsticeTextKeys.SeasonName(season.Value);
        string name = SolsticeText.Text(key);
        // Text and cached values are updated together, and only when SeasonRebuild.Text reports
        // that the name, day or length differs.
        if (SeasonRebuild.Text(held, name, cachedSeasonName, view.DayInSeason,
                cachedDay, view.DaysInSeason, cachedLength))
        {
            effect.m_name = name;
            effect.m_tooltip = SolsticeText.Format("status_season_tip",
                view.DayInSeason, view.DaysInSeason);
            cachedSeasonName = name;
            cachedDay = view.DayInSeason;
            cachedLength = view.DaysInSeason;
        }

        // Set back to 0 each tick, as the templates are built.
        effect.m_ttl = 0f;

        Sprite mark = SeasonMarks.For(season.Value);
        // Winter falls back to its fixed mark when the per-season lookup returns nothing.
        if (mark == null && season == Season.Winter)
        {
            mark = SeasonMarks.Mark(Season.Winter);
        }

        // A mod mark always wins and ends the method.
        if (mark != null)
        {
            effect.m_icon = mark;
            return;
        }

        // Only an empty icon or one of the mod's own marks is replaced by a borrowed one.
        if (effect.m_icon == null || SeasonMarks.Owns(effect.m_icon))
            effect.m_icon = Borrow("Rested", "Cold", "Freezing");
    }

    // ------------------------------------------------------------------ overheat hold

    private static void HoldOverheat(Player player, SEMan seman, bool effects)
    {
        var season = SolsticeSeasons.Current;
        var rule = season.HasValue ? SolsticeSeasons.EffectsOf(season.Value) : null;
        // Being indoors, sheltered or in cold or freezing weather counts as cool.
        bool cool = player.InInterior() || player.InShelter()
            || EnvMan.IsCold() || EnvMan.IsFreezing();
        int clothes = WarmClothes(player);
        bool coolingFood = Cooling(player);
        bool seasonOverheats = rule != null && rule.OverheatIn2WarmClothes;

        // The meter target is computed before the drop check, so it tracks conditions even when no
        // overheat effect is applied; its first argument combines the HeatMeter setting, the
        // effects flag and WarmOverheat.
        ShownHeat = HeatMeter.Target(
            Plugin.Settings != null && Plugin.Settings.Get<bool>(SolsticeSettings.Visuals.HeatMeter) && effects && SolsticeSeasons.WarmOverheat,
            seasonOverheats, cool, clothes, coolingFood);

        // Overheat applies only when effects are on, a season rule exists, WarmOverheat is set and
        // the overheating rule holds on the same inputs as the meter.
        if (!effects || rule == null || !SolsticeSeasons.WarmOverheat
            || !ClimateRules.Overheating(true, seasonOverheats, cool, clothes, coolingFood))
        {
            Drop<SE_Stats>(seman, ref overheatLive);
            return;
        }

        if (!Worn(seman, overheatLive))
        {
            overheatLive = seman.AddStatusEffect(OverheatTemplate(), false, 0, 0f, -1) as SE_Stats;
        }

        var effect = overheatLive;
        if (effect == null) return;

        // These values and texts are rewritten every tick without caching, so a language change
        // shows on the next tick.
        effect.m_staminaRegenMultiplier = ClimateRules.OverheatRegen;
        effect.m_eitrRegenMultiplier = ClimateRules.OverheatRegen;
        effect.m_name = SolsticeText.Text("status_overheat");
        effect.m_tooltip = SolsticeText.Text("status_overheat_tip");
        effect.m_ttl = 0f;
        // With no heat sprite the effect keeps whatever icon it already has.
        Sprite heat = SeasonMarks.Heat();
        if (heat != null) effect.m_icon = heat;
    }

    /// <summary>
    /// Copies every scalar field from the table onto the live effect.
    /// </summary>
    private static void Apply(SolsticeSeasonStatus effect, SeasonStatModifiers table)
    {
        effect.m_tickInterval = table.TickInterval;
        effect.m_healthPerTickMinHealthPercentage = table.HealthPerTickMinHealthPercentage;
        effect.m_healthPerTick = table.HealthPerTick;

        effect.m_runStaminaDrainModifier = table.RunStaminaDrainModifier;
        effect.m_jumpStaminaUseModifier = table.JumpStaminaUseModifier;
        effect.m_attackStaminaUseModifier = table.AttackStaminaUseModifier;
        effect.m_blockStaminaUseModifier = table.BlockStaminaUseModifier;
        effect.m_blockStaminaUseFlatValue = table.BlockStaminaUseFlatValue;
        effect.m_dodgeStaminaUseModifier = table.DodgeStaminaUseModifier;
        effect.m_swimStaminaUseModifier = table.SwimStaminaUseModifier;
        effect.m_homeItemStaminaUseModifier = table.HomeItemStaminaUseModifier;
        effect.m_sneakStaminaUseModifier = table.SneakStaminaUseModifier;
        effect.m_runStaminaUseModifier = table.RunStaminaUseModifier;
        effect.m_healthRegenMultiplier = table.HealthRegenMultiplier;
        effect.m_staminaRegenMultiplier = table.StaminaRegenMultiplier;
        effect.m_eitrRegenMultiplier = table.EitrRegenMultiplier;
        effect.m_noiseModifier = table.NoiseModifier;
        effect.m_stealthModifier = table.StealthModifier;
        effect.m_addMaxCarryWeight = table.AddMaxCarryWeight;
        effect.m_speedModifier = table.SpeedModifier;
        effect.m_swimSpeedModifier = table.SwimSpeedModifier;
        effect.m_maxMaxFallSpeed = table.MaxMaxFallSpeed;
        effect.m_fallDamageModifier = table.FallDamageModifier;
        effect.m_adrenalineModifier = table.AdrenalineModifier;
        effect.m_staggerModifier = table.StaggerModifier;
        effect.m_timedBlockBonus = table.TimedBlockBonus;

        // A new list replaces the old one, and entries whose key or value is not a HitData enum
        // name are skipped, so "Frost" with "Resistant" is added but a misspelt type is not.
        effect.m_mods = new List<HitData.DamageModPair>();
        foreach (var entry in table.DamageModifiers)
        {
            if (!Enum.TryParse<HitData.DamageType>(entry.Key, out var type)) continue;
            if (!Enum.TryParse<HitData.DamageModifier>(entry.Value, out var mod)) continue;
            effect.m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = mod });
        }

        // Both maps are emptied first so skills from the previous season do not linger; a repeated
        // skill key keeps its last value.
        effect.Raise.Clear();
        effect.Levels.Clear();
        foreach (var skill in table.RaiseSkills)
        {
            if (Enum.TryParse<Skills.SkillType>(skill.Key, out var key))
                effect.Raise[key] = skill.Value;
        }

        foreach (var level in table.SkillLevels)
        {
            if (Enum.TryParse<Skills.SkillType>(level.Key, out var key))
                effect.Levels[key] = level.Value;
        }
    }

    // ------------------------------------------------------------------ the rule's inputs

    private static bool AshOrDeep(Player player)
    {
        var biome = player.GetCurrentBiome();
        // These two biomes are one of the inputs StatusApplies uses to decide whether the season
        // effect applies.
        return biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth;
    }

    /// <summary>
    /// How many equipped items resist frost, each counted once.
    /// </summary>
    private static int WarmClothes(Player player)
    {
        var inventory = player.GetInventory();
        var items = inventory?.m_inventory;
        if (items == null) return 0;

        int count = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item == null || !item.m_equipped) continue;
            var shared = item?.m_shared;
            var pairs = shared?.m_damageModifiers;
            if (pairs == null) continue;
            // After the first warm frost pair the loop breaks, so an item counts at most once; two
            // equipped items with Frost Resistant give 2.
            foreach (var pair in pairs)
            {
                if (pair.m_type != HitData.DamageType.Frost) continue;
                if (!Warm(pair.m_modifier)) continue;
                count++;
                break;
            }
        }

        return count;
    }

    /// <summary>
    /// Any resistant level up to Immune counts as warm, and every other modifier does not.
    /// </summary>
    private static bool Warm(HitData.DamageModifier modifier) => modifier switch
    {
        HitData.DamageModifier.SlightlyResistant => true,
        HitData.DamageModifier.Resistant => true,
        HitData.DamageModifier.VeryResistant => true,
        HitData.DamageModifier.Immune => true,
        _ => false,
    };

    /// <summary>True when a food the player has eaten is on the configured cooling roster.</summary>
    private static bool Cooling(Player player)
    {
        if (player.m_foods == null) return false;
        string text = SolsticeSeasons.CoolingFoods ?? "";
        // A null setting is treated as empty text; the parse runs on first use and again whenever
        // the text differs ordinally.
        if (coolingFoods == null || !string.Equals(text, coolingText, StringComparison.Ordinal))
        {
            coolingText = text;
            coolingFoods = WinterCrops.Parse(text);
        }

        foreach (var food in player.m_foods)
        {
            var item = food?.m_item;
            if (item == null) continue;
            // Both the item's shared name and its drop prefab name are tried, and the first food
            // that matches ends the search.
            if (coolingFoods.Survives(false, new[] { item.m_shared?.m_name,
                item.m_dropPrefab != null ? item.m_dropPrefab.name : null })) return true;
        }

        return false;
    }

    // ------------------------------------------------------------------ templates

    /// <summary>
    /// The season effect, built in memory rather than cloned from an authored prefab.
    /// </summary>
    private static SolsticeSeasonStatus SeasonTemplate()
    {
        if (seasonTemplate == null)
        {
            // Created only once and kept until Shutdown destroys it; DontUnloadUnusedAsset keeps
            // Unity's unused-asset cleanup from removing it.
            seasonTemplate = ScriptableObject.CreateInstance<SolsticeSeasonStatus>();
            seasonTemplate.name = SeasonKey;
            seasonTemplate.m_name = SeasonKey;
            seasonTemplate.m_ttl = 0f;
            seasonTemplate.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        return seasonTemplate;
    }

    /// <summary>The overheat effect, built the same way as a plain <see cref="SE_Stats"/>.</summary>
    private static SE_Stats OverheatTemplate()
    {
        if (overheatTemplate == null)
        {
            overheatTemplate = ScriptableObject.CreateInstance<SE_Stats>();
            overheatTemplate.name = OverheatKey;
            overheatTemplate.m_name = OverheatKey;
            overheatTemplate.m_staminaRegenMultiplier = ClimateRules.OverheatRegen;
            overheatTemplate.m_eitrRegenMultiplier = ClimateRules.OverheatRegen;
            overheatTemplate.m_ttl = 0f;
            overheatTemplate.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        return overheatTemplate;
    }

    /// <summary>The icon of the first named game status effect that has one, or <c>null</c>.</summary>
    private static Sprite Borrow(params string[] names)
    {
        var db = ObjectDB.instance;
        if (db == null) return null;
        foreach (string name in names)
        {
            // Names are looked up by stable hash in the given order, and one without an icon is
            // skipped.
            var existing = db.GetStatusEffect(name.GetStableHashCode());
            if (existing != null && existing.m_icon != null) return existing.m_icon;
        }

        return null;
    }

    // ------------------------------------------------------------------ live list maintenance

    private static bool Worn(SEMan seman, StatusEffect effect)
    {
        if (effect == null) return false;
        var effects = seman.GetStatusEffects();
        if (effects == null) return false;
        for (int i = 0; i < effects.Count; i++)
        {
            // Reference equality, so another effect with the same name does not count as worn.
            if (ReferenceEquals(effects[i], effect)) return true;
        }

        return false;
    }

    private static void Drop<T>(SEMan seman, ref T live) where T : StatusEffect
    {
        // A no-op when nothing is live; clearing the reference makes the next hold add a new
        // instance.
        if (live == null) return;
        seman.RemoveStatusEffect(live.NameHash(), false);
        live = null;
    }
}
