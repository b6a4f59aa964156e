using BepInEx.Configuration;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static class DvergrCompanionRecallManager
{
    internal static void RequestRemoteRecall(Player player)
    {
        if (!player || !DvergrCompanionManager.TryGetHiredCompanionId(player, out var companionId))
            return;

        // This is two metres to the player's right: a player at (0,0,0) facing +Z sends (2,0,0).
        var destination =
            player.transform.position + player.transform.right * 2.0f;

        ZRoutedRpc.instance.InvokeRoutedRPC(
            DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
            "HexDvergrRemoteRecall",
            player.GetZDOID(),
            companionId,
            destination
        );
    }

    internal static void RPC_RemoteRecall(
        long sender,
        ZDOID playerId,
        ZDOID companionId,
        Vector3 destination
    )
    {
        if (!ZNet.instance.IsServer())
            return;

        var playerZdo = ZDOMan.instance.GetZDO(playerId);
        var companionZdo = ZDOMan.instance.GetZDO(companionId);

        if (playerZdo == null || companionZdo == null || playerZdo.GetOwner() != sender)
            return;

        var playerNumericId = playerZdo.GetLong(ZDOVars.s_playerID);

        if (playerNumericId == 0L ||
            !companionZdo.GetBool("HexDvergr_IsHired") ||
            companionZdo.GetLong("HexDvergr_HiredBy") != playerNumericId)
            return;

        var playerPosition = playerZdo.GetPosition();

        const float maxRecallDistance = 10.0f;

        // The destination must lie within 10 m of the player's synced position, so the 2 m offset
        // passes while far-off points are refused.
        if (Vector3.Distance(playerPosition, destination) > maxRecallDistance)
            return;

        // Only flags are written here; the move is left to whatever reads PendingModeTeleport and
        // RecallPosition.
        companionZdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Follow);
        companionZdo.Set("HexDvergr_RecallPosition", destination);
        companionZdo.Set("HexDvergr_PendingModeTeleport", true);
    }
}
