using UnityEngine;

namespace HexDvergrAllies.Core.Monoscripts
{
    /// <summary>
    /// Holds per-character immunities. Only characters whose name starts with "DvergerAshlands" get
    /// fire and lava immunity.
    /// </summary>
    internal sealed class DvergrCompanionComponent : MonoBehaviour
    {
        internal bool FireImmune { get; set; }
        internal bool LavaImmune { get; set; }

        internal void Initialize(Character character)
        {
            bool lavaDvergr = character.name.StartsWith(
                "DvergerAshlands");

            FireImmune = lavaDvergr;

            LavaImmune = lavaDvergr;
        }

        internal void ApplyDamageModifiers(ref HitData.DamageModifiers modifiers)
        {
            if (FireImmune)
            {
                // Only fire is changed. Other modifiers, and fire for non-immune characters, pass
                // through untouched.
                modifiers.m_fire = HitData.DamageModifier.Immune;
            }
        }

        internal bool ProcessDamage(HitData hit)
        {
            // Returns false to drop lava hits entirely for lava-immune characters.
            if (LavaImmune && hit.m_hitType == HitData.HitType.Lava)
            {
                return false;
            }

            return true;
        }

        internal bool CanApplyStatusEffect(int statusEffectHash)
        {
            // Refuses the burning effect for fire-immune characters. Every other effect is
            // allowed.
            if (FireImmune && statusEffectHash == SEMan.s_statusEffectBurning)
            {
                return false;
            }

            return true;
        }

        internal bool CanApplyStatusEffect(StatusEffect statusEffect)
        {
            return CanApplyStatusEffect(statusEffect.NameHash());
        }
    }
}
