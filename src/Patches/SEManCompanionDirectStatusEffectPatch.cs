/*
 * Blocks the direct StatusEffect overload of SEMan.AddStatusEffect when the owning character has a
 * DvergrCompanionComponent that refuses the effect. In that case the call returns null and the
 * original is skipped. The character is read from SEMan's private m_character field.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Monoscripts;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(SEMan),
    nameof(SEMan.AddStatusEffect),
    new System.Type[]
    {
        typeof(StatusEffect),
        typeof(bool),
        typeof(int),
        typeof(float),
        typeof(short)
    })]
internal static class SEManCompanionDirectStatusEffectPatch
{
    private static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
    {
        Character character = Traverse.Create(__instance).Field<Character>("m_character").Value;
        if (character && character.TryGetComponent(out DvergrCompanionComponent component) && !component.CanApplyStatusEffect(statusEffect))
        {
            __result = null;
            return false;
        }

        return true;
    }
}
