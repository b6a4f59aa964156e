/*
 * Names each of the mod's custom RPCs and binds each one to its handler. RegisterRoutedRpcs
 * registers world-wide routed RPCs on ZRoutedRpc.instance, so that instance must exist first.
 * RegisterCharacterRpcs registers three per-object RPCs on one companion's ZNetView and binds them
 * to that Character. For every registration, the delegate's types after the leading sender id must
 * match, in order, the arguments callers pass under the same name.
 */
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Core.Networking
{
    // Central registry for all Dvergr ZRPC handlers.
    internal static class DvergrRpcManager
    {
        // Companion management
        internal const string HireRpc = "HexDvergrHire";
        /// <summary>
        /// Every peer must use identical strings, because a name that differs between sender and
        /// receiver finds no handler.
        /// </summary>
        internal const string HireResultRpc = "HexDvergrHireResult";
        internal const string UnhireRpc = "HexDvergrUnhire";
        internal const string RenameRpc = "HexDvergrRename";
        internal const string SetModeRpc = "HexDvergrSetMode";
        internal const string BloodMagicExperienceRpc = "HexDvergrBloodMagicExperience";

        // Trading
        internal const string PriceRequestRpc = "HexDvergrPriceRequest";
        internal const string PriceResponseRpc = "HexDvergrPriceResponse";
        internal const string PurchaseRequestRpc = "HexDvergrBuyRequest";
        internal const string PurchaseResponseRpc = "HexDvergrBuyResponse";
        internal const string PurchaseCompleteRpc = "HexDvergrBuyComplete";
        internal const string PurchaseResultRpc = "HexDvergrBuyResult";

        // Remote companion management
        internal const string RemoteUnhireRpc = "HexDvergrRemoteUnhire";
        internal const string RemoteUnhireUnloadedRpc = "HexDvergrRemoteUnhireUnloaded";
        internal const string ProcessRemoteUnhireRpc = "HexDvergrProcessRemoteUnhire";
        internal const string RemoteUnhireCompletedRpc = "HexDvergrRemoteUnhireCompleted";
        internal const string RemoteSetModeRpc = "HexDvergrRemoteSetMode";

        // Recall
        internal const string RemoteRecallRpc = "HexDvergrRemoteRecall";
        internal const string RecallAcceptedRpc = "HexDvergrRecallAccepted";

        // Rename
        internal const string RemoteRenameRpc = "HexDvergrRemoteRename";

        // Register all routed RPC handlers.
        internal static void RegisterRoutedRpcs()
        {
            // These registrations use literal names rather than the constants above, so callers
            // must repeat the exact text.
            ZRoutedRpc.instance.Register(
                "HexStarterRevive",
                new System.Action<long, ZDOID, ZDOID>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterRevivalManager.OnRequest));

            ZRoutedRpc.instance.Register(
                "HexStarterReviveResult",
                new System.Action<long, int>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterRevivalManager.OnResult));

            ZRoutedRpc.instance.Register(
                "HexStarterBossProgress",
                new System.Action<long, ZDOID, int>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterProgressionService.OnReport));

            ZRoutedRpc.instance.Register(
                "HexStarterApplyTier",
                new System.Action<long, ZDOID, long, int>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterProgressionService.OnApply));

            ZRoutedRpc.instance.Register(
                "HexDvergrPactRequest",
                new System.Action<long, ZDOID, ZDOID, long>(
                    HexDvergrAllies.Core.Companions.DvergrPactAuthority.OnRequest));

            // RoutedMethod<...>.Method is the game's routed delegate type; like the Action forms,
            // its type arguments list the payload that follows the sender id.
            ZRoutedRpc.instance.Register(
                "HexDvergrPactCommit",
                new RoutedMethod<ZDOID,ZDOID,long,long>.Method(
                    HexDvergrAllies.Core.Companions.DvergrPactAuthority.OnCommit));

            ZRoutedRpc.instance.Register(
                "HexDvergrPactAcknowledge",
                new RoutedMethod<ZDOID,ZDOID,long,bool>.Method(
                    HexDvergrAllies.Core.Companions.DvergrPactAuthority.OnAcknowledge));

            ZRoutedRpc.instance.Register(
                "HexDvergrPactResult",
                new RoutedMethod<ZDOID,ZDOID,long,bool>.Method(
                    HexDvergrAllies.Core.Companions.DvergrForgePactManager.OnAuthoritativeResult));

            ZRoutedRpc.instance.Register(
                "HexDvergrStarterOwnershipQuery",
                new System.Action<long, ZDOID, ZDOID>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterVendorService.OnQuery));

            ZRoutedRpc.instance.Register(
                "HexDvergrStarterOwnershipStatus",
                new System.Action<long, ZDOID, int>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterVendorService.OnStatus));

            ZRoutedRpc.instance.Register(
                "HexDvergrStarterDeath",
                new System.Action<long, ZDOID, long>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterEncounterManager.OnDeathReported));

            ZRoutedRpc.instance.Register(
                "HexDvergrStarterRegister",
                new System.Action<long, ZDOID, bool>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterEncounterManager.OnRegister));

            ZRoutedRpc.instance.Register(
                "HexDvergrStarterAccepted",
                new System.Action<long, ZDOID, ZDOID>(
                    HexDvergrAllies.Core.Features.Progression
                        .DvergrStarterEncounterManager.OnAccepted));

            // Blood Magic XP relay
            ZRoutedRpc.instance.Register(
                BloodMagicExperienceRpc,
                new System.Action<long, ZDOID, ZDOID>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionDamageManager.RPC_BloodMagicExperience));

            // Remote companion management
            ZRoutedRpc.instance.Register(
                RemoteSetModeRpc,
                new System.Action<long, ZDOID, ZDOID>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionModeManager.RPC_RemoteSetMode));

            // The recall request carries a Vector3 after the two ZDOIDs, so callers must send a
            // position in that slot.
            ZRoutedRpc.instance.Register(
                RemoteRecallRpc,
                new System.Action<long, ZDOID, ZDOID, Vector3>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionRecallManager.RPC_RemoteRecall));

            ZRoutedRpc.instance.Register(
                RecallAcceptedRpc,
                new System.Action<long, ZDOID, bool>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionRecallManager.RPC_RecallAccepted));

            ZRoutedRpc.instance.Register(
                RemoteRenameRpc,
                new System.Action<long, ZDOID, ZDOID, string>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionNameManager.RPC_RemoteRename));

            // The four unhire RPCs are separate names, so each stage of a remote unhire reaches
            // its own handler.
            ZRoutedRpc.instance.Register(
                RemoteUnhireRpc,
                new System.Action<long, ZDOID, ZDOID>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionUnhireManager.RPC_RemoteUnhire));

            ZRoutedRpc.instance.Register(
                ProcessRemoteUnhireRpc,
                new System.Action<long, ZDOID>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionUnhireManager.RPC_ProcessRemoteUnhire));

            ZRoutedRpc.instance.Register(
                RemoteUnhireUnloadedRpc,
                new System.Action<long, ZDOID>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionUnhireManager.RPC_RemoteUnhireUnloaded));

            ZRoutedRpc.instance.Register(
                RemoteUnhireCompletedRpc,
                new System.Action<long, ZDOID>(
                    HexDvergrAllies.Core.Companions
                        .DvergrCompanionUnhireManager.RPC_RemoteUnhireCompleted));

            // Technyte trading
            ZRoutedRpc.instance.Register(
                PriceRequestRpc,
                new System.Action<long, ZDOID>(
                    HexDvergrAllies.Core.Trading
                        .DvergrTradeRpcManager.OnPriceRequest));

            ZRoutedRpc.instance.Register(
                PriceResponseRpc,
                new System.Action<long, int, int>(
                    HexDvergrAllies.Core.Trading
                        .DvergrTradeRpcManager.OnPriceResponse));

            ZRoutedRpc.instance.Register(
                PurchaseRequestRpc,
                new System.Action<long, ZDOID, int, long>(
                    HexDvergrAllies.Core.Trading
                        .DvergrTradeRpcManager.OnBuyRequest));

            // Carries six payload values, so it uses RoutedMethod rather than an Action delegate.
            ZRoutedRpc.instance.Register(
                PurchaseResponseRpc,
                new RoutedMethod<ZDOID, int, int, int, long, long>.Method(
                    HexDvergrAllies.Core.Trading
                        .DvergrTradeRpcManager.OnBuyResponse));

            ZRoutedRpc.instance.Register(
                PurchaseCompleteRpc,
                new RoutedMethod<ZDOID, int, int, bool, long, long>.Method(
                    HexDvergrAllies.Core.Trading
                        .DvergrTradeRpcManager.OnBuyComplete));

            // The result carries a long followed by a bool, in that order.
            ZRoutedRpc.instance.Register(
                PurchaseResultRpc,
                new System.Action<long, long, bool>(
                    HexDvergrAllies.Core.Trading
                        .DvergrTradeRpcManager.OnBuyResult));
        }

        // Register local-character RPCs for the given companion NetView.
        internal static void RegisterCharacterRpcs(
            ZNetView nview, Character character)
        {
            // Each lambda captures this Character, so calls on this view act on this companion;
            // the sender id and player ZDOID are passed through to the manager.
            nview.Register(UnhireRpc,
                new System.Action<long, ZDOID>(
                    (sender, playerId) =>
                        DvergrCompanionUnhireManager.Unhire(
                            character, sender, playerId)));

            nview.Register(RenameRpc,
                new System.Action<long, ZDOID, string>(
                    (sender, playerId, name) =>
                        DvergrCompanionNameManager.Rename(
                            character, sender, playerId, name)));

            // Like the other two, this registration is bound to one view, so it has to be made for
            // each companion's ZNetView.
            nview.Register(SetModeRpc,
                new System.Action<long, ZDOID>(
                    (sender, playerId) =>
                        DvergrCompanionModeManager.SetMode(
                            character, sender, playerId)));
        }
    }
}
