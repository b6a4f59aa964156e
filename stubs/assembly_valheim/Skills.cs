// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A player's skills: raising one adds experience; each full level's worth of experience raises its level by one.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        BloodMagic = 10
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;

        /// <summary>Experience needed to go from the current level to the next one.</summary>
        public float GetNextLevelRequirement()
        {
            return m_level + 1f;
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData.Add(skillType, skill);
        }

        return skill;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || factor <= 0f)
        {
            return;
        }

        Skill skill = GetSkill(skillType);
        skill.m_accumulator += factor;
        while (skill.m_accumulator >= skill.GetNextLevelRequirement())
        {
            skill.m_accumulator -= skill.GetNextLevelRequirement();
            skill.m_level += 1f;
        }
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return GetSkill(skillType).m_level;
    }
}
