/*
 * Shows a HUD plate with the current season name and day in that season, placed by SeasonHudLayout
 * beside the status-effect rows and below space other panels report as occupied. Tick hides the
 * plate whenever Wanted refuses. Otherwise it compares the view and layout inputs against the
 * shown* cache and calls Layout on a change, when the plate is missing or inactive, or once
 * LayoutSeconds have passed. Layout builds the plate on demand with Create, positions it, lets
 * Write refresh the icon and label, then calls PublishObstacle. That publishes an invisible panel
 * over the plate and heat meter. ForgetPlate and Shutdown clear the cache, so the next Layout
 * starts over.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Localization;
using ZalraRia.Solstice.Visuals;

using UnityEngine;
using UnityEngine.UI;
using Tuple = System.Tuple;

namespace ZalraRia.Solstice.Runtime;

public static class SeasonIndicator
{
    /// <summary>
    /// While the plate is shown and nothing changes, Tick still lays it out again once this many
    /// seconds of unscaled time have passed.
    /// </summary>
    private const float LayoutSeconds = 0.5f;
    /// <summary>
    /// Returned by Occupied when neither the plate nor the heat meter is shown, so the flag is
    /// false and all four numbers are zero.
    /// </summary>
    private static readonly System.Tuple<bool, float, float, float, float> Hidden =
        Tuple.Create(false, 0f, 0f, 0f, 0f);

    private static RectTransform plate;
    private static Image plateIcon;
    private static TMPro.TMP_Text plateText;
    /// <summary>
    /// A value of -1 never matches a season that passes Wanted, so the first Tick after a reset
    /// always counts as a content change.
    /// </summary>
    private static int shownSeason = -1;
    private static int shownDay = -1;
    private static string shownText = "";
    private static bool shownIcons;
    private static bool shownIconsKnown;
    /// <summary>
    /// OccupiedBottom returns at least -1, so this -2 sentinel differs by 1, which is more than the
    /// 0.5 tolerance, and forces a layout change.
    /// </summary>
    private static float shownOccupied = -2f;
    /// <summary>
    /// The unscaled time after which the next periodic layout is due.
    /// </summary>
    private static float nextLayout;
    /// <summary>
    /// The box the plate was last placed in, or default while it is hidden.
    /// </summary>
    private static HudBox bounds;
    /// <summary>
    /// The invisible obstacle panel that PublishObstacle keeps over the plate and heat meter.
    /// </summary>
    private static KitHudPanel block;

    public static HudBox Bounds => bounds;
    /// <summary>
    /// activeInHierarchy is false while any parent is inactive, not only when the plate itself is.
    /// </summary>
    public static bool Showing =>
        plate != null && plate.gameObject.activeInHierarchy;

    /// <summary>
    /// Measures the plate live in root space rather than using bounds, merges it with the heat
    /// meter's box and returns (shown, left, top, width, height).
    /// </summary>
    public static System.Tuple<bool, float, float, float, float> Occupied()
    {
        RectTransform parent = Root();
        HudBox mine = default;
        if (parent != null && plate != null)
        {
            var occupancy = KitHudOccupancy.Measure(parent, plate);
            if (occupancy.Item1)
                mine = new HudBox(occupancy.Item2, occupancy.Item3, occupancy.Item4, occupancy.Item5);
        }

        HudBox combined = HeatMeterLayout.Union(mine, SeasonHeatHud.Bounds);
        return combined.Shown
            ? Tuple.Create(true, combined.Left, combined.Top, combined.Width, combined.Height)
            : Hidden;
    }

    public static void Tick()
    {
        SeasonView view;
        if (!Wanted(out view)) { Hide(); return; }

        float now = Time.unscaledTime;
        bool icons = IconsOn();
        float occupied = OccupiedBottom();
        // Only a new season or day counts as a content change, and the label is then rebuilt in
        // Write.
        bool contentChanged = view.Season != shownSeason ||
                              view.DayInSeason != shownDay;
        // A move of the occupied bottom by 0.5 or less is not treated as a layout change.
        bool layoutChanged = !shownIconsKnown || icons != shownIcons ||
                             System.Math.Abs(occupied - shownOccupied) > .5f;
        // The early return needs the plate to exist and be active, so a destroyed or deactivated
        // plate is laid out again on the very next Tick.
        if (!contentChanged && !layoutChanged && plate != null &&
            plate.gameObject.activeSelf && now < nextLayout) return;
        nextLayout = now + LayoutSeconds;
        Layout(view, icons, occupied);
    }

    public static void Shutdown()
    {
        ForgetPlate();
        // Resets the layout cache that ForgetPlate leaves alone, so the next Layout counts as a
        // change.
        shownOccupied = -2f;
        nextLayout = 0f;
        bounds = default;
        block?.Dispose();
        block = null;
    }

    private static void ForgetPlate()
    {
        // Destroying the plate's GameObject also removes the icon and label children, and clearing
        // the shown cache makes Write fill the new plate's label.
        if (plate != null) Object.Destroy(plate.gameObject);
        plate = null;
        plateIcon = null;
        plateText = null;
        shownSeason = -1;
        shownDay = -1;
        shownText = "";
        shownIconsKnown = false;
    }

    private static bool Wanted(out SeasonView view)
    {
        // view is assigned before any check, so the out value is set even when false is returned.
        view = SolsticeSeasons.View;
        var settings = Plugin.Settings;
        if (!Plugin.Ready || settings == null || !view.Available ||
            !CyribexHeadless.AllowsUi || Player.m_localPlayer == null) return false;
        // The range check guards the cast to Season in Write and the sprite lookup in SeasonMarks.
        if (view.Season < 0 || view.Season >= Seasons.Count) return false;
        if (!settings.Get<bool>(SolsticeSettings.Visuals.SeasonIndicator)) return false;
        if (!CrucibleUiPlugin.Active || KitWindows.HudBlocked) return false;
        // The plate stays hidden while the user has hidden the HUD or the minimap, inventory or
        // menu is open.
        if (Hud.IsUserHidden() ||
            Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible()) return false;
        return true;
    }

    private static bool IconsOn()
    {
        var settings = Plugin.Settings;
        return settings != null && settings.Get<bool>(SolsticeSettings.Visuals.SeasonIcons);
    }

    private static float OccupiedBottom()
    {
        RectTransform parent = Root();
        // A return of -1 means no occupancy could be read.
        if (parent == null || ZalraRia.Cyribex.Crucible.Plugin.Services == null) return -1f;
        // The plate width also goes to Place, so the span checked here matches where the plate
        // lands.
        float left = SeasonHudLayout.Left(parent.rect.width, SeasonHudLayout.ChipWidth);
        return KitHudOccupancy.Lowest(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities,
            "com.cyribex.solstice", left, left + SeasonHudLayout.ChipWidth);
    }

    private static void Layout(SeasonView view, bool icons, float occupied)
    {
        RectTransform parent = Root();
        // Without a HUD root, the plate is hidden and its obstacle withdrawn instead of being left
        // at a stale place.
        if (parent == null || !CrucibleUiPlugin.Active) { Hide(); return; }
        bool fresh = false;

        // A plate that lost its label is rebuilt whole: ForgetPlate destroys the old one first.
        if (plate == null || plateText == null)
        {
            ForgetPlate();
            // Without a font, no plate is built, and because plate stays null the next Tick tries
            // again.
            if (KitCanvas.Font == null) return;
            plate = Create(parent);
            fresh = true;
        }
        else if (plate.parent != parent)
            plate.SetParent(parent, false);

        float width = parent.rect.width;
        // A HUD root with no width yet gives nothing to place against, so a later Tick retries.
        if (width < 1f) return;

        HudBox box = SeasonHudLayout.Place(width, SeasonHudLayout.ChipWidth, SeasonHudLayout.ChipHeight, occupied,
            StatusRow(parent));
        // With a top-left anchor and pivot, the box's left and top map straight to the anchored
        // position.
        plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(0f, 1f);
        plate.sizeDelta = new Vector2(box.Width, box.Height);
        // UI y grows upward, so the downward top is negated, for example Top 40 becomes y -40.
        plate.anchoredPosition = new Vector2(box.Left, -box.Top);
        plate.gameObject.SetActive(true);
        // Recording what was laid out lets Tick detect the next change.
        bounds = box;
        shownIcons = icons;
        shownIconsKnown = true;
        shownOccupied = occupied;
        Write(view, fresh);
        // Comes after bounds is updated, so the published obstacle covers the new box.
        PublishObstacle();
    }

    private static void Write(SeasonView view, bool fresh)
    {
        if (plateText == null) return;

        Season season = (Season)view.Season;
        string label = SolsticeText.Format("hud_season",
            SolsticeText.Text(SolsticeTextKeys.SeasonName(season)),
            view.DayInSeason);
        Sprite icon = SeasonMarks.For(season);
        // The icon counts as used only when there is both a sprite and an image to show it in.
        bool iconUsed = icon != null && plateIcon != null;
        if (plateIcon != null)
        {
            plateIcon.sprite = icon;
            plateIcon.enabled = iconUsed;
        }
        RectTransform labelTransform = (RectTransform)plateText.transform;
        // The icon sits 4 units in and is 18 wide, ending at 22, so 24 leaves a small gap, while 8
        // matches the padding set in Create.
        float leftInset = iconUsed ? 24f : 8f;
        // Comparing first avoids reassigning offsetMin on every layout.
        if (labelTransform.offsetMin.x != leftInset)
            labelTransform.offsetMin = new Vector2(leftInset, 1f);

        // SeasonRebuild.Text decides from the reuse flag and the new and shown label, season and
        // day whether to rewrite, and false leaves the shown cache untouched.
        if (!SeasonRebuild.Text(!fresh, label, shownText,
                view.Season, shownSeason, view.DayInSeason, shownDay)) return;
        shownSeason = view.Season;
        shownDay = view.DayInSeason;
        shownText = label;
        // Rich text is off, so tag-like characters in a translated label show literally.
        plateText.richText = false;
        plateText.text = label;
    }

    private static RectTransform Create(RectTransform parent)
    {
        GameObject node = new GameObject(
            "Solstice_Season", typeof(RectTransform), typeof(Image));
        RectTransform rect = (RectTransform)node.transform;
        rect.SetParent(parent, false);
        // The plate uses the same top-left anchoring that Layout positions against.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);

        Image image = node.GetComponent<Image>();
        image.sprite = RoundedFill.Sprite;
        image.type = Image.Type.Sliced;
        KitColor inset = KitPalette.SheetInset;
        image.color = new Color(inset.R, inset.G, inset.B, .92f);
        // Neither the plate nor its children catch raycasts, so HUD clicks pass through.
        image.raycastTarget = false;

        GameObject iconObject = new GameObject(
            "Mark", typeof(RectTransform), typeof(Image));
        RectTransform icon = (RectTransform)iconObject.transform;
        icon.SetParent(rect, false);
        // The icon is anchored to the left edge, centred vertically, 4 units in.
        icon.anchorMin = icon.anchorMax = icon.pivot = new Vector2(0f, .5f);
        icon.anchoredPosition = new Vector2(4f, 0f);
        icon.sizeDelta = new Vector2(18f, 18f);
        plateIcon = iconObject.GetComponent<Image>();
        plateIcon.raycastTarget = false;
        // The icon stays hidden until Write gives it a sprite.
        plateIcon.enabled = false;

        TMPro.TMP_Text text = KitCanvas.Text(rect, "Label", "", 15f,
            KitUnity.Colour(KitPalette.SheetLabel), TMPro.TextAlignmentOptions.Center,
            false);
        RectTransform textTransform = (RectTransform)text.transform;
        textTransform.anchorMin = Vector2.zero;
        textTransform.anchorMax = Vector2.one;
        // 8 units of side padding and 1 of vertical padding, and Write moves the left edge when an
        // icon shows.
        textTransform.offsetMin = new Vector2(8f, 1f);
        textTransform.offsetMax = new Vector2(-8f, -1f);
        text.richText = false;
        KitCanvas.Fit(text);
        plateText = text;
        return rect;
    }

    private static RectTransform Root()
    {
        Hud local = Hud.instance;
        GameObject root = local != null ? local.m_rootObject : null;
        // Returns null when there is no HUD or its root is not a RectTransform.
        return root != null ? root.transform as RectTransform : null;
    }

    // Measures the live status-effect rows and returns their combined box.
    // An empty status list must NOT turn into fake occupancy, or the plate
    // would move for no good reason.
    internal static HudBox StatusRow(RectTransform root)
    {
        Hud local = Hud.instance;
        RectTransform status = local != null ? local.m_statusEffectListRoot : null;
        // A missing or inactive status list gives the default box, which is not shown.
        if (root == null || status == null || !status.gameObject.activeInHierarchy)
            return default;

        bool have = false;
        float left = 0f, top = 0f, right = 0f, bottom = 0f;
        // Unites the root-space boxes of active rows, for example (10,20,30,30) and (45,20,30,30)
        // give left 10, right 75 and the box (10,20,65,30).
        for (int i = 0; i < status.childCount; i++)
        {
            RectTransform child = status.GetChild(i) as RectTransform;
            if (child == null || !child.gameObject.activeInHierarchy) continue;
            var occupancy = KitHudOccupancy.Measure(root, child);
            if (!occupancy.Item1) continue;
            float itemLeft = occupancy.Item2;
            float itemTop = occupancy.Item3;
            float itemRight = itemLeft + occupancy.Item4;
            float itemBottom = itemTop + occupancy.Item5;
            if (!have)
            {
                left = itemLeft; top = itemTop; right = itemRight; bottom = itemBottom;
                have = true;
            }
            else
            {
                if (itemLeft < left) left = itemLeft;
                if (itemTop < top) top = itemTop;
                if (itemRight > right) right = itemRight;
                if (itemBottom > bottom) bottom = itemBottom;
            }
        }

        if (have) return new HudBox(left, top, right - left, bottom - top);

        // Without active rows, only accept the status root's own rect when it
        // is narrower than half the HUD.
        var fallback = KitHudOccupancy.Measure(root, status);
        // The fallback is rejected when it cannot be measured or is at least half the HUD wide,
        // for example 1000 wide on a 1920 HUD.
        if (!fallback.Item1 || fallback.Item4 >= root.rect.width * .5f)
            return default;
        return new HudBox(fallback.Item2, fallback.Item3,
            fallback.Item4, fallback.Item5);
    }

    // Publishes an invisible HUD panel covering the plate and the heat meter
    // after every layout, so other plugins can lay out around them.
    internal static void PublishObstacle()
    {
        if (!CyribexHeadless.AllowsUi) return;

        RectTransform parent = Root();
        HudBox visible = HeatMeterLayout.Union(bounds, SeasonHeatHud.Bounds);

        // A block whose root object was destroyed is disposed so that it is created again below.
        if (block != null && block.Root == null) { block.Dispose(); block = null; }

        // With no root, nothing visible or the UI kit inactive, an existing block is only updated,
        // not destroyed.
        if (parent == null || !visible.Shown || !CrucibleUiPlugin.Active)
        {
            if (block != null) block.Update(false, false, 1f, 0f);
            return;
        }

        if (block == null)
        {
            block = KitHudPanel.Create(parent, "Solstice_HudBlock",
                new Vector2(visible.Width, visible.Height), new Vector2(visible.Left, visible.Top),
                "com.cyribex.solstice", "Solstice_SeasonPlate");
            if (block == null || block.Root == null) return;
        }
        else if (block.Root.parent != parent)
            block.Root.SetParent(parent, false);

        // The block is kept at least 8 by 8 even when the visible area is thinner.
        block.Root.sizeDelta = new Vector2(System.Math.Max(8f, visible.Width),
            System.Math.Max(8f, visible.Height));
        block.SetPosition(new Vector2(visible.Left, visible.Top));
        block.Update(true, false, 1f, 0f);
        // The block only marks occupied space: fully transparent, with its
        // background image disabled and not catching raycasts.
        CanvasGroup cg = block.Root.GetComponent<CanvasGroup>();
        if (cg != null) cg.alpha = 0f;
        Image bg = KitPanel.Background(block.Root);
        if (bg != null) { bg.enabled = false; bg.raycastTarget = false; }
    }

    private static void Hide()
    {
        // Clearing bounds leaves only the heat meter in the obstacle published below.
        bounds = default;
        shownIconsKnown = false;
        shownOccupied = -2f;
        // The plate is only deactivated, not destroyed, so its label cache survives, while the
        // reset layout cache forces a full layout once it shows again.
        if (plate != null && plate.gameObject.activeSelf) plate.gameObject.SetActive(false);
        PublishObstacle();
    }
}
