using HarmonyLib;
using HexDvergrAllies.Core.Trading;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Prevents a second visible purchase request from being submitted while the request is in flight.
/// </summary>
[HarmonyPatch(typeof(StoreGui), "Update")]
internal static class StoreGuiDvergrTransactionPatch
{
    private static void Postfix(
        StoreGui __instance,
        Trader ___m_trader)
    {
        // A closed window needs no gating.
        if (!__instance.m_rootPanel.activeSelf)
        {
            return;
        }

        if (!___m_trader || !DvergrTraderManager.IsDvergrTrader(___m_trader))
        {
            return;
        }

        // This only ever disables the button; nothing here turns it back on when the request ends.
        if (DvergrTradeTransaction.IsPending)
        {
            __instance.m_buyButton.interactable = false;
        }
    }
}
