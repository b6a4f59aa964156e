// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// One hit: its damage by type, what caused it and who dealt it.
using System;
using UnityEngine;

public class HitData
{
    public enum HitType : byte
    {
        Undefined = 0,
        EnemyHit = 1,
        PlayerHit = 2,
        Lava = 23
    }

    public enum DamageModifier
    {
        Normal,
        Immune
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
        }

        /// <summary>One line per damage type that is not zero, with localization keys.</summary>
        public string GetTooltipString()
        {
            string text = string.Empty;
            text += Line("$inventory_damage", m_damage);
            text += Line("$inventory_blunt", m_blunt);
            text += Line("$inventory_slash", m_slash);
            text += Line("$inventory_pierce", m_pierce);
            text += Line("$inventory_fire", m_fire);
            return text;
        }

        private static string Line(string key, float value)
        {
            return value != 0f ? "\n" + key + ": <color=orange>" + Mathf.RoundToInt(value) + "</color>" : string.Empty;
        }
    }

    /// <summary>Resistances of a character, one per damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_fire;

        /// <summary>Scales each damage type of the hit by its modifier (Immune removes it).</summary>
        public void Apply(ref DamageTypes damage)
        {
            damage.m_blunt *= Factor(m_blunt);
            damage.m_slash *= Factor(m_slash);
            damage.m_pierce *= Factor(m_pierce);
            damage.m_fire *= Factor(m_fire);
        }

        private static float Factor(DamageModifier modifier)
        {
            return modifier == DamageModifier.Immune ? 0f : 1f;
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyResistance(DamageModifiers modifiers)
    {
        modifiers.Apply(ref m_damage);
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The loaded character whose object has the attacker's id, or null.</summary>
    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || ZNetScene.instance == null)
        {
            return null;
        }

        GameObject instance = ZNetScene.instance.FindInstance(m_attacker);
        return instance ? instance.GetComponent<Character>() : null;
    }
}
