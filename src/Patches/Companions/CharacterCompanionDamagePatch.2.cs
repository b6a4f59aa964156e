using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

/// <summary>
/// Applies Dvergr companion damage behavior at Character.ApplyDamage:
/// - Damage immunity
/// - Taken damage multiplier
/// - Dealt damage multiplier
/// </summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class CharacterCompanionDamagePatch
{
    /// <summary>
    /// Runs before Valheim applies damage and mutates hit values for Dvergr companion rules.
    /// </summary>
    /// <param name="__instance">Character receiving incoming damage.</param>
    /// <param name="hit">Mutable Valheim damage packet. Modifiers are applied in place.</param>
    private static void Prefix(Character __instance, HitData hit)
    {
        // A character without a valid owned view is left to vanilla damage.
        ZNetView view = __instance.GetComponent<ZNetView>();

        if (view == null
            || !view.IsValid()
            || !view.IsOwner())
        {
            // Only the owner of the character applies these damage rules.
            return;
        }

        if (DvergrCompanionBehaviorManager.IsImmuneToDamage(
                __instance,
                hit))
        {
            // Immunity returns before either multiplier is applied.
            hit.m_damage.m_damage = 0f;
            return;
        }

        if (DvergrCompanionState.IsHired(__instance))
        {
            // Damage received by a hired Dvergr.
            // If multiplier = 0.7f, the hit becomes 70% damage.
            // If multiplier = 1.25f, the hit becomes 125% damage.
            float takenMultiplier =
                HexDvergrAlliesConfiguration
                    .CompanionDamageTakenMultiplier
                    .Value;

            hit.ApplyModifier(takenMultiplier);
        }

        // Both multipliers stack when one hired Dvergr hits another. For example, 0.7 taken and
        // 1.5 dealt leaves 1.05 of the original damage.
        Character attacker = hit.GetAttacker();

        if (attacker == null
            || !DvergrCompanionState.IsHired(attacker))
        {
            // No hired Dvergr dealt this hit, so only the taken-damage multiplier applies.
            return;
        }

        // Damage dealt by a hired Dvergr.
        float dealtMultiplier =
            HexDvergrAlliesConfiguration
                .CompanionDamageDealtMultiplier
                .Value;

        hit.ApplyModifier(dealtMultiplier);
    }
}
