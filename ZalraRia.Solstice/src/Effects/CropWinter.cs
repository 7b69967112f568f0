/*
 * Decides what winter does to one planted crop and keeps the countdown before that happens. Decide
 * runs a fixed order of gates, then starts or continues a freeze window. Once the window is spent,
 * it settles the crop through KeepsCrop with a roll that Roll derives repeatably from a crop id
 * and a world day. CropFreezeTimer separately counts a millisecond budget down between calls.
 */
using System;

namespace ZalraRia.Solstice.Effects
{
    /// <summary>
    /// Counts a freeze budget down in milliseconds while this side owns the crop,
    /// starting afresh whenever ownership returns or the budget changes elsewhere.
    /// </summary>
    public sealed class CropFreezeTimer
    {
        private bool observing;
        private long previousBudget;
        private double previousTime;

        /// <summary>
        /// Pass back the value last returned, because any other budget counts as changed elsewhere
        /// and restarts the baseline without spending. Example: 120000, then the same 120000 half a
        /// second later, gives 119500. Negative or non-finite elapsed time spends nothing, and a
        /// positive budget stops at 1, so 0 comes only from a budget already 0 or below.
        /// </summary>
        public long Advance(long budget, bool owner, double now)
        {
            // Losing ownership drops the baseline, so time away is never counted.
            if (!owner)
            {
                observing = false;
                return budget;
            }
            if (!observing || budget != previousBudget)
            {
                observing = true;
                previousBudget = budget;
                previousTime = now;
                return budget;
            }
            double elapsed = Math.Max(0d, now - previousTime);
            long spent = double.IsNaN(elapsed) || double.IsInfinity(elapsed) ? 0L : (long)(elapsed * 1000d);
            long left = budget > 0L ? Math.Max(1L, budget - spent) : 0L;
            previousBudget = left;
            previousTime = now;
            return left;
        }
    }

    public readonly struct CropWinterDecision
    {
        public CropWinterDecision(CropWinterAction action, CropHover hover, int hoverSeconds)
        {
            Action = action;
            Hover = hover;
            HoverSeconds = hoverSeconds;
        }

        public CropWinterAction Action { get; }
        public CropHover Hover { get; }
        public int HoverSeconds { get; }
    }

    /// <summary>
    /// Winter's call on one planted crop.
    /// </summary>
    public static class CropWinter
    {
        public const int DefaultPerishDay = 3;
        public const float DefaultFreezeSeconds = 120f;
        public const float DefaultHarvestChance = 0.33f;

        /// <summary>A negative setting loses the whole window.</summary>
        public static float FreezeWindow(float seconds) => seconds < 0 ? 0 : seconds;

        /// <summary>
        /// The name without the engine's "(Clone)" suffix and the space before it.
        /// </summary>
        public static string PrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            int end = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (end < 0) return name;
            // The end > 0 check keeps a leading "(Clone)" from reading before the string. "Barley
            // (Clone)" and "Barley(Clone)" both give "Barley", and anything after the suffix is
            // dropped.
            if (end > 0 && name[end - 1] == ' ') end--;
            return name.Substring(0, end);
        }

        /// <summary>
        /// True when the saved day falls after the anchor day and no later than
        /// the anchor day plus the length.
        /// </summary>
        public static bool SurvivedWinter(int savedDay, int anchorDay, int length)
            => savedDay > anchorDay && savedDay <= (long)anchorDay + length;

        /// <summary>
        /// The first gate that applies decides. Each early exit returns ClearFreeze if a freeze
        /// started and None otherwise, cancelling the freeze while the hover names the reason.
        /// Example with a 120 s window: not started gives BeginFreeze showing 120, 0.4 s left gives
        /// StayFreezing showing 1, and nothing left goes to the roll.
        /// </summary>
        public static CropWinterDecision Decide(
            bool perishEnabled, bool winterStopped, bool canBePicked, bool alreadyPicked,
            bool controlled, bool placeProtected, bool hardy, bool heatProtected,
            bool alreadySurvived, int dayInSeason, int perishFromDay, float freezeSeconds,
            float harvestChance, bool freezeStarted, double secondsRemaining, double roll)
        {
            if (!perishEnabled || !winterStopped || !controlled || !canBePicked || alreadyPicked)
            {
                return freezeStarted ? Clear(CropHover.None) : None(CropHover.None);
            }
            if (placeProtected) return freezeStarted ? Clear(CropHover.None) : None(CropHover.None);
            if (hardy) return freezeStarted ? Clear(CropHover.FrostResistant) : None(CropHover.FrostResistant);
            if (heatProtected) return freezeStarted ? Clear(CropHover.HeatProtected) : None(CropHover.HeatProtected);
            if (alreadySurvived) return freezeStarted ? Clear(CropHover.Survived) : None(CropHover.Survived);
            if (dayInSeason < perishFromDay) return freezeStarted ? Clear(CropHover.Exposed) : None(CropHover.Exposed);
            float window = FreezeWindow(freezeSeconds);
            // A zero, negative or NaN window skips straight to the roll.
            if (window > 0)
            {
                if (!freezeStarted) return new CropWinterDecision(CropWinterAction.BeginFreeze, CropHover.Freezing, WholeSeconds(window));
                if (secondsRemaining > 0) return new CropWinterDecision(CropWinterAction.StayFreezing, CropHover.Freezing, WholeSeconds(secondsRemaining));
            }
            bool lost = !KeepsCrop(roll, harvestChance);
            return new CropWinterDecision(lost ? CropWinterAction.Perish : CropWinterAction.Survive,
                lost ? CropHover.WillPerish : CropHover.Survived, 0);
        }

        /// <summary>
        /// A repeatable value in [0, 1) for one crop on one world day.
        /// </summary>
        public static double Roll(long id, int worldDay)
        {
            // Multiply, xor and shift steps make the same id and day always give the same value; a
            // negative day enters through its bits via the uint cast.
            ulong mix = (ulong)(id * unchecked((long)0x9E3779B97F4A7C15) ^ (uint)worldDay);
            mix = (mix ^ (mix >> 30)) * 0xBF58476D1CE4E5B9;
            mix = (mix ^ (mix >> 27)) * 0x94D049BB133111EB;
            mix = mix ^ (mix >> 31);
            // The low 24 bits span 0 to 16777215, so dividing by 16777216 gives a value of at
            // least 0 and below 1.
            return (mix & 0xFFFFFF) / 16777216.0;
        }

        private static bool KeepsCrop(double roll, float harvestChance)
        {
            // An out-of-range or NaN roll keeps the crop, a chance of 0 or less always loses it,
            // and a chance of 1 or more always keeps it. Example: chance 0.33 keeps roll 0.2 and
            // loses roll 0.5.
            if (double.IsNaN(roll) || roll < 0 || roll >= 1) return true;
            if (harvestChance <= 0) return false;
            if (harvestChance >= 1) return true;
            return roll < harvestChance;
        }

        /// <summary>
        /// Rounds up with a floor of 1: 119.2 gives 120 and 0.3 gives 1.
        /// </summary>
        private static int WholeSeconds(double seconds) => (int)Math.Ceiling(seconds < 1 ? 1 : seconds);

        private static CropWinterDecision None(CropHover hover) => new CropWinterDecision(CropWinterAction.None, hover, 0);
        private static CropWinterDecision Clear(CropHover hover) => new CropWinterDecision(CropWinterAction.ClearFreeze, hover, 0);
    }
}
