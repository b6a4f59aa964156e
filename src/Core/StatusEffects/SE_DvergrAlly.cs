/*
 * A status effect that, when enabled in configuration, cancels damage a player deals to the
 * character carrying it.
 */
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.StatusEffects;

internal class SE_DvergrAlly : StatusEffect
{
    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (attacker == null || !attacker.IsPlayer())
        {
            return;
        }

        if (!HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity.Value)
        {
            return;
        }

        // A zero modifier scales every damage type to nothing.
        hit.ApplyModifier(0.0f);
    }
}
