/*
 * Holds per-companion fire and lava immunity and decides whether a hit or a status effect may go
 * through. Initialize sets both flags together from the character's name. The check methods return
 * false only when the matching immunity is set.
 */
using UnityEngine;

namespace HexDvergrAllies.Core.Monoscripts
{
    internal sealed partial class DvergrCompanionComponent : MonoBehaviour
    {
        internal bool FireImmune { get; set; }

        internal bool LavaImmune { get; set; }

        /// <summary>
        /// Both flags follow one name-prefix test, so only characters whose name starts with
        /// DvergerAshlands get either immunity; calling again overwrites both flags.
        /// </summary>
        internal void Initialize(Character character)
        {
            bool ashlands =
                character.name.StartsWith("DvergerAshlands");

            FireImmune = ashlands;
            LavaImmune = ashlands;
        }

        internal bool ProcessDamage(HitData hit)
        {
            if (LavaImmune &&
                hit.m_hitType == HitData.HitType.Lava)
            {
                return false;
            }

            return true;
        }

        internal bool CanApplyStatusEffect(int statusEffectHash)
        {
            if (FireImmune &&
                statusEffectHash == SEMan.s_statusEffectBurning)
            {
                return false;
            }

            return true;
        }

        internal bool CanApplyStatusEffect(
            StatusEffect statusEffect)
        {
            return CanApplyStatusEffect(
                statusEffect.NameHash()
            );
        }
    }
}
