// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// An area effect spawned by an attack or a staff. When it starts (Initiate) it gives its owner its status
// effect, at the item level and the owner's skill.
using System;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public Skills.SkillType m_skill;
    public string m_statusEffect = string.Empty;

    [NonSerialized] public Character m_owner;
    [NonSerialized] public int m_level;
    [NonSerialized] private bool m_initiated;

    private void Start()
    {
        Initiate();
    }

    public void Initiate()
    {
        if (m_initiated)
        {
            return;
        }

        m_initiated = true;
        if (m_owner == null || string.IsNullOrEmpty(m_statusEffect))
        {
            return;
        }

        Player player = m_owner as Player;
        float skillLevel = player != null ? player.GetSkillLevel(m_skill) : 0f;
        m_owner.GetSEMan().AddStatusEffect(m_statusEffect.GetStableHashCode(), true, m_level, skillLevel);
    }
}
