/*
 * Each tick reads the current season view and the visual settings, reduces them to a stamp, and
 * repaints only when that stamp changes or a new scene has set the dirty flag. A repaint scans
 * every loaded material and classifies new ones through SeasonVisualSelection. It caches their
 * original shader values by instance id and writes tinted values computed from those originals.
 * Materials that are no longer found are restored and dropped from the cache. The two minimap
 * images are tinted separately against their own stored colours, and Clear and Shutdown write
 * every cached value back. Initialize must run first, because Tick does nothing until it has
 * resolved the shader property ids.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Effects;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Visuals;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Solstice.Runtime;

// Paints the season on the materials the renderer already holds. No Terrain call, so no mesh rebuild.
// The stamp stops the drawing running twice on one state.
public static class SeasonVisuals
{
    /// <summary>
    /// Targets whose colour property Paint tints. ColorMask adds WaterSurface only to decide which
    /// materials have their original colour read when they are cached.
    /// </summary>
    private const VisualTarget WorldColor = VisualTarget.Grass | VisualTarget.Leaf | VisualTarget.Terrain;
    private const VisualTarget ColorMask = WorldColor | VisualTarget.WaterSurface;
    /// <summary>
    /// A material with any of these bits counts as water in the totals that Note checks.
    /// </summary>
    private const VisualTarget WaterMask = VisualTarget.ShallowWater | VisualTarget.WaterTop | VisualTarget.WaterFoam | VisualTarget.WaterRipple | VisualTarget.WaterSurface;

    private static CyribexLog? log;
    /// <summary>
    /// Holds the original values, keyed by Material.GetInstanceID(), captured the first time a
    /// material is classified. Restore writes these back, so an existing entry is never refreshed
    /// from a material that may already be painted.
    /// </summary>
    private static readonly Dictionary<int, Kept> cache = new();

    // Seen this pass. A cached key not seen again is restored and dropped.
    private static readonly HashSet<int> seen = new();
    /// <summary>
    /// Keys gathered while the cache is enumerated and removed afterwards, since a Dictionary
    /// cannot be changed during enumeration.
    /// </summary>
    private static readonly List<int> drop = new();

    /// <summary>
    /// Property ids, resolved once in Initialize.
    /// </summary>
    private static int colorId;
    private static int snowId;
    private static int shallowId;
    private static int topId;
    private static int foamId;
    private static int rippleId;
    /// <summary>
    /// ready means the ids exist. applied means something may be painted and must be restored.
    /// mapReady means a minimap was found since the last map restore. dirty forces the next Tick to
    /// repaint. warned keeps the exception warning to one until Shutdown.
    /// </summary>
    private static bool ready;
    private static bool applied;
    private static bool mapReady;
    private static bool dirty = true;
    private static bool warned;

    /// <summary>
    /// Each "found nothing" message is logged at most once until Shutdown.
    /// </summary>
    private static bool loggedGrass;
    private static bool loggedTerrain;
    private static bool loggedSnow;
    private static bool loggedWater;
    private static bool loggedMap;

    /// <summary>
    /// Inputs of one paint pass; an equal stamp would produce the same output, so the pass is
    /// skipped. Snow cover is held in thousandths so that drift below 0.0005 does not count as a
    /// change.
    /// </summary>
    private readonly struct Stamp : IEquatable<Stamp>
    {
        public Stamp(int season, int snowMilli, bool frozen, bool world, bool snow, bool water, bool map)
        {
            Season = season;
            SnowMilli = snowMilli;
            Frozen = frozen;
            World = world;
            Snow = snow;
            Water = water;
            Map = map;
        }

        public int Season { get; }

        public int SnowMilli { get; }

        public bool Frozen { get; }

        public bool World { get; }

        public bool Snow { get; }

        public bool Water { get; }

        public bool Map { get; }

        public bool Equals(Stamp other) =>
            Season == other.Season && SnowMilli == other.SnowMilli && Frozen == other.Frozen && World == other.World &&
            Snow == other.Snow && Water == other.Water && Map == other.Map;

        public override bool Equals(object? obj) => obj is Stamp s && Equals(s);

        /// <summary>
        /// Only Season is hashed; equal stamps always share a season, so equal values still get
        /// equal hashes.
        /// </summary>
        public override int GetHashCode() => Season;
    }

    /// <summary>
    /// Original values of one material. Only fields whose target bit is set are read from the
    /// material; the rest stay default and are never written.
    /// </summary>
    private struct Kept
    {
        public Material? Material;
        public VisualTarget Target;
        public Color Color;
        public float Snow;
        public Color Shallow;
        public Color Top;
        public Color Foam;
        public float Ripple;
    }

    /// <summary>
    /// Stamp of the last pass, or default after Clear or Shutdown.
    /// </summary>
    private static Stamp drawn;

    /// <summary>
    /// Original colour of each minimap image, with the image it was read from; the stored flag says
    /// whether the colour is valid.
    /// </summary>
    private static Color smallOriginal;
    private static Color largeOriginal;
    private static bool smallStored;
    private static bool largeStored;
    private static RawImage? smallImage;
    private static RawImage? largeImage;

    public static void Initialize(CyribexLog logger)
    {
        log = logger;
        // Headless runs keep ready false, so Tick never paints, though the logger is still kept.
        if (!CyribexHeadless.AllowsUi)
        {
            return;
        }

        colorId = Shader.PropertyToID(SeasonShader.Color);
        snowId = Shader.PropertyToID(SeasonShader.SnowLevel);
        shallowId = Shader.PropertyToID(SeasonShader.Shallow);
        topId = Shader.PropertyToID(SeasonShader.Top);
        foamId = Shader.PropertyToID(SeasonShader.Foam);
        rippleId = Shader.PropertyToID(SeasonShader.Ripple);
        ready = true;
        dirty = true;
    }

    // World load only. Never the main menu, which is not a game world.
    public static void Invalidate()
    {
        dirty = true;
    }

    public static void Tick()
    {
        // Without a UI or a local player any paint is undone first. This check comes before ready
        // so that restoring does not depend on it.
        if (!CyribexHeadless.AllowsUi || Player.m_localPlayer == null)
        {
            if (applied)
            {
                Clear();
            }

            return;
        }

        if (!ready)
        {
            return;
        }

        SolsticeConfig? config = Plugin.Settings;
        SeasonView view = SolsticeSeasons.View;
        // A season index outside 0 to Seasons.Count - 1 is treated like an unavailable view.
        if (config == null || !config.Get(SolsticeSettings.General.Enabled) || !view.Available || view.Season is < 0 or >= Seasons.Count)
        {
            if (applied)
            {
                Clear();
            }

            return;
        }

        Season season = (Season)view.Season;
        bool world = config.Get(SolsticeSettings.Visuals.WorldTint);
        bool snow = config.Get(SolsticeSettings.Visuals.SnowCover);
        bool water = config.Get(SolsticeSettings.Visuals.FrozenWater);
        bool map = config.Get(SolsticeSettings.Visuals.MinimapTint);
        float cover = snow ? ClimateRules.SnowCover(season, view.DayInSeason, view.DaysInSeason, false, false) : 0f;
        bool frozen = water && ClimateRules.WaterFrozen(season, view.DayInSeason);

        // For example, a cover of 0.4567 gives 457, and a later 0.4571 also gives 457, so that
        // tick repaints nothing.
        Stamp now = new((int)season, snow ? Milli(cover) : 0, frozen, world, snow, water, map);
        if (!dirty && now.Equals(drawn))
        {
            // The stamp matches, but the minimap may have appeared since the last pass, so only
            // the map is retried.
            if (map && !mapReady)
            {
                ApplyMap(season, true);
            }

            return;
        }

        // Cleared before painting, and the stamp is recorded even on failure, so a pass that
        // throws is not retried on every frame.
        dirty = false;

        // All features off: restore once and record the stamp, so later ticks return at the
        // equality check.
        if (!world && !snow && !water && !map)
        {
            if (applied)
            {
                Clear();
            }

            drawn = now;
            return;
        }

        try
        {
            Apply(season, cover, frozen, world, snow, water);
            ApplyMap(season, map);
            applied = true;
            drawn = now;
        }
        catch (Exception exception)
        {
            // applied keeps its earlier value, so a partial paint from a failed pass is only
            // undone if an earlier pass succeeded.
            drawn = now;
            if (warned)
            {
                return;
            }

            warned = true;
            // Only the exception type name is logged.
            log?.Warning("Season visuals: " + exception.GetType().Name);
        }
    }

    public static void Shutdown()
    {
        // Restore errors are logged and not rethrown. The state below is reset either way, so a
        // later Initialize starts clean.
        try
        {
            if (applied || cache.Count > 0)
            {
                Clear();
            }
        }
        catch (Exception exception)
        {
            log?.Warning("Season visuals restore: " + exception.GetType().Name);
        }

        ready = false;
        dirty = true;
        warned = false;
        drawn = default;
        loggedGrass = loggedTerrain = loggedSnow = loggedWater = loggedMap = false;
        log = null;
    }

    /// <summary>
    /// Summarises the last drawn stamp. World and Water with Frozen give "visuals: world tint ice
    /// tint"; "visuals: on" is the fallback when no flag is set.
    /// </summary>
    public static string Describe()
    {
        if (!applied)
        {
            return "visuals: off";
        }

        string words = "visuals:";
        if (drawn.World)
        {
            words += " world tint";
        }

        if (drawn.Snow)
        {
            words += " snow";
        }

        if (drawn.Water)
        {
            words += drawn.Frozen ? " ice tint" : " water";
        }

        if (drawn.Map)
        {
            words += " map";
        }

        return words == "visuals:" ? "visuals: on" : words;
    }

    private static void Apply(Season season, float cover, bool frozen, bool world, bool snow, bool water)
    {
        SeasonFrame.Mark(SeasonFrameSystem.VisualsRepaint);
        int grass = 0;
        int leafCount = 0;
        int terrain = 0;
        int snowCount = 0;
        int waterCount = 0;
        seen.Clear();

        // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, so unused
        // materials are classified and painted too.
        foreach (Material? material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (material == null)
            {
                continue;
            }

            string name = material.name;
            int id = material.GetInstanceID();
            // Classification and capture happen once per instance id; later passes reuse the
            // cached originals.
            if (!cache.TryGetValue(id, out Kept kept))
            {
                Shader? shader = material.shader;
                if (shader == null)
                {
                    continue;
                }

                bool hasColor = material.HasProperty(colorId);
                bool hasSnow = material.HasProperty(snowId);
                bool hasShallow = material.HasProperty(shallowId);
                bool hasTop = material.HasProperty(topId);
                bool hasFoam = material.HasProperty(foamId);
                bool hasRipple = material.HasProperty(rippleId);

                VisualTarget target = SeasonVisualSelection.Select(shader.name, name, hasColor, hasSnow, hasShallow, hasFoam, hasRipple, hasTop);
                // Unmatched materials are not cached, so they are classified again on every pass.
                if (target == VisualTarget.None)
                {
                    continue;
                }

                kept = new Kept
                {
                    Material = material,
                    Target = target,
                    Color = (target & ColorMask) == 0 ? default : material.GetColor(colorId),
                    Snow = (target & VisualTarget.Snow) == 0 ? 0f : material.GetFloat(snowId),
                    Shallow = (target & VisualTarget.ShallowWater) == 0 ? default : material.GetColor(shallowId),
                    Top = (target & VisualTarget.WaterTop) == 0 ? default : material.GetColor(topId),
                    Foam = (target & VisualTarget.WaterFoam) == 0 ? default : material.GetColor(foamId),
                    Ripple = (target & VisualTarget.WaterRipple) == 0 ? 0f : material.GetFloat(rippleId)
                };
                cache[id] = kept;
            }

            seen.Add(id);
            // Every matched material is painted on each pass, including unchanged ones.
            Paint(in kept, season, cover, frozen, world, snow, water);
            if ((kept.Target & VisualTarget.Grass) != 0) grass++;
            if ((kept.Target & VisualTarget.Leaf) != 0) leafCount++;
            if ((kept.Target & VisualTarget.Terrain) != 0) terrain++;
            if ((kept.Target & VisualTarget.Snow) != 0) snowCount++;
            if ((kept.Target & WaterMask) != 0) waterCount++;
        }

        drop.Clear();
        foreach (KeyValuePair<int, Kept> pair in cache)
        {
            // An entry is dropped if its material was not found this pass or has been destroyed.
            // Only a live material is restored.
            if (!seen.Contains(pair.Key) || pair.Value.Material == null)
            {
                if (pair.Value.Material != null)
                {
                    Kept gone = pair.Value;
                    Restore(in gone);
                }

                drop.Add(pair.Key);
            }
        }

        for (int i = 0; i < drop.Count; i++)
        {
            cache.Remove(drop[i]);
        }

        Note(world, grass, leafCount, terrain, snow, snowCount, water, waterCount);
    }

    private static void Note(bool world, int grass, int leaf, int terrain, bool snow, int snowCount, bool water, int waterCount)
    {
        // Skipped until a ZNetScene exists, so empty counts outside a world are not logged.
        if (ZNetScene.instance == null)
        {
            return;
        }

        if (world && grass == 0 && leaf == 0 && !loggedGrass)
        {
            loggedGrass = true;
            log?.Info("World tint found no grass or leaf material with _Color. Those colors stay the game's.");
        }

        if (world && terrain == 0 && !loggedTerrain)
        {
            loggedTerrain = true;
            log?.Info("World tint found no terrain material with _Color. Ground color stays the game's.");
        }

        if (snow && snowCount == 0 && !loggedSnow)
        {
            loggedSnow = true;
            log?.Info("Snow cover found no material with _SnowLevel. Ground snow is the terrain mesh. Solstice does not save snow onto buildings.");
        }

        if (water && waterCount == 0 && !loggedWater)
        {
            loggedWater = true;
            log?.Info("Frozen water found no shallow color, top color, foam or ripple distance. The water stays the game's. Solstice does not add ice you can walk on.");
        }
    }

    /// <summary>
    /// Every value written derives from the cached originals, never from the material's current
    /// value, so repeated passes do not compound the tint. With all flags false, each branch writes
    /// the original back.
    /// </summary>
    private static void Paint(in Kept kept, Season season, float cover, bool frozen, bool world, bool snow, bool water)
    {
        Material? material = kept.Material;
        if (material == null)
        {
            return;
        }

        VisualTarget target = kept.Target;
        if ((target & WorldColor) != 0)
        {
            // When several bits are set, Leaf wins over Terrain, and Terrain over Grass.
            TintChannel channel = (target & VisualTarget.Leaf) != 0 ? TintChannel.Leaf
                : (target & VisualTarget.Terrain) != 0 ? TintChannel.Terrain
                : TintChannel.Grass;

            // While snow lies, the colour stays the game's.
            Color color = world && !(snow && cover > 0f) ? Tint(kept.Color, channel, season, false) : kept.Color;
            material.SetColor(colorId, color);
        }

        if ((target & VisualTarget.Snow) != 0)
        {
            material.SetFloat(snowId, snow ? SeasonTint.SnowApply(kept.Snow, cover) : kept.Snow);
        }

        if ((target & VisualTarget.ShallowWater) != 0)
        {
            material.SetColor(shallowId, water ? Tint(kept.Shallow, TintChannel.ShallowWater, season, frozen) : kept.Shallow);
        }

        if ((target & VisualTarget.WaterTop) != 0)
        {
            material.SetColor(topId, water ? Ice(kept.Top, frozen, SeasonTint.SurfaceIceBlend) : kept.Top);
        }

        if ((target & VisualTarget.WaterFoam) != 0)
        {
            material.SetColor(foamId, water ? Ice(kept.Foam, frozen, SeasonTint.FoamIceBlend) : kept.Foam);
        }

        if ((target & VisualTarget.WaterRipple) != 0)
        {
            material.SetFloat(rippleId, water ? SeasonTint.CalmRipple(kept.Ripple, frozen) : kept.Ripple);
        }
    }

    private static void Restore(in Kept kept)
    {
        // With every flag false, the season and cover are never used and each cached original is
        // written back.
        Paint(in kept, Season.Spring, 0f, false, false, false, false);
    }

    // Tints the map images themselves.
    private static void ApplyMap(Season season, bool on)
    {
        Minimap? map = Minimap.instance;
        if (map == null)
        {
            // Clearing mapReady makes each tick with an unchanged stamp retry until the minimap
            // exists.
            mapReady = false;
            return;
        }

        TintImage(map.m_mapImageSmall, ref smallImage, ref smallOriginal, ref smallStored, on, season);
        TintImage(map.m_mapImageLarge, ref largeImage, ref largeOriginal, ref largeStored, on, season);
        mapReady = true;

        // Logged once, only if both images are absent inside a world.
        if (on && map.m_mapImageSmall == null && map.m_mapImageLarge == null && !loggedMap && ZNetScene.instance != null)
        {
            loggedMap = true;
            log?.Info("Minimap tint found no map image. The maps stay the game's.");
        }
    }

    /// <summary>
    /// Tints from the stored original and never from the image's current colour. If a different
    /// image has replaced the kept one, the old image gets its colour back before the new image's
    /// colour is captured.
    /// </summary>
    private static void TintImage(
        RawImage? image,
        ref RawImage? keptImage,
        ref Color original,
        ref bool stored,
        bool on,
        Season season)
    {
        if (image == null)
        {
            return;
        }

        if (stored && keptImage != image)
        {
            if (keptImage != null)
            {
                keptImage.color = original;
            }

            stored = false;
        }

        if (!stored)
        {
            original = image.color;
            keptImage = image;
            stored = true;
        }

        image.color = on ? Tint(original, TintChannel.Map, season, false) : original;
        if (on)
        {
            SeasonFrame.Mark(SeasonFrameSystem.MinimapTint);
        }
    }

    private static void RestoreMap()
    {
        // Only images with a stored original are written back. All map state is then forgotten, so
        // the next tint captures fresh originals.
        bool changed = false;
        if (smallStored && smallImage != null)
        {
            smallImage.color = smallOriginal;
            changed = true;
        }

        if (largeStored && largeImage != null)
        {
            largeImage.color = largeOriginal;
            changed = true;
        }

        if (changed)
        {
            SeasonFrame.Mark(SeasonFrameSystem.MinimapTint);
        }

        smallStored = false;
        largeStored = false;
        smallImage = null;
        largeImage = null;
        mapReady = false;
    }

    private static void Clear()
    {
        // The repaint mark is raised only when there are cached materials to restore.
        if (cache.Count > 0)
        {
            SeasonFrame.Mark(SeasonFrameSystem.VisualsRepaint);
        }

        foreach (KeyValuePair<int, Kept> pair in cache)
        {
            if (pair.Value.Material != null)
            {
                Kept kept = pair.Value;
                Restore(in kept);
            }
        }

        // After the cache is emptied, the next Apply captures every material again from its
        // current, restored values.
        cache.Clear();
        seen.Clear();
        RestoreMap();
        applied = false;
        // Nothing is painted now, so the next pass must not match the old stamp.
        drawn = default;
    }

    private static Color Tint(Color original, TintChannel channel, Season season, bool frozen)
    {
        // Only RGB passes through SeasonTint; the original alpha is kept.
        Rgb colour = SeasonTint.Apply(channel, season, new Rgb(original.r, original.g, original.b), frozen);
        return new Color(colour.R, colour.G, colour.B, original.a);
    }

    private static Color Ice(Color original, bool frozen, float blend)
    {
        Rgb colour = SeasonTint.FreezeAmount(new Rgb(original.r, original.g, original.b), frozen, blend);
        return new Color(colour.R, colour.G, colour.B, original.a);
    }

    private static int Milli(float cover)
    {
        // NaN and non-positive covers map to 0; 0.0004 also rounds to 0, which matches the value
        // used when snow is off.
        if (float.IsNaN(cover) || cover <= 0f)
        {
            return 0;
        }

        int value = (int)Math.Round(cover * 1000d);
        return value < 0 ? 0 : value;
    }
}

// A new scene brings new materials, so the next tick paints again.
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class SeasonVisualScene
{
    /// <summary>
    /// Runs after every ZNetScene Awake and sets the dirty flag, so the next Tick repaints even if
    /// the stamp is unchanged.
    /// </summary>
    private static void Postfix() => SeasonVisuals.Invalidate();
}
