/*
 * Reports that the player takes no input while the companion UI is visible, so controls do not act
 * behind the panel. Otherwise TakeInput's own result stands.
 */
using HarmonyLib;
using HexDvergrAllies.Core.UI;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(Player),
    nameof(Player.TakeInput)
)]
internal static class PlayerCompanionInputPatch
{
    [HarmonyPostfix]
    private static void Postfix(
        ref bool __result
    )
    {
        if (!DvergrCompanionUIController.IsVisible)
        {
            return;
        }

        __result = false;
    }
}
