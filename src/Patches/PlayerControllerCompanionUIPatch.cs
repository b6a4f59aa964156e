using HarmonyLib;
using HexDvergrAllies.Core.UI;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class PlayerControllerCompanionUIPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (!DvergrCompanionUIController.IsVisible) {
                return;
            }

            DvergrCompanionUIController.Update();
            __result = false;
        }
    }
}
