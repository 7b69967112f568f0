using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Effects;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Localization;
using ZalraRia.Solstice.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Solstice.Runtime
{
    /// <summary>
    /// The current season and the numbers it carries.
    ///
    /// <para>One read of the season clock through the seam, one table of settings
    /// to effects, and nothing asks which mod is installed twice. A consumer
    /// asks here and is told an answer, or finds nothing; it never reads a
    /// reason for the silence.</para>
    /// </summary>
    public static class SolsticeSeasons
    {
        static bool dirty = true;
        static int lastDay = int.MinValue;
        static Season? lastHeld;
        static Season? lastSeason;

        public static SeasonView View { get; private set; }

        public static SeasonClock? Clock => SeasonClockSync.Current;

        public static SeasonEffects Effects { get; private set; }

        public static Season? Held { get; private set; }

        /// <summary>The shown season, resting or driven. Null before a world is up.</summary>
        public static Season? Current => View.Available ? (Season?)View.Season : null;

        static SeasonCalendar calendar = SeasonCalendar.Default;

        /// <summary>The calendar the world is on.</summary>
        public static SeasonCalendar Calendar => calendar;

        /// <summary>The protection settings, as they stand. The effects themselves live on
        /// <see cref="SeasonEffects"/>; these are the switches and numbers that shape them.</summary>
        public static ProtectionRules Protection { get; private set; } = new ProtectionRules(true, true);

        public static bool HeatProtectsCrops { get; private set; } = true;

        public static WinterCrops HardyCrops { get; private set; } =
            WinterCrops.Parse(SolsticeSettings.Protection.WinterHardyCrops.Default);

        public static bool CropsPerish { get; private set; } = true;

        public static int PerishFromDay { get; private set; } = CropWinter.DefaultPerishDay;

        public static float FreezeSeconds { get; private set; } = CropWinter.DefaultFreezeSeconds;

        public static float HarvestChance { get; private set; } = CropWinter.DefaultHarvestChance;

        public static WinterCrops ControlledCrops { get; private set; } =
            WinterCrops.Parse(SolsticeSettings.Protection.CropsToControl.Default);

        public static bool SeasonStatusEnabled { get; private set; } = true;

        public static bool WarmOverheat { get; private set; } = true;

        public static string CoolingFoods { get; private set; } = SolsticeSettings.Climate.CoolingFoods.Default;

        static readonly SeasonViewRevision Revision = new SeasonViewRevision();
        static readonly SeasonEffects[] Table = new SeasonEffects[Seasons.Count];

        /// <summary>Fires once, when the shown season actually changes.</summary>
        public static event Action<Season> SeasonChanged;

        static CyribexLog log;

        public static void Initialize(CyribexLog logger) { log = logger; }

        public static void LogWarning(string message) { log?.Warning(message); }

        /// <summary>
        /// The effects of a season other than the shown one, or null when nothing is
        /// being shown at all. For a list of one row per season, such as the shopkeeper
        /// board; ordinary gameplay always asks <see cref="Effects"/> instead.
        /// </summary>
        public static SeasonEffects EffectsOf(Season season)
        {
            // The table is indexed by the season's number, so Season must stay within the four
            // slots it holds.
            return View.Available ? Table[(int)season] : null;
        }

        /// <summary>
        /// One season's presentation, as the debug panel words it. Empty while no season shows.
        /// </summary>
        public static string Facts()
        {
            SeasonClock? clock = Clock;
            if (!clock.HasValue || !View.Available) { return ""; }

            Season season = (Season)View.Season;
            SeasonEffects effects = EffectsOf(season) ?? SeasonEffects.Defaults(season);
            SeasonCalendar calendar = clock.Value.Calendar;
            // The night is worked out from the same table the publish built, through NightOf, not
            // from the live settings.
            int night = NightLength.For(calendar, NightOf, season, View.DayInSeason, true);

            return SeasonFacts.Format(new SeasonFactValues(
                true, View.Season, (int)clock.Value.Season, View.DayInSeason, View.DaysInSeason,
                View.DayOfYear, View.YearLength, clock.Value.WorldDay, clock.Value.AnchorDay,
                clock.Value.Revision, Held.HasValue, Effects != null,
                night, NightLength.DayStartFraction(night),
                effects.WoodFromTreesMultiplier, effects.MeatFromAnimalsMultiplier,
                effects.LivestockProcreationMultiplier, effects.TorchAsFiresource,
                effects.TorchDurabilityDrain, effects.OverheatIn2WarmClothes,
                effects.PlantsGrowthMultiplier,
                ClimateRules.SnowCover(season, View.DayInSeason, View.DaysInSeason, false, false),
                ClimateRules.WaterFrozen(season, View.DayInSeason)));
        }

        /// <summary>That season's way with the night, taken from the table this publish built from the
        /// settings.</summary>
        static int NightOf(Season season)
        {
            // Falls back to the season's defaults while nothing is shown, so the night length
            // never reads a null row.
            return (EffectsOf(season) ?? SeasonEffects.Defaults(season)).NightLength;
        }

        public static void Invalidate()
        {
            dirty = true;
        }

        public static void Tick()
        {
            SolsticeConfig settings = Plugin.Settings;
            EnvMan env = EnvMan.instance;

            if (settings == null || env == null || !SolsticeModules.Active(SolsticeModule.Seasons))
            {
                // Without settings, a world or the seasons module, the session clock and every
                // published value are dropped, so the next tick that finds them all starts from a
                // dirty, dayless state.
                SeasonClockSync.ClearSession();
                Clear();
                return;
            }

            int day = env.GetCurrentDay();
            // The first tick after a Clear has no previous day, so it never counts as the day
            // moving.
            if (lastDay != int.MinValue && day != lastDay) { SeasonFrame.DayMoved = true; }

            bool advanced = SeasonClockSync.Advance(day, settings.Calendar());
            Season? heldNow = settings.HeldSeason(out bool blocked);

            // Nothing a publish reads has moved since the last: the day is the clock's
            // whole input, the setting is the pin's whole input, and the mark says the
            // table since then is still built from those settings.
            if (!dirty && !advanced && day == lastDay && heldNow == lastHeld) { return; }

            // A season being kept is no statement about which season it is.
            if (blocked)
            {
                settings.ReportBlockedCheat(SolsticeSettings.Cheats.SeasonOverride,
                    SolsticeText.Text("cheat_season_override"));
            }

            // The marks are taken before the clock is read, so a tick that finds no clock still
            // counts as published until the day, the pin or Invalidate moves again.
            dirty = false;
            lastDay = day;
            lastHeld = heldNow;

            ReadSettings(settings);
            Held = heldNow;

            SeasonClock? clock = Clock;
            if (!clock.HasValue)
            {
                // A null clock blanks the view and effects but leaves Held and the settings just
                // read in place.
                View = default;
                Effects = null;
                lastSeason = null;
                return;
            }

            calendar = clock.Value.Calendar;

            // Build once per revision, not once per season.
            foreach (Season season in Seasons.All)
            {
                Table[(int)season] = settings.Effects(season);
            }

            // One clock, and this is its whole surface. Every season in the clock was resolved from
            // that clock's anchor inside SeasonClockSync.Advance, so another client's snapshot and
            // this one's reading of the same day agree; nothing here asks whether a host is present.
            View = Revision.Stamp(SeasonView.FromClock(clock.Value, heldNow));
            Season shown = (Season)View.Season;

            // With the mod switched off the days, the names and the effects are kept,
            // and the world stops acting on them.
            Effects = settings.Get(SolsticeSettings.General.Enabled) ? Table[(int)shown] : null;

            // lastSeason is null after a Clear or a missing clock, so the first season published
            // after either never raises SeasonChanged; only a move between two published seasons
            // does.
            Season? previous = lastSeason;
            lastSeason = shown;

            // Protection is reset on every publish, not only on a season change.
            SeasonProtection.Reset();
            if (previous.HasValue && previous.Value != shown) { OnSeasonChanged(shown, settings); }
        }

        static void ReadSettings(SolsticeConfig settings)
        {
            Protection = settings.Protection();
            HeatProtectsCrops = settings.Get(SolsticeSettings.Protection.HeatProtectsCrops);
            HardyCrops = WinterCrops.Parse(settings.Get(SolsticeSettings.Protection.WinterHardyCrops));
            CropsPerish = settings.Get(SolsticeSettings.Protection.CropsPerish);
            PerishFromDay = settings.Get(SolsticeSettings.Protection.PerishFromDay);
            FreezeSeconds = settings.Get(SolsticeSettings.Protection.FreezeSeconds);
            HarvestChance = settings.Get(SolsticeSettings.Protection.WinterHarvestChance);
            ControlledCrops = WinterCrops.Parse(settings.Get(SolsticeSettings.Protection.CropsToControl));
            SeasonStatusEnabled = settings.Get(SolsticeSettings.Climate.SeasonStatus);
            WarmOverheat = settings.Get(SolsticeSettings.Climate.WarmClothesOverheat);
            CoolingFoods = settings.Get(SolsticeSettings.Climate.CoolingFoods);
        }

        static void OnSeasonChanged(Season season, SolsticeConfig settings)
        {
            log?.Info("Season changed to " + season + " (day " + View.DayInSeason + " of " + View.DaysInSeason + ").");

            if (Effects != null) { SolsticeWeather.RequestRefresh(); }

            if (log != null && Effects != null && settings.Get(SolsticeSettings.Notices.SeasonMessage) &&
                Player.m_localPlayer != null)
            {
                SolsticeText.Centre(SolsticeText.Format("season_started",
                    SolsticeText.Text(SolsticeTextKeys.SeasonName(season))), log);
            }

            // A throwing subscriber is logged by its exception type only, so one bad handler
            // cannot break the tick that published the season.
            try { SeasonChanged?.Invoke(season); }
            catch (Exception ex) { log?.Warning("Season change handler: " + ex.GetType().Name); }
        }

        static void Clear()
        {
            SeasonProtection.Reset();
            View = default;
            Effects = null;
            Held = null;
            lastSeason = null;
            lastDay = int.MinValue;
            lastHeld = null;
            dirty = true;
        }

        public static void Shutdown()
        {
            Clear();
            // Subscribers are dropped here as well as the log, so handlers from an earlier session
            // never fire again.
            SeasonChanged = null;
            log = null;
        }
    }

    /// <summary>
    /// The heat meter on the HUD: how much heat the current season lays on the player,
    /// filled and drained over time.
    /// </summary>
    public static class SeasonHeatHud
    {
        const float LayoutSeconds = 0.5f;

        static KitMeter meter;
        static HotkeyBar hotbar;
        static float fill;
        static float lastTime;
        static float nextLayout;
        static HudBox bounds;

        /// <summary>The meter's own edges in canvas space. Empty unless the bar is shown.</summary>
        public static HudBox Bounds => bounds;

        public static void Tick()
        {
            // The meter's root can be destroyed under it by a HUD rebuild; the wrapper is dropped
            // and the paint cache cleared so the next Layout makes a fresh one and Paint redraws
            // it.
            if (meter != null && meter.Root == null)
            {
                meter.Dispose();
                meter = null;
                shownLabel = "";
                shownMilli = -1;
                shownSize = -1;
            }

            if (!Armed())
            {
                fill = 0f;
                // Keeping lastTime current while disarmed means the first armed frame sees a small
                // gap instead of the whole idle time.
                lastTime = CyribexHeadless.AllowsUi ? Time.unscaledTime : 0f;
                Hide();
                return;
            }

            float now = Time.unscaledTime;
            float seconds = now - lastTime;
            lastTime = now;
            // A gap below zero means the clock went back; over a second means a pause, load or
            // hitch. Either would jump the meter, so that frame advances it by nothing.
            if (seconds < 0f || seconds > 1f) { seconds = 0f; }

            fill = HeatMeter.Advance(fill, SeasonStatus.ShownHeat, seconds);

            // A fill of 0.004 or less with no heat coming in is treated as empty, so the bar hides
            // rather than showing a sliver while it drains.
            if (!Shown() || (fill <= 0.004f && SeasonStatus.ShownHeat <= 0f))
            {
                Hide();
                return;
            }

            // Layout runs every half second, when the meter is missing, or at once when the band
            // below has moved by more than half a unit since it was last placed.
            if (now >= nextLayout || meter == null || Mathf.Abs(Band() - shownOccupied) > 0.5f)
            {
                Layout();
            }

            Paint();
        }

        public static void Shutdown()
        {
            meter?.Dispose();
            meter = null;
            hotbar = null;
            fill = 0f;
            lastTime = 0f;
            nextLayout = 0f;
            shownMilli = -1;
            shownSize = -1;
            shownLabel = "";
            shownOccupied = -2f;
            bounds = default;
        }

        static bool Armed()
        {
            if (!CyribexHeadless.AllowsUi || Plugin.Settings == null) { return false; }
            return Plugin.Ready &&
                   Plugin.Settings.Get(SolsticeSettings.Visuals.HeatMeter) &&
                   Player.m_localPlayer != null;
        }

        static bool Shown()
        {
            return CrucibleUiPlugin.Active &&
                   !KitWindows.HudBlocked &&
                   !Hud.IsUserHidden() &&
                   !Minimap.IsOpen() &&
                   !InventoryGui.IsVisible() &&
                   !Menu.IsVisible();
        }

        static void Layout()
        {
            nextLayout = Time.unscaledTime + LayoutSeconds;

            RectTransform hudRoot = HudRoot();
            if (hudRoot == null || !CrucibleUiPlugin.Active)
            {
                Hide();
                return;
            }

            // A strip wiped and recreated takes the band with it.
            if (meter != null && meter.Root == null)
            {
                meter.Dispose();
                meter = null;
                shownLabel = "";
                shownMilli = -1;
                shownSize = -1;
            }

            if (meter == null)
            {
                meter = KitMeter.Create(hudRoot, "Solstice_Heat", Vector2.zero, new Vector2(HeatMeterLayout.Width, HeatMeterLayout.Height));
                if (meter == null || meter.Root == null) { return; }
                Contrast();
            }
            else if (meter.Root.parent != hudRoot)
            {
                // Inside the KIT's own strip would mean the strip pushes it away
                // when something joins it.
                meter.Root.SetParent(hudRoot, false);
            }

            float width = hudRoot.rect.width;
            float height = hudRoot.rect.height;
            // A canvas under one unit wide has no size yet; the meter is left where it was until a
            // later layout.
            if (width < 1f) { return; }                         // no canvas size yet

            float occupied = Band();
            shownOccupied = occupied;

            HudBox wanted = HeatMeterLayout.Place(width, height,
                SeasonIndicator.Bounds, occupied,
                SeasonIndicator.StatusRow(hudRoot), Notice(hudRoot), Hotbar(hudRoot));

            if (!wanted.Shown)
            {
                Hide();
                return;
            }

            bounds = wanted;
            // The canvas y axis grows upward, so the top edge is negated into the anchored
            // position.
            Vector2 position = new Vector2(wanted.Left, -wanted.Top);
            // Position, size and active state are written only when they differ, so the
            // half-second layout does not dirty the canvas when nothing moved.
            if (meter.Root.anchoredPosition != position)
            {
                meter.Root.anchoredPosition = position;
            }

            Vector2 size = new Vector2(wanted.Width, wanted.Height);
            if (meter.Root.sizeDelta != size)
            {
                meter.Root.sizeDelta = size;
            }

            if (!meter.Root.gameObject.activeSelf)
            {
                meter.Root.gameObject.SetActive(true);
            }

            // Published after every successful placement so the indicator backs away from where
            // the meter now is.
            SeasonIndicator.PublishObstacle();
        }

        /// <summary>
        /// The edge a lower HUD band has come to, as a gap below the heat meter.
        /// </summary>
        static float Band()
        {
            // The root that draws this band is the one what is against it is measured in.
            RectTransform root = HudRoot();
            // Minus one means no band could be measured; it differs from the initial -2 in
            // shownOccupied so the first layout still sees a change.
            if (root == null || Cyribex.Crucible.Plugin.Services == null) { return -1f; }

            // The meter's width as created in Layout, so the band is measured under the meter's own
            // span.
            float left = SeasonHudLayout.Left(root.rect.width, HeatMeterLayout.Width);
            return KitHudOccupancy.Lowest(Cyribex.Crucible.Plugin.Services.Capabilities, "com.cyribex.solstice",
                left, left + HeatMeterLayout.Width);
        }

        /// <summary>
        /// The words over this, held apart in colour and in edge.
        /// </summary>
        static void Contrast()
        {
            if (meter == null || meter.Root == null) { return; }

            Image plate = meter.Root.GetComponent<Image>();
            if (plate != null) { plate.color = new Color(0.09f, 0.08f, 0.07f, 1f); }

            TMP_Text words = meter.Label;
            if (words == null) { return; }

            words.outlineWidth = 0.28f;
            words.outlineColor = new Color32(SeasonIcon.CharcoalR, SeasonIcon.CharcoalG, SeasonIcon.CharcoalB, 255);
            words.extraPadding = true;

            Outline edge = words.GetComponent<Outline>();
            if (edge == null) { edge = words.gameObject.AddComponent<Outline>(); }
            edge.effectColor = new Color(0.09f, 0.07f, 0.05f, 1f);
            edge.effectDistance = new Vector2(1f, -1f);
            edge.useGraphicAlpha = true;

            // The fill is gold and itself roughly white, so the words take the
            // colour it does not have: cream where the plate shows, dark where a
            // band is filled.
            words.color = meter.Fraction >= 0.55f
                ? new Color(0.15f, 0.12f, 0.08f, 1f)
                : new Color(0.96f, 0.89f, 0.74f, 1f);
        }

        static void Paint()
        {
            if (meter == null) { return; }

            // The fill is compared in thousandths and the font size in hundredths, so Paint only
            // rewrites the meter when a visible change happens.
            int milli = (int)(fill * 1000f);
            string label = HeatWord(out float fontSize);
            int size = (int)Math.Round(fontSize * 100d);
            if (milli == shownMilli && size == shownSize && label == shownLabel) { return; }
            shownMilli = milli;
            shownSize = size;
            shownLabel = label;

            meter.Set(fill, 1f, label, null);
            // Contrast runs after every Set because the words' colour depends on the fraction just
            // set.
            Contrast();
        }

        /// <summary>
        /// The word with a size chosen for the canvas it is drawn on, and <c>""</c> once
        /// no size fits.
        /// </summary>
        static string HeatWord(out float size)
        {
            float scale = 1f;
            TMP_Text words = meter?.Label;
            // A scale factor under 0.05 is not trusted and the scale of one is kept.
            if (words != null && words.canvas != null && words.canvas.scaleFactor >= 0.05f)
            {
                scale = words.canvas.scaleFactor;
            }

            float rootWidth = 0f;
            RectTransform front = HudRoot();
            if (front != null) { rootWidth = front.rect.width; }

            size = HeatMeter.LabelFontSize(
                HeatMeterLayout.Height, scale, Screen.width, rootWidth);
            // The font size is only written when it moves by more than 0.05, to avoid rebuilding
            // the text mesh each frame.
            if (words != null && size > 0f && Math.Abs(words.fontSize - size) > 0.05f)
            {
                words.fontSize = size;
            }

            // A size of zero or less means no size fits, so the meter is drawn with no words.
            return size <= 0f ? "" : SolsticeText.Text("hud_heat");
        }

        static void Hide()
        {
            // Clearing the cache makes the next shown frame repaint even if fill and label are
            // unchanged.
            bounds = default;
            shownMilli = -1;
            shownSize = -1;

            if (meter != null && meter.Root != null && meter.Root.gameObject.activeSelf)
            {
                meter.Root.gameObject.SetActive(false);
            }

            // Hiding from a timer that saw the shown -> hidden transition: without
            // this the seam keeps the last rectangle for its whole TTL, and the
            // obstacle the indicator backs away from is a strip nobody can see.
            SeasonIndicator.PublishObstacle();
        }

        static int shownMilli = -1;
        static int shownSize = -1;
        static string shownLabel = "";
        static float shownOccupied = -2f;

        /// <summary>
        /// The root the strip is carried on, whether that root is front or full screen.
        /// </summary>
        static RectTransform HudRoot()
        {
            Hud hud = Hud.instance;
            GameObject root = hud != null ? hud.m_rootObject : null;
            return root != null ? root.transform as RectTransform : null;
        }

        static HudBox Notice(RectTransform hudRoot)
        {
            RectTransform front = KitCanvas.Front as RectTransform;
            Transform stack = front != null ? front.Find("Crucible_NoticeStack") : null;
            // A missing or inactive notice stack gives an empty box, which Place treats as nothing
            // in the way.
            if (!(stack is RectTransform rect) || !rect.gameObject.activeInHierarchy) { return default; }

            var measured = KitHudOccupancy.Measure(hudRoot, rect);
            return measured.Item1
                ? new HudBox(measured.Item2, measured.Item3, measured.Item4, measured.Item5)
                : default;
        }

        /// <summary>
        /// The quickbar's box: the union of the <c>HotkeyBar</c>'s shown elements.
        ///
        /// <para>Found once from the Hud rather than from its name: <c>FindObjectOfType</c>
        /// allocates and sweeps every root, and this runs every half second even when
        /// the bar is hidden for good.</para>
        /// <para>An item that is no longer shown is not counted.</para>
        /// </summary>
        static HudBox Hotbar(RectTransform hudRoot)
        {
            Hud hud = Hud.instance;
            // Searched once, including inactive children; a found bar is kept even when hidden,
            // and a null is searched for again on later calls.
            if (hud != null && hotbar == null) { hotbar = hud.GetComponentInChildren<HotkeyBar>(true); }
            if (hotbar == null) { return default; }

            Transform rack = hotbar.transform;
            HudBox box = default;
            bool found = false;
            // Only active, measurable children count; with none the box stays empty.
            for (int i = 0; i < rack.childCount; i++)
            {
                if (!(rack.GetChild(i) is RectTransform element) ||
                    !element.gameObject.activeInHierarchy) { continue; }

                var measured = KitHudOccupancy.Measure(hudRoot, element);
                if (!measured.Item1) { continue; }

                HudBox have = new HudBox(measured.Item2, measured.Item3, measured.Item4, measured.Item5);
                box = found ? HeatMeterLayout.Union(box, have) : have;
                found = true;
            }

            return box;
        }
    }
}
