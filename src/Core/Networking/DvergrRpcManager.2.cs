using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Core.Networking
{
    /// <summary>
    /// Names of the routed and per-object RPCs. Every peer must register the same name with the
    /// same parameter types in the same order for a call to reach and be read by the handler.
    /// </summary>
    internal static class DvergrRpcManager
    {
        internal const string HireRpc = "HexDvergrHire";
        internal const string HireResultRpc = "HexDvergrHireResult";
        internal const string UnhireRpc = "HexDvergrUnhire";
        internal const string RenameRpc = "HexDvergrRename";
        internal const string SetModeRpc = "HexDvergrSetMode";
        internal const string PriceRequestRpc = "HexDvergrPriceRequest";
        internal const string PriceResponseRpc = "HexDvergrPriceResponse";
        internal const string PurchaseRequestRpc = "HexDvergrBuyRequest";
        internal const string PurchaseResponseRpc = "HexDvergrBuyResponse";
        internal const string PurchaseCompleteRpc = "HexDvergrBuyComplete";
        internal const string PurchaseResultRpc = "HexDvergrBuyResult";

        /// <summary>
        /// Routed variants carry the companion's ZDOID as a parameter instead of being bound to one
        /// object's ZNetView. This lets them reach companions that another peer owns.
        /// </summary>
        internal const string RemoteUnhireRpc = "HexDvergrRemoteUnhire";
        internal const string RemoteUnhireUnloadedRpc = "HexDvergrRemoteUnhireUnloaded";
        internal const string ProcessRemoteUnhireRpc = "HexDvergrProcessRemoteUnhire";
        internal const string RemoteUnhireCompletedRpc = "HexDvergrRemoteUnhireCompleted";
        internal const string RemoteSetModeRpc = "HexDvergrRemoteSetMode";
        internal const string RemoteRecallRpc = "HexDvergrRemoteRecall";
        internal const string RemoteRenameRpc = "HexDvergrRemoteRename";

        /// <summary>
        /// Registered once on ZRoutedRpc.instance, which must exist before this runs. Each handler
        /// receives the sending peer's ID ahead of the listed parameters.
        /// </summary>
        internal static void RegisterRoutedRpcs()
        {
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(
                RemoteSetModeRpc,
                DvergrCompanionModeManager.RPC_RemoteSetMode);
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, Vector3>(
                RemoteRecallRpc,
                DvergrCompanionRecallManager.RPC_RemoteRecall);
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, string>(
                RemoteRenameRpc,
                DvergrCompanionNameManager.RPC_RemoteRename);

            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(
                RemoteUnhireRpc,
                DvergrCompanionUnhireManager.RPC_RemoteUnhire);
            ZRoutedRpc.instance.Register<ZDOID>(
                ProcessRemoteUnhireRpc,
                DvergrCompanionUnhireManager.RPC_ProcessRemoteUnhire);
            ZRoutedRpc.instance.Register<ZDOID>(
                RemoteUnhireUnloadedRpc,
                DvergrCompanionUnhireManager.RPC_RemoteUnhireUnloaded);
            ZRoutedRpc.instance.Register<ZDOID>(
                RemoteUnhireCompletedRpc,
                DvergrCompanionUnhireManager.RPC_RemoteUnhireCompleted);

            ZRoutedRpc.instance.Register<ZDOID>(
                PriceRequestRpc,
                DvergrTradeRpcManager.OnPriceRequest);
            ZRoutedRpc.instance.Register<int, int>(
                PriceResponseRpc,
                DvergrTradeRpcManager.OnPriceResponse);
            ZRoutedRpc.instance.Register<ZDOID, int, long>(
                PurchaseRequestRpc,
                DvergrTradeRpcManager.OnBuyRequest);
            // Six values in this fixed order; whoever invokes PurchaseResponseRpc must pass
            // exactly these types.
            ZRoutedRpc.instance.Register<ZDOID, int, int, int, long, long>(
                PurchaseResponseRpc,
                DvergrTradeRpcManager.OnBuyResponse);
            ZRoutedRpc.instance.Register<ZDOID, int, int, bool, long, long>(
                PurchaseCompleteRpc,
                DvergrTradeRpcManager.OnBuyComplete);
            ZRoutedRpc.instance.Register<long, bool>(
                PurchaseResultRpc,
                DvergrTradeRpcManager.OnBuyResult);
        }

        /// <summary>
        /// Must run for each companion's ZNetView. Each lambda captures the character so the
        /// handler knows which companion the call was made on. The first lambda argument is the
        /// calling peer.
        /// </summary>
        internal static void RegisterCharacterRpcs(ZNetView nview, Character character)
        {
            nview.Register<ZDOID, long>(
                HireRpc,
                (sender, playerId, requestId) =>
                    DvergrForgePactManager.Hire(character, sender, playerId, requestId));
            nview.Register<ZDOID, long, bool>(
                HireResultRpc,
                (sender, playerId, requestId, success) =>
                    DvergrForgePactManager.OnHireResult(character, sender, playerId, requestId, success));
            nview.Register<ZDOID>(
                UnhireRpc,
                (sender, playerId) =>
                    DvergrCompanionUnhireManager.Unhire(character, sender, playerId));
            nview.Register<ZDOID, string>(
                RenameRpc,
                (sender, playerId, name) =>
                    DvergrCompanionNameManager.Rename(character, sender, playerId, name));
            nview.Register<ZDOID>(
                SetModeRpc,
                (sender, playerId) =>
                    DvergrCompanionModeManager.SetMode(character, sender, playerId));
        }
    }
}
