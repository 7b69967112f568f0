/*
 * Describes one season's block of per-client stat modifiers and fills in the stock values for each
 * season. Defaults starts from a fresh SeasonStatModifiers and sets only what that season changes.
 * In a fresh instance the three regen multipliers are 1 and every other number is 0. Each call
 * therefore returns its own dictionaries, and editing one result leaves later defaults alone.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Effects
{
    /// <summary>A season's block of the per-client stat table.</summary>
    public sealed class SeasonStatModifiers
    {
        /// <summary>
        /// TickInterval and HealthPerTick stay 0 outside Spring, which sets them to 5 and 1.
        /// </summary>
        public float TickInterval { get; set; }
        public string HealthHitType { get; set; } = "";
        public float HealthPerTickMinHealthPercentage { get; set; }
        public float HealthPerTick { get; set; }
        public float HealthRegenMultiplier { get; set; } = 1f;
        public float StaminaRegenMultiplier { get; set; } = 1f;
        public float EitrRegenMultiplier { get; set; } = 1f;
        public float RunStaminaDrainModifier { get; set; }
        public float JumpStaminaUseModifier { get; set; }
        public float AttackStaminaUseModifier { get; set; }
        public float BlockStaminaUseModifier { get; set; }
        public float BlockStaminaUseFlatValue { get; set; }
        public float DodgeStaminaUseModifier { get; set; }
        public float SwimStaminaUseModifier { get; set; }
        public float HomeItemStaminaUseModifier { get; set; }

        public float SneakStaminaUseModifier { get; set; }
        public float RunStaminaUseModifier { get; set; }
        public float NoiseModifier { get; set; }

        public float StealthModifier { get; set; }
        public float AddMaxCarryWeight { get; set; }
        public float SpeedModifier { get; set; }
        public float SwimSpeedModifier { get; set; }
        public float MaxMaxFallSpeed { get; set; }
        public float FallDamageModifier { get; set; }
        public float AdrenalineModifier { get; set; }
        public float StaggerModifier { get; set; }
        public float TimedBlockBonus { get; set; }
        /// <summary>
        /// These are getter-only, so callers change the contents rather than replace the
        /// dictionaries. Keys use the default string comparer, so "Jump" and "jump" are separate
        /// entries.
        /// </summary>
        public Dictionary<string, float> RaiseSkills { get; } = new Dictionary<string, float>();
        public Dictionary<string, float> SkillLevels { get; } = new Dictionary<string, float>();
        public Dictionary<string, float> ModifyAttackSkills { get; } = new Dictionary<string, float>();

        /// <summary>
        /// Maps a damage type name to a modifier word, such as "Poison" to "Resistant" in Spring.
        /// </summary>
        public Dictionary<string, string> DamageModifiers { get; } = new Dictionary<string, string>();
    }

    public static class SeasonStatTable
    {
        public static SeasonStatModifiers Defaults(Season season)
        {
            var s = new SeasonStatModifiers();
            switch (season)
            {
                case Season.Spring:
                    s.TickInterval = 5; s.HealthPerTick = 1;
                    s.DamageModifiers["Poison"] = "Resistant";
                    // Spring and Summer share these four skills, and Fall and Winter share
                    // WoodCutting, Fishing and Pickaxes. The first season of each pair sets 1.2
                    // and 15, the second 1.1 and 10.
                    foreach (var skill in new[] { "Jump", "Sneak", "Run", "Swim" })
                    {
                        s.RaiseSkills[skill] = 1.2f;
                        s.SkillLevels[skill] = 15;
                    }
                    break;
                case Season.Summer:
                    s.RunStaminaDrainModifier = -0.1f; s.JumpStaminaUseModifier = -0.1f;
                    s.HealthRegenMultiplier = 1.1f;
                    // Summer and Winter use the same noise, stealth and speed sizes with opposite
                    // signs: Summer gets -0.2, 0.2 and 0.05, and Winter gets 0.2, -0.2 and -0.05.
                    s.NoiseModifier = -0.2f; s.StealthModifier = 0.2f;
                    s.SpeedModifier = 0.05f;
                    foreach (var skill in new[] { "Jump", "Sneak", "Run", "Swim" })
                    {
                        s.RaiseSkills[skill] = 1.1f;
                        s.SkillLevels[skill] = 10;
                    }
                    break;
                case Season.Fall:
                    // Fall changes only Eitr regeneration besides its skills.
                    s.EitrRegenMultiplier = 1.1f;
                    foreach (var skill in new[] { "WoodCutting", "Fishing", "Pickaxes" })
                    {
                        s.RaiseSkills[skill] = 1.2f;
                        s.SkillLevels[skill] = 15;
                    }
                    break;
                case Season.Winter:
                    s.StaminaRegenMultiplier = 1.1f;
                    s.NoiseModifier = 0.2f; s.StealthModifier = -0.2f;
                    // Only Winter sets FallDamageModifier.
                    s.SpeedModifier = -0.05f; s.FallDamageModifier = -0.3f;
                    s.DamageModifiers["Fire"] = "Resistant";
                    foreach (var skill in new[] { "WoodCutting", "Fishing", "Pickaxes" })
                    {
                        s.RaiseSkills[skill] = 1.1f;
                        s.SkillLevels[skill] = 10;
                    }
                    break;
                // Values outside the four seasons throw, as in SeasonEffects.Defaults.
                default: throw new ArgumentOutOfRangeException(nameof(season));
            }
            return s;
        }
    }
}
