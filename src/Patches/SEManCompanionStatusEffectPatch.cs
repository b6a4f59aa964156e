/*
 * Applies the same gate on the name-hash path through Internal_AddStatusEffect. The original runs
 * unless a companion component rejects the hash, and with no character or no component it always
 * runs.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Monoscripts;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(SEMan), nameof(SEMan.Internal_AddStatusEffect))]
internal static class SEManCompanionStatusEffectPatch
{
    private static bool Prefix(SEMan __instance, int nameHash)
    {
        Character character = Traverse.Create(__instance).Field<Character>("m_character").Value;
        return !character || !character.TryGetComponent(out DvergrCompanionComponent component) || component.CanApplyStatusEffect(nameHash);
    }
}
