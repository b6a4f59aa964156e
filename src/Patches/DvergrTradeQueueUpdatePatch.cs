/*
 * Drives the trade RPC manager and then the trade session manager once per ZNet.Update, after the
 * game's own network update.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Trading;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
internal static class DvergrTradeQueueUpdatePatch
{
    private static void Postfix()
    {
        DvergrTradeRpcManager.Update();
        DvergrTradeSessionManager.Update();
    }
}
