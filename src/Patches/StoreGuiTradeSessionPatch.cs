using HarmonyLib;
using HexDvergrAllies.Core.Trading;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Closes the Dvergr trade session when the trader window hides.
/// </summary>
[HarmonyPatch(typeof(StoreGui), "Hide")]
internal static class StoreGuiTradeSessionPatch
{
    /// <summary>
    /// As a prefix, this reads the trader as it stands before vanilla Hide runs.
    /// </summary>
    private static void Prefix(Trader ___m_trader)
    {
        if (!___m_trader || !DvergrTraderManager.IsDvergrTrader(___m_trader))
        {
            return;
        }

        DvergrTradeSessionManager.Close();
    }
}
