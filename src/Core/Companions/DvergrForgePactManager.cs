/*
 * Runs the client side of a paid hire, the Forge Pact, and the commit on the owning peer that
 * marks a Dvergr as hired. RequestForgePact checks range and cost, takes the payment up front,
 * records one pending request in static fields and passes it to DvergrPactAuthority through
 * RequestHire. The server's answer arrives in OnAuthoritativeResult, which confirms the hire or
 * refunds the payment and then frees the slot. CommitApproved and TryHire run on the peer that
 * owns the character and write the hire fields to its ZDO. Only one request can be pending at a
 * time, and ResetSessionState clears that slot completely.
 */
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.HexLocalization;
using HexDvergrAllies.Core.Monoscripts;
using HexDvergrAllies.Core.Trading;
using HexDvergrAllies.Core.UI;
using System;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrForgePactManager
    {
        /// <summary>
        /// These fields describe the one outstanding request and mean something only while
        /// _hirePending is true.
        /// </summary>
        private static bool _hirePending;
        private static long _pendingRequestId;
        private static ZDOID _pendingCompanionId;
        private static ZDOID _pendingPlayerId;
        private static Player _pendingPlayer;
        private static Inventory _pendingInventory;
        private static int _pendingCost;
        internal static bool IsHirePending => _hirePending;

        internal static void ResetSessionState()
        {
            _hirePending = false;
            _pendingRequestId = 0;
            _pendingCompanionId = ZDOID.None;
            _pendingPlayerId = ZDOID.None;
            _pendingPlayer = null;
            _pendingInventory = null;
            _pendingCost = 0;
        }

        internal static void RequestForgePact(Player player, Character character)
        {
            // A second request is refused while one is still waiting for its result.
            if (_hirePending || !DvergrTraderManager.CanAffordForgePact(player, character))
            {
                return;
            }
            if (Vector3.Distance(player.transform.position, character.transform.position) > DvergrTraderManager.InteractionDistance)
            {
                return;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return;
            }
            string paymentName = DvergrTraderManager.GetForgePactPaymentName();
            Inventory inventory = player.GetInventory();
            int cost = DvergrStarterEncounterManager.PactCost(character);
            // With a cost of 0 no payment item is needed. With a cost of 3, holding fewer than 3
            // matching items stops the request before any state changes.
            if (cost > 0 && (string.IsNullOrEmpty(paymentName) || inventory.CountItems(paymentName, -1, true) < cost))
            {
                return;
            }
            _hirePending = true;
            // UTC ticks give a request id that comes back with the result, so a stale or foreign
            // reply can be told apart.
            _pendingRequestId = DateTime.UtcNow.Ticks;
            _pendingCompanionId = view.GetZDO().m_uid;
            _pendingPlayerId = player.GetZDOID();
            _pendingPlayer = player;
            _pendingInventory = inventory;
            _pendingCost = cost;
            // The payment is taken before the server answers, and OnAuthoritativeResult puts it
            // back if the pact is rejected.
            if (cost > 0)
            {
                inventory.RemoveItem(paymentName, cost);
            }
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Forge Pact requested: Player={player.GetPlayerName()}, Dvergr={character.name}, Request={_pendingRequestId}, Cost={cost} MeadTasty");
            }
            RequestHire(player, character, _pendingRequestId);
            StoreGui.instance.Hide();
        }

        internal static void OnAuthoritativeResult(long sender, ZDOID playerId, ZDOID companionId, long requestId, bool success)
        {
            // A reply for another request, player or companion, or one not from the server peer,
            // is ignored, and the pending request stays in place.
            if (!_hirePending || requestId != _pendingRequestId || playerId != _pendingPlayerId)
            {
                return;
            }
            if (sender != DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance) || companionId != _pendingCompanionId)
            {
                return;
            }
            Player player = _pendingPlayer;
            Inventory inventory = _pendingInventory;
            int cost = _pendingCost;
            if (success)
            {
                if (player)
                {
                    player.Message(MessageHud.MessageType.Center, HexLocalizationManager.Localize("$hex_dvergr_pact_established"));
                }
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo($"[Dvergr Companion] Forge Pact completed: Request={requestId}, Cost={cost} MeadTasty");
                }
            }
            else
            {
                // The refund happens only while the captured player object still exists; it adds
                // cost units of MeadTasty to the inventory captured when the request was made.
                if (player)
                {
                    if (cost > 0)
                    {
                        inventory.AddItem("MeadTasty", cost, 1, 0, 0, string.Empty);
                    }
                    player.Message(MessageHud.MessageType.Center, HexLocalizationManager.Localize(cost > 0 ? "$hex_dvergr_pact_refunded" : "$hex_dvergr_starter_rejected"));
                }
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning($"[Dvergr Companion] Forge Pact rejected: Request={requestId}");
                }
            }
            // Companion id, player id and cost keep their values, but nothing reads them again
            // before a new request overwrites them, because the _hirePending check comes first.
            _hirePending = false;
            _pendingRequestId = 0;
            _pendingPlayer = null;
            _pendingInventory = null;
        }

        internal static bool CommitApproved(Character character, ZDOID playerId)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            // Only the owning peer commits: the && chain stops before TryHire when the view is
            // missing, invalid or not owned here.
            return view && view.IsValid() && view.IsOwner() && TryHire(character, playerId);
        }

        internal static void RequestHire(Player player, Character character, long requestId)
        {
            if (!player || !character)
            {
                return;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                HexLog.LogWarning("[Dvergr Companion] Hire request rejected: Reason=Invalid ZNetView");
                return;
            }
            HexLog.LogInfo($"[Dvergr Companion] Sending hire RPC: DvergrZDO={view.GetZDO().m_uid}, PlayerZDO={player.GetZDOID()}");
            DvergrPactAuthority.Request(player, character, requestId);
        }

        private static bool TryHire(Character character, ZDOID playerId)
        {
            // Every rejection check comes before CaptureState or any ZDO write, so a refused hire
            // changes nothing.
            Player player = DvergrCompanionManager.ResolvePlayer(playerId);
            if (!player || !DvergrInteractionHelper.IsWithinRange(player, character) ||
                !DvergrStarterCharacterState.CanHire(player, character))
            {
                return false;
            }
            ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
            if (DvergrCompanionState.IsHired(zdo))
            {
                return false;
            }
            long ownerPlayerId = player.GetPlayerID();
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (!ai)
            {
                return false;
            }
            // The AI state is captured before the mode, home and owner fields are set and before
            // the follow target changes.
            DvergrCompanionBehaviorManager.CaptureState(character, ai);
            zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Companion);
            // An existing home is kept, so hiring the same Dvergr again does not overwrite the
            // position that unhiring returns it to.
            if (!DvergrCompanionState.HasHome(zdo))
            {
                zdo.Set("HexDvergr_HomePosition", character.transform.position);
                zdo.Set("HexDvergr_HomeSaved", true);
            }
            zdo.Set("HexDvergr_HiredBy", ownerPlayerId);
            zdo.Set("HexDvergr_IsHired", true);
            DvergrCompanionManager.InitializeCompanion(character);
            // The companion is cached under the owner's player id, the same id that
            // RemoveHireCache is given on unhire.
            DvergrCompanionManager.CacheHiredCompanion(ownerPlayerId, zdo.m_uid);
            ai.ResetPatrolPoint();
            ai.SetFollowTarget(player.gameObject);
            DvergrStarterCharacterState.OnPactAccepted(player, character);
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Hired successfully: Dvergr={character.name}, Player={player.GetPlayerName()}, PlayerID={ownerPlayerId}");
            }
            return true;
        }
    }
}
