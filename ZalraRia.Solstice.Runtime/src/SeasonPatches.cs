using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Effects;
using UnityEngine;
namespace ZalraRia.Solstice.Runtime;

/// <summary>
/// Runs the effects: hooks that scale crop growth, hives, sap, fuel, food, stamina, rest, wind and wear by the current season.
/// </summary>
public static class SeasonPatches
{
    /// <summary>The current season's effects, or null when no season runs.</summary>
    private static SeasonEffects Now => SolsticeSeasons.Effects;

    /// <summary>
    /// Both indoors and under a roof count as sheltered from player drain.
    /// </summary>
    private static bool Sheltered(Player player) => player.InInterior() || player.InShelter();

    /// <summary>Converts what passed into the in-game time the effect has to give up, against what each phase scales it by this morning.</summary>
    private static double ScaleElapsed(double elapsed, Func<SeasonEffects, float> rate)
    {
        // Without a season or the game clock, the span passes through unscaled.
        if (Now == null || ZNet.instance == null || EnvMan.instance == null) return elapsed;
        // While a season is held, the held season and its day replace the clock's own. Negative
        // rates are clamped to 0, and a season with no effects scales by 1.
        if (SolsticeSeasons.Clock is { } clock)
            return SeasonTime.ScaleAt(elapsed, ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec, clock.Calendar, season =>
                SolsticeSeasons.EffectsOf(season) is { } effects ? Math.Max(0f, rate(effects)) : 1f, SolsticeSeasons.Held ?? clock.Season, SolsticeSeasons.Held.HasValue ? SolsticeSeasons.View.DayInSeason : clock.DayInSeason);
        return SeasonTime.Scale(elapsed, ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec, SolsticeSeasons.Calendar,
            season => SolsticeSeasons.EffectsOf(season) is { } effects ? Math.Max(0f, rate(effects)) : 1f);
    }

    // Plant growth: the age the game reads is scaled by the seasons' growth multipliers, except at protected places.
    [HarmonyPatch(typeof(Plant), nameof(Plant.TimeSincePlanted))]
    private static class PlantTimeSincePlanted
    {
        private static void Postfix(Plant __instance, ref double __result)
        {
            // Protected plants keep the game's own age.
            if (Now == null || ZNet.instance == null || EnvMan.instance == null || SeasonProtection.IsProtected(__instance.transform.position)) return;
            __result = ScaleElapsed(__result, effects => effects.PlantsGrowthMultiplier);
        }
    }

    // Cold seasons: the health check sees the adjusted age, and a healthy plant that is too cold for the season is marked as such.
    [HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
    private static class PlantCold
    {
        private static void Prefix(Plant __instance, ref double timeSincePlanted, out bool __state)
        {
            // The state tells the postfix to skip the same cases the prefix skipped.
            __state = Now == null || SeasonProtection.IsProtected(__instance.transform.position);
            if (__state) return;
            timeSincePlanted = ColdPlants.AdjustedAge(timeSincePlanted, SolsticeSeasons.Current ?? default, Now.PlantsGrowthMultiplier);
        }
        private static void Postfix(Plant __instance, bool __state)
        {
            SeasonEffects effects = Now;
            if (__state || effects == null || SolsticeSeasons.Current == null) return;
            string[] grown = __instance.m_grownPrefabs == null ? Array.Empty<string>() : __instance.m_grownPrefabs.Where(g => g != null).Select(g => g.name).ToArray();
            // Only a plant the game still sees as healthy can be marked too cold. Hardy crops or
            // heat may keep it healthy.
            if (ColdPlants.IsTooCold(__instance.m_status == Plant.Status.Healthy, SolsticeSeasons.Current.Value, effects.PlantsGrowthMultiplier, SolsticeSeasons.HardyCrops.Survives(__instance.m_tolerateCold, grown), SeasonProtection.ProtectedWithHeat(__instance.transform.position))) __instance.m_status = Plant.Status.TooCold;
        }
    }

    // Beehive: the elapsed time the hive reads is scaled, so honey builds up at the season's rate.
    [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetTimeSinceLastUpdate))]
    private static class BeehiveTime
    {
        private static void Postfix(Beehive __instance, ref float __result)
        {
            if (Now != null && !SeasonProtection.IsProtected(__instance.transform.position))
                __result = (float)ScaleElapsed(__result, effects => effects.BeehiveProductionMultiplier);
        }
    }

    // Fire fuel: adjusting the returned span changes exactly the drained amount.
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetTimeSinceLastUpdate))]
    private static class FireplaceTime
    {
        private static void Postfix(Fireplace __instance, ref double __result)
        {
            if (Now != null && !SeasonProtection.IsProtected(__instance.transform.position))
                __result = ScaleElapsed(__result, effects => effects.FireplaceDrainMultiplier);
        }
    }

    // Sap collecting: the returned span is what the collector fills by, so scaling it scales the collecting speed.
    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.GetTimeSinceLastUpdate))]
    private static class SapTime
    {
        private static void Postfix(SapCollector __instance, ref float __result)
        {
            if (Now != null && !SeasonProtection.IsProtected(__instance.transform.position))
                __result = (float)ScaleElapsed(__result, effects => effects.SapCollectingSpeedMultiplier);
        }
    }

    // Cooking stations: UpdateFuel burns fuel by dt, so scaling dt scales the drain.
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateFuel))]
    private static class CookingStationFuel
    {
        private static void Prefix(CookingStation __instance, ref float dt)
        {
            if (Now != null && !SeasonProtection.IsProtected(__instance.transform.position))
                dt *= Math.Max(0f, Now.FireplaceDrainMultiplier);
        }
    }

    // Food drain: outside, each food's time on every food step changes by one minus the season's multiplier.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    private static class FoodDrain
    {
        private static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            SeasonEffects effects = Now;
            // Skipped at a multiplier of 1, where nothing would change.
            if (effects == null || __instance == null || Math.Abs(effects.FoodDrainMultiplier - 1f) < 0.000001f) return;
            if (Sheltered(__instance)) return;
            float minutes = dt * Game.m_foodRate + __instance.m_foodUpdateTimer;
            // Acts only on frames where the game's food step runs: a full minute has built up, or
            // an update is forced.
            if (!(minutes >= 1f || forceUpdate)) return;
            // Adds one minus the multiplier to each food's time per step. At 1.5, each food loses
            // an extra 0.5; at 0.5, it gains back 0.5.
            foreach (var food in __instance.m_foods) food.m_time += 1f - Math.Max(0f, effects.FoodDrainMultiplier);
        }
    }

    // Stamina drain: each use outside is scaled by the season's multiplier.
    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    private static class StaminaDrain
    {
        private static void Prefix(Player __instance, ref float v)
        {
            SeasonEffects effects = Now;
            if (effects == null || __instance == null || Sheltered(__instance)) return;
            // Negative multipliers are clamped to 0, so stamina use never refills stamina.
            v *= Math.Max(0f, effects.StaminaDrainMultiplier);
        }
    }

    // Rested-buff duration: scaling its authored durations while the game sets the buff's time makes the rest last longer or shorter.
    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
    private static class RestedDuration
    {
        private static void Prefix(SE_Rested __instance, out (float baseTtl, float perComfort)? __state)
        {
            __state = null;
            SeasonEffects effects = Now;
            // Nothing is saved when the multiplier is 1. A null state then tells the finalizer to
            // leave the fields as they are.
            if (effects == null || Math.Abs(effects.RestedBuffDurationMultiplier - 1f) < 0.000001f) return;
            __state = (__instance.m_baseTTL, __instance.m_TTLPerComfortLevel);
            __instance.m_baseTTL *= effects.RestedBuffDurationMultiplier;
            __instance.m_TTLPerComfortLevel *= effects.RestedBuffDurationMultiplier;
        }
        /// <summary>
        /// A finalizer runs even if UpdateTTL throws, so the authored durations are always put back
        /// and never compound.
        /// </summary>
        private static void Finalizer(SE_Rested __instance, (float baseTtl, float perComfort)? __state)
        {
            if (__state is not { } saved) return;
            __instance.m_baseTTL = saved.baseTtl;
            __instance.m_TTLPerComfortLevel = saved.perComfort;
        }
    }

    // Wind: the force and the intensity the game reads are scaled by the season's multiplier.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetWindForce))]
    private static class WindForce
    {
        private static void Postfix(ref Vector3 __result)
        {
            // Both hooks scale by the same multiplier, so the wind's force and intensity stay in
            // step.
            if (Now != null) __result *= Now.WindIntensityMultiplier;
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetWindIntensity))]
    private static class WindIntensity
    {
        private static void Postfix(ref float __result)
        {
            if (Now != null) __result *= Now.WindIntensityMultiplier;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    private static class RainProtection
    {
        private static void Prefix(WearNTear __instance, out bool? __state)
        {
            __state = null;
            // Applies only with the season's rain rule, a valid view, and an unprotected place.
            if (Now == null || !Now.RainProtection || __instance.m_nview == null || !__instance.m_nview.IsValid() || SeasonProtection.IsProtected(__instance.transform.position)) return;
            // The original flag is kept so the finalizer can restore it after the wear update,
            // even if the update throws.
            __state = __instance.m_noRoofWear;
            __instance.m_noRoofWear = false;
        }
        private static void Finalizer(WearNTear __instance, bool? __state)
        {
            if (__state is { } noRoofWear) __instance.m_noRoofWear = noRoofWear;
        }
    }
}
