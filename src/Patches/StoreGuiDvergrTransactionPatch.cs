using HarmonyLib;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
    internal static partial class StoreGuiDvergrTransactionPatch
    {
        /// <summary>
        /// While a Dvergr trade is pending, the buy button is disabled every frame. As a postfix,
        /// this overrides whatever the vanilla Update set.
        /// </summary>
        private static void Postfix(
            StoreGui __instance,
            Trader ___m_trader)
        {
            if (!__instance.m_rootPanel.activeSelf)
            {
                return;
            }

            if (!___m_trader ||
                !DvergrTraderManager.IsDvergrTrader(___m_trader))
            {
                return;
            }

            if (DvergrTradeTransaction.IsPending)
            {
                __instance.m_buyButton.interactable = false;
            }
        }
    }
}
