// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A character's status effects. Adding an effect keeps a copy of it; adding one that is already there only
// resets its time when asked. Effects by hash come from ObjectDB's status effects when it has one of that name,
// else a plain effect carrying the hash stands for it.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            if (statusEffect.NameHash() == nameHash)
            {
                return statusEffect;
            }
        }

        return null;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f,
        short itemIndex = -1)
    {
        if (nameHash == 0)
        {
            return null;
        }

        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }

            return existing;
        }

        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null)
        {
            template = ScriptableObject.CreateInstance<StatusEffect>();
            template.SetNameHash(nameHash);
        }

        return AddStatusEffect(template, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0,
        float skillLevel = 0f, short itemIndex = -1)
    {
        if (statusEffect == null)
        {
            return null;
        }

        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }

            return existing;
        }

        StatusEffect copy = statusEffect.Clone();
        copy.m_itemLevel = itemLevel;
        copy.m_skillLevel = skillLevel;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect statusEffect = GetStatusEffect(nameHash);
        if (statusEffect == null)
        {
            return false;
        }

        m_statusEffects.Remove(statusEffect);
        Object.Destroy(statusEffect);
        return true;
    }

    /// <summary>Advances every effect and drops those whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToArray())
        {
            statusEffect.UpdateStatusEffect(dt);
            if (statusEffect.IsDone())
            {
                RemoveStatusEffect(statusEffect.NameHash());
            }
        }
    }

    /// <summary>Lets each effect change a hit before it lands.</summary>
    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToArray())
        {
            statusEffect.OnDamaged(hit, attacker);
        }
    }
}
