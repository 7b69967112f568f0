// Stand-in for the game's environment, world generation, terrain chunks, clutter and music
// (global namespace, as in the game). Update methods do the game's plain work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class EnvSetup
{
    public string m_name = "";
    public bool m_isWet, m_isCold, m_isColdAtNight, m_isFreezing;
    public Color m_fogColorNight = new Color(0.2f, 0.2f, 0.3f), m_sunColorNight = new Color(0.3f, 0.3f, 0.4f);
    public Color m_sunColorDay = Color.white, m_ambColorDay = new Color(0.6f, 0.6f, 0.6f), m_fogColorSunDay = new Color(0.8f, 0.8f, 0.8f);
    public float m_lightIntensityDay = 1f;
    public float m_windMin = 0.1f, m_windMax = 0.5f;
    public string m_ambientMusic = "";

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public sealed class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
}

public sealed class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>The biome a weather roll is made for.</summary>
public sealed class BiomeSector
{
    public BiomeSector(Heightmap.Biome biome) { Biome = biome; }
    public Heightmap.Biome Biome { get; }
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 666L;
    public long m_environmentPeriod;
    public float m_transitionDuration = 2f;
    public string m_forceEnv = "";
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public EnvSetup m_currentEnv, m_nextEnv, m_prevEnv;
    public Light m_dirLight;

    public int GetCurrentDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome) => m_biomes.Find(b => b.m_biome == biome);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
        => GetBiomeEnvSetup(biome.Biome)?.m_environments ?? new List<EnvEntry>();

    public void QueueEnvironment(EnvSetup env)
    {
        m_prevEnv = m_currentEnv;
        m_nextEnv = env;
    }

    /// <summary>
    /// The duration is ignored and the next environment replaces the current one at once, while the
    /// game blends between the two environments over that time.
    /// </summary>
    public void InterpolateEnvironment(float duration)
    {
        if (m_nextEnv == null) return;
        m_currentEnv = m_nextEnv;
        m_nextEnv = null;
    }

    /// <summary>Each frame: a forced environment wins; otherwise a new period rolls the local biome's list.</summary>
    public void UpdateEnvironment(Heightmap.Biome biome)
    {
        if (ZNet.instance == null) return;
        string forced = !string.IsNullOrEmpty(m_debugEnv) ? m_debugEnv : m_forceEnv;
        if (!string.IsNullOrEmpty(forced))
        {
            EnvSetup env = GetEnv(forced);
            if (env != null && env != m_currentEnv) { QueueEnvironment(env); InterpolateEnvironment(m_transitionDuration); }
            return;
        }
        long period = (long)(ZNet.instance.GetTimeSeconds() / m_environmentDuration);
        if (period == m_environmentPeriod && m_currentEnv != null) return;
        m_environmentPeriod = period;
        List<EnvEntry> list = GetAvailableEnvironments(new BiomeSector(biome)).Where(e => e != null && (e.m_env ?? GetEnv(e.m_environment)) != null).ToList();
        if (list.Count == 0) return;
        var roll = new System.Random((int)period);
        float pick = (float)roll.NextDouble() * list.Sum(e => e.m_weight);
        EnvEntry chosen = list[list.Count - 1];
        foreach (EnvEntry entry in list)
        {
            if (pick < entry.m_weight) { chosen = entry; break; }
            pick -= entry.m_weight;
        }
        QueueEnvironment(chosen.m_env ?? GetEnv(chosen.m_environment));
        InterpolateEnvironment(m_transitionDuration);
    }

    public string GetAmbientMusic() => m_currentEnv?.m_ambientMusic ?? "";

    /// <summary>
    /// Wind here always blows along +x at the mean of the environment's minimum and maximum, while
    /// the game's wind turns and changes strength over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetWindForce() => new Vector3(1f, 0f, 0f) * EnvironmentWind();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindIntensity() => EnvironmentWind();

    private float EnvironmentWind() => m_currentEnv != null ? (m_currentEnv.m_windMin + m_currentEnv.m_windMax) / 2f : 0f;

    public bool IsWet() => m_currentEnv != null && m_currentEnv.m_isWet;
    public static bool IsCold() => instance?.m_currentEnv != null && instance.m_currentEnv.m_isCold;
    public static bool IsFreezing() => instance?.m_currentEnv != null && instance.m_currentEnv.m_isFreezing;
}

public sealed class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> all = new List<Heightmap>();
    /// <summary>The biomes at this chunk's corners, and the colours the last rebuild gave them.</summary>
    public List<Biome> m_cornerBiomes = new List<Biome>();
    public List<Color32> m_renderColors = new List<Color32>();

    private void Awake() => all.Add(this);
    private void OnDestroy() => all.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => all;

    /// <summary>
    /// Only refills m_renderColors from the corner biomes, while the game also rebuilds the
    /// terrain's render mesh here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        m_renderColors.Clear();
        foreach (Biome biome in m_cornerBiomes) m_renderColors.Add(GetBiomeColor(biome));
    }

    /// <summary>The terrain's biome mask colour: red for the mountain mask, green for the lowland mask.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Mountain: case Biome.DeepNorth: return new Color32(255, 0, 0, 255);
            case Biome.Swamp: return new Color32(0, 0, 255, 255);
            case Biome.BlackForest: return new Color32(0, 0, 0, 255);
            case Biome.Plains: return new Color32(0, 0, 0, 128);
            case Biome.AshLands: return new Color32(255, 0, 0, 128);
            case Biome.Mistlands: return new Color32(0, 0, 255, 128);
            default: return new Color32(0, 0, 0, 0);
        }
    }
}

public sealed class WorldGenerator
{
    /// <summary>A round area of the world with its own biome and base height.</summary>
    public sealed class Zone
    {
        public Vector3 m_center;
        public float m_radius;
        public Heightmap.Biome m_biome;
        public float m_height;
    }

    public static WorldGenerator instance;
    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;
    public float m_defaultHeight = 0.1f;
    public List<Zone> m_zones = new List<Zone>();

    private Zone At(float x, float z) => m_zones.LastOrDefault(a => Vector3.Distance(new Vector3(a.m_center.x, 0, a.m_center.z), new Vector3(x, 0, z)) <= a.m_radius);
    public Heightmap.Biome GetBiome(Vector3 point) => At(point.x, point.z)?.m_biome ?? m_defaultBiome;
    public float GetBaseHeight(float x, float z, bool menuTerrain) => At(x, z)?.m_height ?? m_defaultHeight;
}

public sealed class ClutterSystem : MonoBehaviour
{
    public sealed class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public int m_amount = 10;
        public Heightmap.Biome m_biome;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    /// <summary>How many times the placed clutter was thrown away to regrow.</summary>
    public int m_clears;

    /// <summary>
    /// Only counts the call, while the game's ClearAll throws away the clutter it has placed so
    /// that it is placed again.
    /// </summary>
    public void ClearAll() => m_clears++;
}

public sealed class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4 }

    private static readonly List<EffectArea> areas = new List<EffectArea>();
    public Type m_type = Type.Heat;
    public float m_radius = 3f;

    private void Awake() => areas.Add(this);
    private void OnDestroy() => areas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
        => areas.FirstOrDefault(a => a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius);
}

public sealed class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> shields = new List<ShieldGenerator>();
    public static int m_instanceChangeID;
    public float m_radius = 10f;

    private void Awake() { shields.Add(this); m_instanceChangeID++; }
    private void OnDestroy() { shields.Remove(this); m_instanceChangeID++; }

    public static bool IsInsideShieldCached(Vector3 point, ref int cache)
        => shields.Any(s => s != null && Vector3.Distance(s.transform.position, point) <= s.m_radius);
}

public sealed class MusicMan : MonoBehaviour
{
    public sealed class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    public static MusicMan instance;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    private NamedMusic playing;

    public string GetCurrentMusic() => playing?.m_name;
    public void StopMusic() => playing = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public NamedMusic GetEnvironmentMusic()
    {
        string name = EnvMan.instance != null ? EnvMan.instance.GetAmbientMusic() : "";
        return m_music.Find(m => m.m_name == name);
    }

    /// <summary>Each frame: the environment's music plays, following the environment.</summary>
    public void UpdateMusic()
    {
        // Only records which music is wanted, and no audio starts or fades, while the game's music
        // manager plays and crossfades the clips.
        NamedMusic wanted = GetEnvironmentMusic();
        if (wanted != null && (playing == null || playing.m_name != wanted.m_name)) playing = wanted;
    }
}
