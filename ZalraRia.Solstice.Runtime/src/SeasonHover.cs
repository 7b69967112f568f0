/*
 * Appends a season pace line to Plant and Beehive hover text when the current season slows or
 * pauses plant growth or honey production. Both postfixes pass through Append, which asks Line for
 * the text and adds it on its own line. Line returns no text when season data is unavailable, the
 * position is protected, or the pace is full.
 */
namespace ZalraRia.Solstice.Runtime;

using ZalraRia.Solstice.Effects;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Localization;
using HarmonyLib;
using UnityEngine;

internal static class SeasonHover
{
    /// <summary>
    /// Skips destroyed targets and empty lines; exceptions are logged by type name and leave the
    /// hover text unchanged.
    /// </summary>
    private static void Append(ref string result, Component target, bool plants)
    {
        try
        {
            if (!target)
            {
                return;
            }

            string line = Line(target.transform.position, plants);
            if (line.Length == 0)
            {
                return;
            }

            result = string.IsNullOrEmpty(result) ? line : result + "\n" + line;
        }
        catch (System.Exception exception)
        {
            SolsticeSeasons.LogWarning($"Season pace hover: {exception.GetType().Name}");
        }
    }

    private static string Line(Vector3 position, bool plants)
    {
        SeasonEffects effects = SolsticeSeasons.Effects;
        Calendar.Season? season = SolsticeSeasons.Current;
        if (effects is null || season is null || !SolsticeSeasons.View.Available)
        {
            return "";
        }

        // A potion's plant_frost_resistant / plant_heat_protected line already says why the plant is immune.
        if (SeasonProtection.IsProtected(position))
        {
            return "";
        }

        // The plants flag picks the growth multiplier, and otherwise the beehive production
        // multiplier.
        SeasonPaceKind kind = SeasonPace.Kind(plants ? effects.PlantsGrowthMultiplier : effects.BeehiveProductionMultiplier);
        if (kind == SeasonPaceKind.Full)
        {
            return "";
        }

        bool stopped = kind == SeasonPaceKind.Paused;
        bool seasonHeld = SolsticeSeasons.Held is not null;
        SeasonView view = SolsticeSeasons.View;
        // Gets both the held and the unheld wording, along with the season name and the days left
        // in the season.
        return SeasonPace.FormatHover(
            seasonHeld, SolsticeText.Text(SolsticeTextKeys.SeasonName(season.Value)),
            SeasonPace.DaysLeft(view.DayInSeason, view.DaysInSeason), SolsticeText.Text(stopped ? "pace_paused_held" : "pace_slowed_held"),
            SolsticeText.Text(stopped ? "pace_paused" : "pace_slowed"));
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    private static class PlantHover
    {
        /// <summary>
        /// Priority.Last runs this postfix after the others, so the pace line sits at the end of
        /// the hover text.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Plant __instance, ref string __result)
        {
            Append(ref __result, __instance, true);
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
    private static class BeehiveHover
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Beehive __instance, ref string __result)
        {
            Append(ref __result, __instance, false);
        }
    }
}
