// Stand-in for the game's player, status effects, skills, items and damage types (global namespace,
// as in the game). Update methods do the game's plain work: food runs down, stamina is used,
// the rested buff takes its time, skills rise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Jump, Sneak, Run, Swim, Fishing, Ride }

    private readonly Player owner;
    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public Skills(Player owner) { this.owner = owner; }

    /// <summary>Raises a skill by the factor, after the status effects modify it.</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        // The modified factor is added straight onto the level, with no cap. The game instead adds
        // experience and raises the level one step at a time, up to 100.
        owner.GetSEMan().ModifyRaiseSkill(skill, ref factor);
        m_levels[skill] = GetBaseLevel(skill) + factor;
    }

    public float GetBaseLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillLevel(SkillType skill)
    {
        float level = GetBaseLevel(skill);
        owner.GetSEMan().ModifySkillLevel(skill, ref level);
        return level;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public float m_time;
    public Sprite m_icon;

    public int NameHash() => name.GetStableHashCode();
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval, m_healthPerTickMinHealthPercentage, m_healthPerTick;
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_blockStaminaUseModifier;
    public float m_blockStaminaUseFlatValue, m_dodgeStaminaUseModifier, m_swimStaminaUseModifier, m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier, m_runStaminaUseModifier;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_noiseModifier, m_stealthModifier, m_addMaxCarryWeight, m_speedModifier, m_swimSpeedModifier;
    public float m_maxMaxFallSpeed, m_fallDamageModifier, m_adrenalineModifier, m_staggerModifier, m_timedBlockBonus;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
    public int m_comfortLevel = 2;

    /// <summary>The buff's time from the base and the comfort level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTTL()
    {
        m_ttl = m_baseTTL + m_TTLPerComfortLevel * m_comfortLevel;
        m_time = 0f;
    }
}

public sealed class SEMan
{
    private readonly List<StatusEffect> effects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int attackerHash = -1)
    {
        // An effect that is already present is returned unchanged, and resetTime is ignored. The
        // game restarts that effect's time when resetTime is true.
        StatusEffect existing = effects.Find(e => e.NameHash() == statusEffect.NameHash());
        if (existing != null) return existing;
        StatusEffect live = UnityEngine.Object.Instantiate(statusEffect);
        effects.Add(live);
        return live;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => effects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public List<StatusEffect> GetStatusEffects() => effects;

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        foreach (StatusEffect effect in effects) effect.ModifyRaiseSkill(skill, ref value);
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in effects) effect.ModifySkillLevel(skill, ref level);
    }

    /// <summary>Each frame: timed effects run down and end.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in effects) effect.m_time += dt;
        effects.RemoveAll(e => e.IsDone());
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class SharedData
    {
        public string m_name = "";
        public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
    }

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();
}

public sealed class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
}

public class Character : MonoBehaviour
{
    /// <summary>Dungeons and other interiors lie far above the ground.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);
}

public sealed class Player : Character
{
    public sealed class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public static Player m_localPlayer;
    private readonly SEMan seman = new SEMan();
    private readonly Inventory inventory = new Inventory();
    public bool m_isLoading;
    public ZNetView m_nview;
    public List<Food> m_foods = new List<Food>();
    public float m_foodUpdateTimer;
    public float m_stamina = 100f;
    public bool m_underRoof;
    public Skills m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_skills = new Skills(this);
    }

    public SEMan GetSEMan() => seman;
    public Inventory GetInventory() => inventory;
    public bool InShelter() => m_underRoof;
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;

    /// <summary>Each food step takes one from every food's time; eaten-up foods are gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt * Game.m_foodRate;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer = Math.Max(0f, m_foodUpdateTimer - 1f);
        foreach (Food food in m_foods) food.m_time -= 1f;
        m_foods.RemoveAll(f => f.m_time <= 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) => m_stamina = Math.Max(0f, m_stamina - v);
}
