/*
 * Passes the StoreGui to DvergrTraderDisplayManager after vanilla FillList builds the item list
 * and after each vanilla Update. The manager's changes therefore land on top of vanilla's.
 */
using HarmonyLib;
using HexDvergrAllies.Core.UI;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch]
    internal static partial class StoreGuiDvergrDisplayPatch
    {
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
        [HarmonyPostfix]
        private static void FillListPostfix(StoreGui __instance)
        {
            DvergrTraderDisplayManager.OnFillList(__instance);
        }

        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
        [HarmonyPostfix]
        private static void UpdatePostfix(StoreGui __instance)
        {
            DvergrTraderDisplayManager.OnUpdate(__instance);
        }
    }
}
