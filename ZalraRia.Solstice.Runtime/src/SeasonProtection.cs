using System.Collections.Generic;
using ZalraRia.Solstice;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Effects;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace ZalraRia.Solstice.Runtime;

/// <summary>
/// Decides whether a position is spared the season's effects: indoors, in the Ashlands or Deep North, high in the mountains, or under a shield.
/// </summary>
public static class SeasonProtection
{
    /// <summary>
    /// Caps each cache. Reaching the cap clears the whole cache instead of evicting single entries.
    /// </summary>
    private const int CacheLimit = 15000;

    // Biome and height never change, so they are remembered per position. Shield results are kept until the shields change.
    private static readonly Dictionary<Vector2, (bool AshlandsOrDeepNorth, bool HighMountain)> IgnoredTerrain = new();
    private static readonly Dictionary<Vector3, bool> ShieldedPlaces = new();
    private static int shieldChangeId;
    private static int shieldGeneratorCache;

    public static bool IsProtected(Vector3 position)
    {
        Season? season = SolsticeSeasons.Current;
        // With no season, nothing is protected.
        if (season == null) return false;
        bool inside = Character.InInterior(position);
        bool ashlandsOrDeepNorth = false, highMountain = false;
        if (!inside) Terrain(position, out ashlandsOrDeepNorth, out highMountain);
        // The shield is checked last and only when no cheaper rule already applies.
        bool shielded = !inside && !ashlandsOrDeepNorth && !highMountain && IsShielded(position);
        return SolsticeSeasons.Protection.Decide(new PositionFacts(inside, ashlandsOrDeepNorth, highMountain, shielded), season.Value) != PositionProtection.None;
    }

    /// <summary>Whether the position lies inside a heat area, for the crops that heat protects.</summary>
    public static bool ProtectedWithHeat(Vector3 position) => SolsticeSeasons.HeatProtectsCrops && EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, 0f);

    /// <summary>Whether the position lies in the Ashlands, the Deep North or high in the mountains, remembered per position.</summary>
    private static void Terrain(Vector3 position, out bool ashlandsOrDeepNorth, out bool highMountain)
    {
        ashlandsOrDeepNorth = highMountain = false;
        if (WorldGenerator.instance is not { } generator) return;
        Vector2 key = new(position.x, position.z);
        // Keys are exact x/z floats, so only the same position hits the cache.
        if (IgnoredTerrain.TryGetValue(key, out var known)) { (ashlandsOrDeepNorth, highMountain) = known; return; }
        // The cache is emptied before inserting once the cap is passed.
        if (IgnoredTerrain.Count > CacheLimit) IgnoredTerrain.Clear();
        switch (generator.GetBiome(position))
        {
            case Heightmap.Biome.AshLands:
            case Heightmap.Biome.DeepNorth:
                ashlandsOrDeepNorth = true;
                break;
            case Heightmap.Biome.Mountain:
                highMountain = generator.GetBaseHeight(position.x, position.z, false) > 0.45000002f;
                break;
        }
        IgnoredTerrain[key] = (ashlandsOrDeepNorth, highMountain);
    }

    /// <summary>The game's own shield rule, kept per position until the shields change, and skipped in seasons where shields do not protect.</summary>
    private static bool IsShielded(Vector3 position)
    {
        // In seasons where shields do not protect, the result is false and nothing is cached.
        if (SolsticeSeasons.Current is { } season && !SolsticeSeasons.Protection.ShieldActive(season)) return false;
        int change = ShieldGenerator.m_instanceChangeID;
        // Any shield change makes every cached result stale.
        if (shieldChangeId != change) { ShieldedPlaces.Clear(); shieldChangeId = change; }
        if (ShieldedPlaces.TryGetValue(position, out var known)) return known;
        if (ShieldedPlaces.Count > CacheLimit) ShieldedPlaces.Clear();
        // Passes the game's cache counter along so repeated lookups stay cheap.
        bool shielded = ShieldGenerator.IsInsideShieldCached(position, ref shieldGeneratorCache);
        ShieldedPlaces[position] = shielded;
        return shielded;
    }

    /// <summary>
    /// Empties all caches and change counters, so the next lookup starts fresh.
    /// </summary>
    public static void Reset()
    {
        IgnoredTerrain.Clear();
        ShieldedPlaces.Clear();
        shieldChangeId = 0;
        shieldGeneratorCache = 0;
    }
}
