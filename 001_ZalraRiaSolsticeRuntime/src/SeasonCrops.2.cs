using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Effects;
using HarmonyLib;
using UnityEngine;
namespace ZalraRia.Solstice.Runtime;

/// <summary>Decides each controlled wild crop's winter fate (frozen, left alone, survived or harvested) and keeps its freeze timer in the world data.</summary>
public static class SeasonCrops
{
    /// <summary>
    /// Each key is hashed once here and shared by every crop's world data, so all peers read the
    /// same fields.
    /// </summary>
    private static readonly int FreezeKey = "solstice_freeze".GetStableHashCode();
    /// <summary>
    /// Holds freeze time left in milliseconds plus one: 0 means not freezing and 1 means the window
    /// has run out. For example, 5001 reads as 5 seconds left.
    /// </summary>
    private static readonly int RealFreezeKey = "solstice_freeze_remaining".GetStableHashCode();
    /// <summary>
    /// Holds the window length the stored time was counted against, so a changed freeze setting can
    /// be carried over.
    /// </summary>
    private static readonly int WindowKey = "solstice_freeze_window".GetStableHashCode();
    private static readonly int SurvivedKey = "solstice_survived".GetStableHashCode();
    /// <summary>
    /// Weak keys let a timer go with its crop. Shutdown swaps in a new table rather than clearing
    /// it.
    /// </summary>
    private static ConditionalWeakTable<Pickable, CropFreezeTimer> timers = new();
    // The crops under this mod's watch, so the one release can reach every one of them: the watches and their timers are let go
    // together when the plugin unloads.
    private static readonly HashSet<CropWatch> watches = new();

    public sealed class CropWatch : MonoBehaviour
    {
        public Pickable Crop;

        public void Check()
        {
            if (Crop) SeasonCrops.Check(Crop);
        }

        // Drops the watch from the set when its crop goes away.
        void OnDestroy() => watches.Remove(this);
    }

    // Puts a watch on every controlled crop as it wakes, checking it once a second.
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
    private static class Awake
    {
        /// <summary>
        /// Only valid network views of controlled crops get a watch. A second Awake on the same
        /// object finds the watch and adds none.
        /// </summary>
        private static void Postfix(Pickable __instance)
        {
            try
            {
                ZNetView view = __instance.m_nview;
                if (!view || !view.IsValid() || !Controlled(NameOf(__instance))) return;
                if (!__instance.GetComponent<CropWatch>())
                {
                    var watch = __instance.gameObject.AddComponent<CropWatch>();
                    watch.Crop = __instance;
                    watches.Add(watch);
                    // The random first delay of 1 to 5 seconds spreads crops that load together
                    // across different frames.
                    watch.InvokeRepeating(nameof(CropWatch.Check), UnityEngine.Random.Range(1f, 5f), 1f);
                }
            }
            catch (Exception e) { SolsticeSeasons.LogWarning($"Crop watch: {e.GetType().Name}"); }
        }
    }

    /// <summary>Stops and removes every watch and forgets the freeze timers, so nothing keeps running after the plugin unloads.</summary>
    public static void Shutdown()
    {
        // The check skips watches whose objects Unity has already destroyed.
        foreach (CropWatch watch in watches)
            if (watch) { watch.CancelInvoke(); UnityEngine.Object.Destroy(watch); }
        watches.Clear();
        // A new table drops every timer at once.
        timers = new ConditionalWeakTable<Pickable, CropFreezeTimer>();
    }

    /// <summary>
    /// Runs every second and from the respawn hook. Only the owner writes world data; other peers
    /// just advance their local timer.
    /// </summary>
    private static void Check(Pickable crop)
    {
        try
        {
            ZNetView view = crop.m_nview;
            if (!view || !view.IsValid() || view.GetZDO() == null) return;
            CropFreezeTimer tracker = timers.GetOrCreateValue(crop);
            ZDO zdo = view.GetZDO();
            long stored = zdo.GetLong(RealFreezeKey, 0);
            bool owner = view.IsOwner();
            bool controlled = SolsticeSeasons.Effects != null && Controlled(NameOf(crop));
            // Rescales only on the owner, only for controlled crops, and only while a freeze is
            // running.
            if (owner && controlled && stored > 0)
            {
                long window = FreezeMilliseconds();
                long kept = zdo.GetLong(WindowKey, window);
                if (kept != window)
                {
                    // Shifts the time left by how much the window changed, then clamps it to
                    // 1..window+1. For example, with kept 30000, window 60000 and stored 10001,
                    // the result is 40001.
                    stored = Math.Max(1, Math.Min(window + 1, stored + window - kept));
                    zdo.Set(RealFreezeKey, stored);
                    zdo.Set(WindowKey, window);
                }
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // Counts down against the real-time clock. Only the owner of a controlled crop moves
            // the value.
            long remaining = tracker.Advance(stored, owner && controlled, now);
            if (owner && stored != remaining) zdo.Set(RealFreezeKey, remaining);
            // A decision is applied only by the owner, so peers never write conflicting world
            // data.
            if (TryDecide(crop, out CropWinterDecision decision, out ZNetView target, out bool decidingOwner) && owner) Apply(crop, view, decision);
            // Syncs the timer again to what Apply may have just written, such as a cleared or
            // restarted freeze.
            tracker.Advance(zdo.GetLong(RealFreezeKey, 0), owner && controlled, now);
        }
        catch (Exception e) { SolsticeSeasons.LogWarning($"Crop winter: {e.GetType().Name}"); }
    }

    /// <summary>
    /// Returns false when no season clock or effects exist, when the view is invalid, or when the
    /// crop is not controlled. In that case the game's own behaviour runs.
    /// </summary>
    private static bool TryDecide(Pickable pickable, out CropWinterDecision decision, out ZNetView view, out bool owner)
    {
        decision = default;
        owner = false;
        view = pickable.m_nview;
        var calendar = SolsticeSeasons.Clock;
        SeasonEffects effects = SolsticeSeasons.Effects;
        if (calendar == null || effects == null || !view || !view.IsValid() || view.GetZDO() == null) return false;
        if (!Controlled(NameOf(pickable))) return false;
        owner = view.IsOwner();
        ZDO zdo = view.GetZDO();
        long stored = zdo.GetLong(RealFreezeKey, 0);
        int lastSurvived = zdo.GetInt(SurvivedKey, 0);
        bool alreadyLived = CropWinter.SurvivedWinter(lastSurvived, calendar.Value.AnchorDay, calendar.Value.DaysIn(Season.Winter));
        // Removes the plus-one offset, so a stored value of 0 or 1 both give 0 seconds.
        double seconds = stored > 0 ? (stored - 1) / 1000.0 : 0.0;
        var plant = pickable.GetComponent<Plant>();
        bool frostHardy = SolsticeSeasons.HardyCrops.Survives(plant != null && plant.m_tolerateCold, new[] { NameOf(pickable) });
        // Counts as the plant add-on case only when winter stops growth entirely.
        bool plantsAddOn = SolsticeSeasons.Current == Season.Winter && effects.PlantsGrowthMultiplier <= 0f;
        decision = CropWinter.Decide(SolsticeSeasons.CropsPerish
            , plantsAddOn
            , pickable.CanBePicked()
            , pickable.m_picked
            , growsHere: true
            , SeasonProtection.IsProtected(pickable.transform.position)
            , frostHardy
            , SeasonProtection.ProtectedWithHeat(pickable.transform.position)
            , alreadyLived
            , SolsticeSeasons.View.DayInSeason
            , SolsticeSeasons.PerishFromDay
            , SolsticeSeasons.FreezeSeconds
            , SolsticeSeasons.HarvestChance
            , stored > 0
            , seconds
            , CropWinter.Roll(IdOf(zdo), calendar.Value.WorldDay));
        return true;
    }

    private static void Apply(Pickable pickable, ZNetView view, CropWinterDecision decision)
    {
        // Writes the decision into the crop's world data; only the owner gets here.
        ZDO zdo = view.GetZDO();
        SeasonClock? calendar = SolsticeSeasons.Clock;
        switch (decision.Action)
        {
            case CropWinterAction.Freeze:
                // A running freeze keeps its time left. Only a fresh one starts at the full window
                // plus one.
                if (zdo.GetLong(RealFreezeKey, 0) == 0) zdo.Set(RealFreezeKey, FreezeMilliseconds() + 1);
                // Records the window the timer was set against, for the rescaling in Check.
                zdo.Set(WindowKey, FreezeMilliseconds());
                zdo.Set(FreezeKey, 0);
                break;
            case CropWinterAction.Stop:
                // Writes only when a field is set, so repeated checks send no needless world data
                // updates.
                if (zdo.GetLong(RealFreezeKey, 0) != 0) zdo.Set(RealFreezeKey, 0);
                if (zdo.GetLong(FreezeKey, 0) != 0) zdo.Set(FreezeKey, 0);
                break;
            case CropWinterAction.Survive:
                // Remember the day this crop lived through winter, then clear the freeze bookkeeping.
                if (calendar.HasValue) zdo.Set(SurvivedKey, calendar.Value.WorldDay, false);
                zdo.Set(RealFreezeKey, 0);
                zdo.Set(FreezeKey, 0);
                break;
            case CropWinterAction.Harvest:
                zdo.Set(RealFreezeKey, 0);
                zdo.Set(FreezeKey, 0);
                Harvest(pickable, view);
                break;
        }
    }

    /// <summary>
    /// Exits early for non-owners, already picked crops and crops without an item, so a crop is
    /// never dropped twice.
    /// </summary>
    private static void Harvest(Pickable pickable, ZNetView view)
    {
        // Picks the crop for its owner as the game would, dropping its items and extra drops.
        if (!view.IsOwner() || pickable.m_picked || pickable.m_itemPrefab == null) return;
        pickable.m_picked = true;
        // Tells every peer the crop is picked before the items spawn.
        view.InvokeRPC(ZNetView.Everybody, nameof(Pickable.RPC_SetPicked), true);
        // Honours the crop's no-scaling flag. Otherwise the scaled amount is never below the
        // crop's scaled minimum.
        int count = pickable.m_dontScale ? pickable.m_amount : Math.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
        // Each drop gets the next offset, including the extra drops after the main items.
        int offset = 0;
        for (int i = 0; i < count; i++) pickable.Drop(pickable.m_itemPrefab, offset++, 1);
        if (!pickable.m_extraDrops.IsEmpty())
            foreach (ItemDrop.ItemData item in pickable.m_extraDrops.GetDropListItems()) pickable.Drop(item.m_dropPrefab, offset++, item.m_stack);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
    private static class Respawn
    {
        private static bool Prefix(Pickable __instance)
        {
            try
            {
                Check(__instance);
                // Returning false makes Harmony skip the game's respawn, so freezing, held,
                // survived or harvested crops do not regrow. Any other outcome lets the game run.
                return !TryDecide(__instance, out CropWinterDecision decision, out _, out _)
                    || (decision.Action != CropWinterAction.Freeze && decision.Action != CropWinterAction.Hold && decision.Action != CropWinterAction.Survive && decision.Action != CropWinterAction.Harvest);
            }
            catch (Exception e) { SolsticeSeasons.LogWarning($"Crop winter: {e.GetType().Name}"); return true; }
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    private static class Hover
    {
        private static void Postfix(Pickable __instance, ref string __result)
        {
            try
            {
                if (!TryDecide(__instance, out CropWinterDecision decision, out _, out _)) return;
                string line = Line(decision);
                if (line.Length == 0) return;
                // Appends on a new line, or stands alone when the game gave no text.
                __result = string.IsNullOrEmpty(__result) ? line : __result + "\n" + line;
            }
            catch (Exception e) { SolsticeSeasons.LogWarning($"Crop hover: {e.GetType().Name}"); }
        }
    }
    private static string Line(CropWinterDecision decision) => decision.Hover switch
    {
        CropHover.FrostResistant => SolsticeText.Text("plant_frost_resistant"),
        CropHover.HeatProtected => SolsticeText.Text("plant_heat_protected"),
        CropHover.SurvivedWinter => SolsticeText.Text("plant_survived_winter"),
        CropHover.Freezing => SolsticeText.Format("plant_freezing", decision.HoverSeconds),
        CropHover.Perishing => SolsticeText.Text("plant_will_perish"),
        CropHover.Unprotected => SolsticeText.Text("plant_exposed"),
        _ => "",
    };
    /// <summary>
    /// The false argument means the list alone decides which crops are controlled.
    /// </summary>
    private static bool Controlled(string name) => SolsticeSeasons.ControlledCrops.Survives(false, new[] { name });
    /// <summary>
    /// Rounds up to whole milliseconds, so a short fractional window never becomes 0.
    /// </summary>
    private static long FreezeMilliseconds() => (long)Math.Ceiling(CropWinter.FreezeWindow(SolsticeSeasons.FreezeSeconds) * 1000.0);
    private static string NameOf(Component component) => CropWinter.PrefabName(component != null ? component.name : null);
    private static long IdOf(ZDO zdo)
    {
        ZDOID id = zdo.m_uid;
        // Combines the owner id and the object id into one number used as the roll seed.
        return id.UserID ^ ((long)id.ID << 17);
    }
}
