using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
namespace ZalraRia.Solstice;

/// <summary>Status effect that adds per-skill bonuses to skill raises and skill levels while active.</summary>
public sealed class SolsticeSeasonStatus : SE_Stats
{
    public readonly Dictionary<Skills.SkillType, float> Raise = new();
    public readonly Dictionary<Skills.SkillType, float> Levels = new();

    /// <summary>
    /// Skills without an entry keep their raise unchanged. Bonuses are added, not multiplied.
    /// </summary>
    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (Raise.TryGetValue(skill, out float bonus)) value += bonus;
    }

    /// <summary>
    /// Skills without an entry keep their level unchanged. Bonuses are added on top of the level.
    /// </summary>
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (Levels.TryGetValue(skill, out float bonus)) level += bonus;
    }
}
