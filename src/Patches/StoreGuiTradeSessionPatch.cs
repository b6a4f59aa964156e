using HarmonyLib;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(
        typeof(StoreGui),
        nameof(StoreGui.Hide))]
    internal static partial class
        StoreGuiTradeSessionPatch
    {
        /// <summary>
        /// Closing the store ends the trade session, but only at Dvergr traders.
        /// </summary>
        private static void Prefix(
            Trader ___m_trader)
        {
            if (!___m_trader ||
                !DvergrTraderManager.IsDvergrTrader(
                    ___m_trader))
            {
                return;
            }

            DvergrTradeSessionManager.Close();
        }
    }
}
