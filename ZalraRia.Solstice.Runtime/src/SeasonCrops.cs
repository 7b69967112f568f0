/*
 * Keeps controlled crops' winter state in their networked ZDO fields: a freeze countdown, a
 * survived-winter stamp and a stored harvest plan. Harmony patches on Pickable attach a CropWatch
 * to each controlled crop on Awake, and the watch calls Check once a second; UpdateRespawn also
 * calls Check. Check passes the stored countdown through a per-crop CropFreezeTimer, asks
 * TryDecide for a CropWinter decision, and lets only the ZDO owner write the result through Apply.
 * Perish harvests the crop from a drop plan stored before any drop, so an interrupted harvest
 * resumes. Shutdown destroys every watch and discards all timer state.
 */
namespace ZalraRia.Solstice.Runtime;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Effects;
using ZalraRia.Solstice.Integration;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

public static class SeasonCrops
{
    /// <summary>
    /// Keys are hashed from fixed strings, so every peer reads and writes the same ZDO fields.
    /// </summary>
    private static readonly int FreezeKey = "solstice_freeze".GetStableHashCode();
    /// <summary>
    /// Holds the remaining freeze in milliseconds plus one, with 0 meaning not freezing: a 30 s
    /// window is stored as 30001, which TryDecide reads back as (30001 - 1) / 1000 = 30.0 s.
    /// </summary>
    private static readonly int RealFreezeKey = "solstice_freeze_remaining".GetStableHashCode();
    /// <summary>
    /// The window, in milliseconds, that the remainder was counted against; Check compares it with
    /// the configured window to slide the remainder.
    /// </summary>
    private static readonly int WindowKey = "solstice_freeze_window".GetStableHashCode();
    /// <summary>
    /// The world day that Apply stamped when the crop survived, read back by
    /// CropWinter.SurvivedWinter against the anchor day and winter length.
    /// </summary>
    private static readonly int SurvivedKey = "solstice_survived".GetStableHashCode();
    /// <summary>
    /// Index of the next planned drop, so a harvest can resume after the last finished drop.
    /// </summary>
    private static readonly int HarvestProgressKey = "solstice_harvest_progress".GetStableHashCode();
    /// <summary>
    /// The encoded drop plan from Encode; an empty string means no plan has been made yet.
    /// </summary>
    private static readonly int HarvestPlanKey = "solstice_harvest_plan".GetStableHashCode();
    /// <summary>
    /// Weakly keyed, so a timer goes away with its crop; it is not readonly because Shutdown swaps
    /// in an empty table.
    /// </summary>
    private static ConditionalWeakTable<Pickable, CropFreezeTimer> timers = new();
    /// <summary>
    /// Holds every watch added by the Awake patch; CropWatch.OnDestroy removes its own entry.
    /// </summary>
    private static readonly HashSet<CropWatch> watches = [];

    public static void Shutdown()
    {
        // Destroyed watches fail the Unity bool check and are skipped. Object.Destroy is deferred,
        // so the removals from OnDestroy run after this loop, and Clear empties the set right
        // away.
        foreach (CropWatch watch in watches)
        {
            if (!watch)
            {
                continue;
            }

            watch.CancelInvoke();
            UnityEngine.Object.Destroy(watch);
        }

        watches.Clear();
        timers = new ConditionalWeakTable<Pickable, CropFreezeTimer>();
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
    private static class Awake
    {
        /// <summary>
        /// Attaches only one watch per crop, and only to crops with a valid view that pass
        /// Controlled. The random first delay of 1 to 5 s staggers crops loaded together; each
        /// watch then checks once a second.
        /// </summary>
        private static void Postfix(Pickable __instance)
        {
            try
            {
                ZNetView view = __instance.m_nview;
                if (view == null || !view.IsValid() || !Controlled(NameOf(__instance)))
                {
                    return;
                }

                if (__instance.GetComponent<CropWatch>() == null)
                {
                    CropWatch watch = __instance.gameObject.AddComponent<CropWatch>();
                    watch.Crop = __instance;
                    SeasonCrops.watches.Add(watch);
                    watch.InvokeRepeating("Check", Random.Range(1F, 5F), 1F);
                }
            }
            catch (Exception exception)
            {
                SolsticeSeasons.LogWarning($"Crop watch: {exception.GetType().Name}");
            }
        }
    }
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
    private static class Respawn
    {
        /// <summary>
        /// Runs Check first, so the decision uses current state. A Harmony prefix that returns
        /// false skips the game's UpdateRespawn, which happens here for BeginFreeze, StayFreezing,
        /// Survive and Perish. Any other outcome, a failed TryDecide, or an exception lets the
        /// game's respawn run.
        /// </summary>
        private static bool Prefix(Pickable __instance)
        {
            try
            {
                Check(__instance);
                return !TryDecide(__instance, out CropWinterDecision decision, out ZNetView _, out bool _) ||
                    (decision.Action != CropWinterAction.BeginFreeze && decision.Action != CropWinterAction.StayFreezing &&
                    decision.Action != CropWinterAction.Survive && decision.Action != CropWinterAction.Perish);
            }
            catch (Exception exception)
            {
                SolsticeSeasons.LogWarning($"Crop winter: {exception.GetType().Name}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_SetPicked))]
    private static class Picked
    {
        /// <summary>
        /// After any picked RPC, the owner drops the stored plan and progress, so the next Perish
        /// builds a fresh plan.
        /// </summary>
        private static void Postfix(Pickable __instance)
        {
            try
            {
                ZNetView view = __instance.m_nview;
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    ClearHarvest(view.GetZDO());
                }
            }
            catch (Exception exception)
            {
                SolsticeSeasons.LogWarning($"Crop harvest state: {exception.GetType().Name}");
            }
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    private static class Hover
    {
        /// <summary>
        /// Adds the winter line under the existing text on its own line. The text is left as it is
        /// when there is no decision or the line is empty.
        /// </summary>
        private static void Postfix(Pickable __instance, ref string __result)
        {
            try
            {
                if (!TryDecide(__instance, out CropWinterDecision decision, out ZNetView? _, out bool _))
                {
                    return;
                }

                string line = Line(decision);
                if (line.Length == 0)
                {
                    return;
                }

                __result = string.IsNullOrEmpty(__result) ? line : __result + "\n" + line;
            }
            catch (Exception exception)
            {
                SolsticeSeasons.LogWarning($"Crop hover: {exception.GetType().Name}");
            }
        }
    }

    public sealed class CropWatch : MonoBehaviour
    {
        /// <summary>
        /// Set by the Awake patch right after AddComponent.
        /// </summary>
        public Pickable Crop = null!;

        /// <summary>
        /// InvokeRepeating reaches this method by its name string, so renaming it stops the checks.
        /// The guard covers a crop destroyed before its watch.
        /// </summary>
        public void Check()
        {
            if (Crop)
            {
                SeasonCrops.Check(Crop);
            }
        }

        private void OnDestroy()
        {
            watches.Remove(this);
        }
    }

    /// <summary>
    /// Every peer advances the timer, but only the owner writes ZDO fields. Any exception is logged
    /// by type name, and the crop is checked again on the next tick.
    /// </summary>
    private static void Check(Pickable crop)
    {
        try
        {
            ZNetView view = crop.m_nview;
            if (view == null || !view.IsValid() || view.GetZDO() is null)
            {
                return;
            }

            CropFreezeTimer timer = timers.GetOrCreateValue(crop);
            ZDO zdo = view.GetZDO()!;
            long remaining = zdo.GetLong(RealFreezeKey, 0L);
            bool owner = view.IsOwner();
            bool enabled = SolsticeSeasons.Effects is not null && Controlled(NameOf(crop));

            // A frozen crop follows a changed configured window: the unmelted remainder slides by the same number of
            // milliseconds (a shorter window caps it).
            if (owner && enabled && remaining > 0L)
            {
                long window = FreezeMilliseconds();
                long recorded = zdo.GetLong(WindowKey, window);
                if (recorded != window)
                {
                    // With 60000 ms recorded, a new 30000 ms window and 45001 remaining, the
                    // result is 45001 + 30000 - 60000 = 15001. The clamp keeps the value between 1
                    // and window + 1, so the crop stays freezing and never exceeds a full window.
                    remaining = Math.Max(1L, Math.Min(window + 1L, remaining + window - recorded));
                    zdo.Set(RealFreezeKey, remaining);
                    zdo.Set(WindowKey, window);
                }
            }

            double now = Time.realtimeSinceStartupAsDouble;
            // The timer is active only for an owner with effects and crop control enabled; only
            // the owner writes the advanced value back.
            long current = timer.Advance(remaining, owner && enabled, now);
            if (owner && remaining != current)
            {
                zdo.Set(RealFreezeKey, current);
            }

            if (TryDecide(crop, out CropWinterDecision decision, out ZNetView? _, out bool _) && owner)
            {
                Apply(crop, view, decision);
            }

            // Feeds the value left after Apply back to the timer, so a freeze that Apply began or
            // cleared reaches it in this same tick.
            timer.Advance(zdo.GetLong(RealFreezeKey, 0L), owner && enabled, now);
        }
        catch (Exception exception)
        {
            SolsticeSeasons.LogWarning($"Crop winter: {exception.GetType().Name}");
        }
    }

    private static bool TryDecide(Pickable pickable, out CropWinterDecision decision, out ZNetView? view, out bool owner)
    {
        // Outputs are set before the early returns, so callers always get a default decision,
        // false ownership and the crop's view.
        decision = default;
        owner = false;
        view = pickable.m_nview;
        SeasonClock? clock = SolsticeSeasons.Clock;
        SeasonEffects? effects = SolsticeSeasons.Effects;
        if (!clock.HasValue || effects is null || view == null || !view.IsValid() || view.GetZDO() is null)
        {
            return false;
        }

        if (!Controlled(NameOf(pickable)))
        {
            return false;
        }

        owner = view.IsOwner();
        ZDO zdo = view.GetZDO()!;
        long remaining = zdo.GetLong(RealFreezeKey, 0L);
        bool survived = CropWinter.SurvivedWinter(zdo.GetInt(SurvivedKey, 0), clock.Value.AnchorDay, clock.Value.DaysIn(Season.Winter));
        // Removes the one-millisecond offset that marks a freeze; a remainder of 0 gives 0 s.
        double freezeSeconds = remaining > 0L ? (remaining - 1L) / 1000.0 : 0.0;

        Plant? plant = pickable.GetComponent<Plant>();
        // A crop counts as hardy when its Plant tolerates cold or its prefab name is on the hardy
        // list.
        bool hardyPlant = SolsticeSeasons.HardyCrops.Survives(plant != null && plant.m_tolerateCold, new[] { NameOf(pickable) });
        // Winter counts as held only while plant growth is fully stopped.
        bool heldWinter = SolsticeSeasons.Current == Season.Winter && effects.PlantsGrowthMultiplier <= 0F;
        // The roll is seeded from the ZDO identity and the world day.
        decision = CropWinter.Decide(
            SolsticeSeasons.CropsPerish, heldWinter, pickable.CanBePicked(), pickable.m_picked,
            true, SeasonProtection.IsProtected(pickable.transform.position), hardyPlant, SeasonProtection.ProtectedWithHeat(pickable.transform.position),
            survived, SolsticeSeasons.View.DayInSeason, SolsticeSeasons.PerishFromDay, SolsticeSeasons.FreezeSeconds, SolsticeSeasons.HarvestChance,
            remaining > 0L, freezeSeconds, CropWinter.Roll(IdOf(zdo), clock.Value.WorldDay));
        return true;
    }

    private static void Apply(Pickable pickable, ZNetView view, CropWinterDecision decision)
    {
        ZDO zdo = view.GetZDO()!;
        SeasonClock? clock = SolsticeSeasons.Clock;
        // Actions without a case here, such as StayFreezing, write nothing.
        switch (decision.Action)
        {
            case CropWinterAction.BeginFreeze:
                // A crop still counting down keeps its time rather than recounting from zero.
                if (zdo.GetLong(RealFreezeKey, 0L) == 0L)
                {
                    // The window is 30000 ms for a 30 s freeze, so a fresh countdown is stored as
                    // 30001.
                    zdo.Set(RealFreezeKey, FreezeMilliseconds() + 1L);
                }

                // Stamped with the configured window; the legacy freeze count is cleared.
                zdo.Set(WindowKey, FreezeMilliseconds());
                zdo.Set(FreezeKey, 0L);
                break;
            case CropWinterAction.ClearFreeze:
                // These writes are skipped when the field is already zero.
                if (zdo.GetLong(RealFreezeKey, 0L) != 0L)
                {
                    zdo.Set(RealFreezeKey, 0L);
                }

                if (zdo.GetLong(FreezeKey, 0L) != 0L)
                {
                    zdo.Set(FreezeKey, 0L);
                }

                break;
            case CropWinterAction.Survive:
                // Without a clock, no survival day is stamped, but the freeze is still cleared.
                if (clock.HasValue)
                {
                    zdo.Set(SurvivedKey, clock.Value.WorldDay);
                }

                zdo.Set(RealFreezeKey, 0L);
                zdo.Set(FreezeKey, 0L);
                break;
            case CropWinterAction.Perish:
                Harvest(pickable, view);
                zdo.Set(RealFreezeKey, 0L);
                zdo.Set(FreezeKey, 0L);
                break;
        }
    }

    // Drops the crop's planned items, resuming at the stored progress, then marks it picked. A failing drop is skipped,
    // so the crop still ends fully harvested.
    private static void Harvest(Pickable pickable, ZNetView view)
    {
        // Only the owner of an unpicked crop that has an item prefab harvests.
        if (!view.IsOwner() || pickable.m_picked || pickable.m_itemPrefab == null)
        {
            return;
        }

        ZDO zdo = view.GetZDO()!;
        string stored = zdo.GetString(HarvestPlanKey, "");
        List<(GameObject Prefab, int Count)> drops;
        // The plan is stored before any drop, so a later call drops the same items. If Plan
        // throws, nothing is stored and the next check tries again.
        if (stored.Length == 0)
        {
            drops = Plan(pickable);
            zdo.Set(HarvestPlanKey, Encode(drops));
        }
        else
        {
            drops = Decode(stored);
        }

        // The start index is clamped to between 0 and the plan's length: a plan of 5 drops with
        // progress 3 resumes at index 3.
        for (int index = Math.Max(0, Math.Min(drops.Count, zdo.GetInt(HarvestProgressKey, 0))); index < drops.Count; index++)
        {
            try
            {
                pickable.Drop(drops[index].Prefab, index, drops[index].Count);
            }
            catch (Exception exception)
            {
                zdo.Set(HarvestProgressKey, index + 1, false);
                SolsticeSeasons.LogWarning($"Crop harvest drop: {exception.GetType().Name}");
                continue;
            }

            // Progress is written after every index, failed or not, so no drop runs twice.
            zdo.Set(HarvestProgressKey, index + 1, false);
        }

        // The picked RPC also clears the harvest state through the Picked patch.
        view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        // Marks the crop picked locally and clears the plan without waiting for the RPC.
        pickable.m_picked = true;
        ClearHarvest(zdo);
    }

    private static List<(GameObject Prefab, int Count)> Plan(Pickable pickable)
    {
        // Unscaled crops drop m_amount; otherwise the scaled amount applies, but never less than
        // m_minAmountScaled.
        int amount = pickable.m_dontScale ? pickable.m_amount : Math.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
        List<(GameObject, int)> drops = [];
        // Each main item becomes its own entry with a count of 1, so the resume index moves one
        // item at a time.
        for (int index = 0; index < amount; index++)
        {
            drops.Add((pickable.m_itemPrefab, 1));
        }

        if (!pickable.m_extraDrops.IsEmpty())
        {
            List<ItemDrop.ItemData> extra = pickable.m_extraDrops.GetDropListItems();
            foreach (ItemDrop.ItemData drop in extra)
            {
                if (drop.m_dropPrefab == null)
                {
                    throw new InvalidOperationException("A winter crop drop prefab is missing.");
                }

                // Extra drops keep their rolled stack as one entry; a missing prefab throws, and
                // the plan is not stored.
                drops.Add((drop.m_dropPrefab, drop.m_stack));
            }
        }

        return drops;
    }

    private static string Encode(List<(GameObject Prefab, int Count)> drops)
    {
        // The format is "1" followed by one "|<base64 name>:<count>" per drop; an empty plan
        // encodes as "1".
        StringBuilder text = new("1");
        foreach ((GameObject prefab, int count) in drops)
        {
            string name = prefab != null ? prefab.name : "";
            if (name.Length == 0 || count <= 0)
            {
                throw new InvalidOperationException("A winter crop drop plan is invalid.");
            }

            // Base64 keeps any '|' or ':' in a prefab name from breaking Decode's split.
            text.Append('|').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(name))).Append(':').Append(count.ToString(CultureInfo.InvariantCulture));
        }

        return text.ToString();
    }

    private static List<(GameObject Prefab, int Count)> Decode(string text)
    {
        string[] parts = text.Split('|');
        // The leading "1" is the only accepted format marker.
        if (parts.Length == 0 || parts[0] != "1")
        {
            throw new InvalidOperationException("A winter crop drop plan is invalid.");
        }

        List<(GameObject, int)> drops = [];
        for (int index = 1; index < parts.Length; index++)
        {
            int split = parts[index].LastIndexOf(':');
            // NumberStyles.None accepts digits only, so signs and spaces fail; a count of zero
            // also fails.
            if (split <= 0 || !int.TryParse(parts[index][(split + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count <= 0)
            {
                throw new InvalidOperationException("A winter crop drop plan is invalid.");
            }

            string prefabName;
            try
            {
                prefabName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[index][..split]));
            }
            catch (FormatException)
            {
                throw new InvalidOperationException("A winter crop drop plan is invalid.");
            }

            // Names are resolved through ZNetScene; a name with no prefab, or no scene, makes the
            // whole plan fail.
            GameObject? prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                throw new InvalidOperationException("A winter crop drop prefab is missing.");
            }

            drops.Add((prefab, count));
        }

        return drops;
    }

    private static void ClearHarvest(ZDO zdo)
    {
        // Resets progress to 0 and the plan to empty, which Harvest reads as "plan anew".
        zdo.Set(HarvestProgressKey, 0, false);
        zdo.Set(HarvestPlanKey, "");
    }

    private static string Line(CropWinterDecision decision)
    {
        // Only the Freezing line carries a number, the hover seconds; any unmapped kind gives an
        // empty line, which the Hover patch skips.
        return decision.Hover switch
        {
            CropHover.FrostResistant => SolsticeText.Text("plant_frost_resistant"),
            CropHover.HeatProtected => SolsticeText.Text("plant_heat_protected"),
            CropHover.Survived => SolsticeText.Text("plant_survived_winter"),
            CropHover.Freezing => SolsticeText.Format("plant_freezing", decision.HoverSeconds),
            CropHover.WillPerish => SolsticeText.Text("plant_will_perish"),
            CropHover.Exposed => SolsticeText.Text("plant_exposed"),
            _ => "",
        };
    }

    private static bool Controlled(string name)
    {
        // The name is checked against the controlled-crop list with false as the default.
        return SolsticeSeasons.ControlledCrops.Survives(false, new[] { name });
    }

    private static long FreezeMilliseconds()
    {
        // Rounded up to whole milliseconds: a 12.3456 s window becomes 12346 ms.
        return (long)Math.Ceiling(CropWinter.FreezeWindow(SolsticeSeasons.FreezeSeconds) * 1000.0);
    }

    private static string NameOf(Component component)
    {
        return CropWinter.PrefabName(component != null ? component.name : null);
    }

    private static long IdOf(ZDO zdo)
    {
        ZDOID identity = zdo.m_uid;
        // XORs UserID with ID shifted left 17 bits: UserID 5 and ID 2 give 5 ^ 262144 = 262149.
        return identity.UserID ^ ((long)identity.ID << 17);
    }
}
