/*
 * Skips Trader.Update for traders that DvergrTraderManager identifies as Dvergr traders; other
 * traders update normally.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Trading;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Trader), nameof(Trader.Update))]
internal static class DvergrTraderUpdatePatch
{
    private static bool Prefix(Trader __instance)
    {
        return !DvergrTraderManager.IsDvergrTrader(__instance);
    }
}
