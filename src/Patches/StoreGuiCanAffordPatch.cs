/*
 * After vanilla decides whether the player can afford the trade item __0,
 * DvergrTradeAffordability.Apply may overwrite that result through the ref parameter.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Trading;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.CanAfford))]
    internal static partial class StoreGuiCanAffordPatch
    {
        private static void Postfix(
            Trader ___m_trader,
            Trader.TradeItem __0,
            ref bool __result)
        {
            DvergrTradeAffordability.Apply(
                ___m_trader,
                __0,
                ref __result);
        }
    }
}
