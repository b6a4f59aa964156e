/*
 * Hands hover text entirely to DvergrHoverTextManager. Its return value decides whether the
 * vanilla GetHoverText also runs, and __result is whatever it writes out.
 */
using HarmonyLib;
using HexDvergrAllies.Core.UI;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
internal static class CharacterHoverTextPatch
{
    private static bool Prefix(Character __instance, ref string __result)
    {
        return DvergrHoverTextManager.ResolveHoverText(__instance, out __result);
    }
}
