/*
 * After damage modifiers are computed, a character carrying DvergrCompanionComponent may adjust
 * the returned struct in place through ref; other characters keep the vanilla result.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Monoscripts;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(Character),
    nameof(Character.GetDamageModifiers))]
internal static class CharacterCompanionDamageModifiersPatch
{
    private static void Postfix(
        Character __instance,
        ref HitData.DamageModifiers __result
    )
    {
        if (__instance.TryGetComponent(
                out DvergrCompanionComponent component))
        {
            component.ApplyDamageModifiers(ref __result);
        }
    }
}
