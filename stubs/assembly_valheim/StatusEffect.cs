// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// An effect on a character, known by the hash of its object name.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;

    /// <summary>Seconds the effect lasts; 0 or less: until removed.</summary>
    public float m_ttl;

    public int m_itemLevel;
    public float m_skillLevel;

    protected Character m_character;
    protected float m_time;

    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }

        return m_nameHash;
    }

    /// <summary>For effects created from a hash alone, when no named object is at hand.</summary>
    public void SetNameHash(int nameHash)
    {
        m_nameHash = nameHash;
    }

    /// <summary>A copy under the same name, so it keeps the name hash.</summary>
    public StatusEffect Clone()
    {
        NameHash();
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }
}
