/*
 * Filters incoming damage RPCs. Hits blocked by the friendly fire rules and hits on protected
 * starter characters are dropped, and a character with a DvergrCompanionComponent lets that
 * component decide whether the original RPC_Damage runs.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.Monoscripts;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class CharacterCompanionDamageImmunityPatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        if (DvergrFriendlyFireRules.ShouldBlockDamage(__instance, hit)
            || DvergrStarterCharacterState.IsProtected(__instance))
        {
            return false;
        }

        if (!__instance.TryGetComponent(out DvergrCompanionComponent component))
        {
            return true;
        }

        return component.ProcessDamage(hit);
    }
}
