/*
 * Moves a player's hired Dvergr companion next to the player in three steps. The local client
 * calls RequestRemoteRecall, which routes a request to the server peer. RPC_RemoteRecall checks
 * the player and companion ZDOs, relocates the companion and answers the sender, and
 * RPC_RecallAccepted then shows a centred message on that client. The companion is moved only on
 * the server, which treats the client's destination as a hint it checks.
 */
using HexDvergrAllies.Core.Monoscripts;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static class DvergrCompanionRecallManager
    {
        internal static void RequestRemoteRecall(Player player)
        {
            if (!player || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }
            // The returned bool is not checked; if companionId comes back as ZDOID.None,
            // RPC_RemoteRecall falls back to the player's first hired companion.
            DvergrCompanionManager.TryGetHiredCompanionId(player, out ZDOID companionId);
            // The proposed spot is 2 units to the player's right, e.g. a player at (0,0,0) facing
            // +Z gives (2,0,0).
            Vector3 destination = player.transform.position + player.transform.right * 2f;
            ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance), "HexDvergrRemoteRecall", player.GetZDOID(), companionId, destination);
        }

        internal static void RPC_RemoteRecall(long sender, ZDOID playerId, ZDOID companionId, Vector3 destination)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
            // Only the peer that owns the player's ZDO may recall for it, and a missing health
            // value counts as alive because the default is 1.
            if (playerZdo == null || playerZdo.GetOwner() != sender || playerZdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
            {
                return;
            }
            long ownerPlayerId = playerZdo.GetLong(ZDOVars.s_playerID);
            if (ownerPlayerId == 0)
            {
                return;
            }
            if (companionId == ZDOID.None)
            {
                List<ZDO> companions = DvergrPersistentOwnership.GetHiredCompanions(ownerPlayerId);
                if (companions.Count == 0)
                {
                    return;
                }
                companionId = companions[0].m_uid;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(companionId);
            if (zdo == null || !DvergrCompanionState.IsHired(zdo) ||
                DvergrCompanionState.GetOwnerPlayerId(zdo) != ownerPlayerId ||
                zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
            {
                return;
            }
            // A destination more than 10 units from the server's copy of the player position is
            // replaced: one 12 units away becomes a point 2 units along world +X from the player.
            if (Vector3.Distance(playerZdo.GetPosition(), destination) > 10f)
            {
                destination = playerZdo.GetPosition() + Vector3.right * 2f;
            }
            // The mode is read before Relocate, so the log and the reply report the mode the
            // companion had before it moved.
            bool wasSentry = DvergrCompanionState.GetMode(zdo) == DvergrCompanionMode.Sentry;
            DvergrCompanionPortalRelocationManager.Relocate(zdo, ownerPlayerId, destination);
            HexLog.LogInfo($"[Dvergr Recall] Accepted: Character={ownerPlayerId}, Companion={companionId}, Destination={destination}, PreviousMode={(wasSentry ? DvergrCompanionMode.Sentry : DvergrCompanionMode.Companion)}");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "HexDvergrRecallAccepted", playerId, wasSentry);
        }

        internal static void RPC_RecallAccepted(long sender, ZDOID playerId, bool wasSentry)
        {
            Player player = Player.m_localPlayer;
            // A reply that is not from the server peer, or that is meant for another player, is
            // dropped.
            if (!player || player.GetZDOID() != playerId || sender != DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance))
            {
                return;
            }
            string message = wasSentry ? "$hex_dvergr_recall_companion_mode" : "$hex_dvergr_recall";
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(message));
        }
    }
}
