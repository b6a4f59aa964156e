using System;
using HarmonyLib;
using HexDvergrAllies.Core.Networking;
using HexDvergrAllies.Core.Trading;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
    internal static partial class ZRoutedRpcRegistrationPatch
    {
        // Registers handlers each time a ZRoutedRpc is constructed, so every new router gets them.
        private static void Postfix()
        {
            DvergrTradeRpcManager.Initialize();
            DvergrTradeSessionManager.Register();
            DvergrCompanionPortalRelocationManager.Register();
            DvergrRpcManager.RegisterRoutedRpcs();
        }
    }
}
