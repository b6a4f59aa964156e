/*
 * Hands StoreGui purchases to DvergrTradePurchaseController along with the store's private trader
 * and selected item. Its return value decides whether the vanilla purchase still runs.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
    internal static class StoreGuiBuySelectedItemPatch
    {
        private static bool Prefix(
            StoreGui __instance,
            Trader ___m_trader,
            Trader.TradeItem ___m_selectedItem)
        {
            return DvergrTradePurchaseController.OnBuySelectedItem(
                __instance,
                ___m_trader,
                ___m_selectedItem);
        }
    }
}
