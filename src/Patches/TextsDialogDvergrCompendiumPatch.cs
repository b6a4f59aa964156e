/*
 * After vanilla fills the texts dialog list, DvergrCompendiumManager adds its own entry to it.
 */
using HarmonyLib;
using HexDvergrAllies.Core.UI;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
    internal static class TextsDialogDvergrCompendiumPatch
    {
        private static void Postfix(TextsDialog __instance)
        {
            DvergrCompendiumManager.AddEntry(__instance);
        }
    }
}
