/*
 * Every construction of ZRoutedRpc(bool) triggers these four registrations, in order: trade RPC
 * setup, the trade session, portal relocation, then DvergrRpcManager's routed RPCs.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Networking;
using HexDvergrAllies.Core.Trading;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Invokes the Dvergr RPC registration immediately after ZRoutedRpc exists.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
internal static class ZRoutedRpcRegistrationPatch
{
    private static void Postfix()
    {
        DvergrTradeRpcManager.Initialize();
        DvergrTradeSessionManager.Register();
        DvergrCompanionPortalRelocationManager.Register();
        DvergrRpcManager.RegisterRoutedRpcs();
    }
}
