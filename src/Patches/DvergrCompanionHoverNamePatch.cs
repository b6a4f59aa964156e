/*
 * Rewrites the hover name. Hired companions show their companion name instead of the vanilla one,
 * and then the name passes through AppendLevel for starter progression.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
internal static class DvergrCompanionHoverNamePatch
{
    private static void Postfix(
        Character __instance,
        ref string __result
    )
    {
        if (DvergrCompanionState.IsHired(__instance))
        {
            __result =
                DvergrCompanionNameManager.GetCompanionName(
                    __instance
                );
        }

        // Runs for every character, hired or not.
        __result = DvergrStarterProgressionService.AppendLevel(__instance, __result);
    }
}
