/*
 * Routes starter vendor rules through DvergrStarterVendorService. The service is told which trader
 * a store is about to show, its CanSell answer decides whether vanilla SellItem runs, and it
 * adjusts the sell button after vanilla updates it.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Features.Progression;
using UnityEngine.UI;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch]
    internal static class StoreGuiStarterVendorPatch
    {
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
        [HarmonyPrefix]
        private static void ShowPrefix(Trader __0)
        {
            // This runs before vanilla Show, with __0 as the trader being opened.
            DvergrStarterVendorService.OnShow(__0);
        }

        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SellItem))]
        [HarmonyPrefix]
        private static bool SellPrefix(Trader ___m_trader)
        {
            return DvergrStarterVendorService.CanSell(___m_trader);
        }

        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.UpdateSellButton))]
        [HarmonyPostfix]
        private static void SellButtonPostfix(StoreGui __instance, Trader ___m_trader)
        {
            DvergrStarterVendorService.UpdateSellButton(__instance, ___m_trader);
        }
    }
}
