using HarmonyLib;
using HexDvergrAllies.Core.UI;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Blocks player input while the Dvergr companion window is open and updates that window instead.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class PlayerControllerCompanionUIPatch
{
    [HarmonyPostfix]
    private static void Postfix(ref bool __result)
    {
        if (!DvergrCompanionUIController.IsVisible)
        {
            return;
        }

        // The window updates from the input step. Forcing false means the player takes no input
        // while the window is open.
        DvergrCompanionUIController.Update();
        __result = false;
    }
}
