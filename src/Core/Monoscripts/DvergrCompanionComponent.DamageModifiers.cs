/*
 * Sets the fire entry of the caller's damage modifiers to Immune when FireImmune is true and
 * leaves every other entry unchanged.
 */
using UnityEngine;

namespace HexDvergrAllies.Core.Monoscripts
{
    internal sealed partial class DvergrCompanionComponent : MonoBehaviour
    {
        internal void ApplyDamageModifiers(ref HitData.DamageModifiers modifiers)
        {
            if (FireImmune)
            {
                modifiers.m_fire = HitData.DamageModifier.Immune;
            }
        }
    }
}
