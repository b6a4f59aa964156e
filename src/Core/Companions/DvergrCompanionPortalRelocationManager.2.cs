using HarmonyLib;
using HexDvergrAllies.Core.Networking;
using UnityEngine;
using System;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Server-side move of a hired companion to its owner after a portal trip.
    /// </summary>
    internal static class DvergrCompanionPortalRelocationManager
    {
        private const string RelocateRpc = "HexDvergrRelocate";
        private const string HiredKey = "HexDvergr_IsHired";
        private const string OwnerKey = "HexDvergr_HiredBy";
        private const string ModeKey = "HexDvergr_Mode";

        /// <summary>
        /// Distances are in world units. The companion must be within 30 of the client's source
        /// point, and the trip must cover at least 30.
        /// </summary>
        private const float MaximumSourceDistance = 30f;
        private const float MaximumDestinationDistance = 10f;
        private const float MinimumTravelDistance = 30f;

        private static readonly Func<ZRoutedRpc, long> GetServerPeerID =
            AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(
                AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.GetServerPeerID)));

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, Vector3, Vector3>(
                RelocateRpc,
                RPC_Relocate);

            Plugin.Log.LogInfo(
                "[Dvergr Portal] Relocation RPC registered.");
        }

        /// <summary>
        /// Only the peer owning the player object sends the request. The destination is 2 units to
        /// the player's right.
        /// </summary>
        internal static void RequestRelocation(Player player, ZDOID companionId, Vector3 sourcePosition)
        {
            if (!player || !player.IsOwner()) { return; }

            Transform playerTransform = player.transform;

            Vector3 localDestination = playerTransform.position + playerTransform.right * 2f;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                RelocateRpc,
                player.GetZDOID(),
                companionId,
                sourcePosition,
                localDestination);

            Plugin.Log.LogInfo(
                $"[Dvergr Portal] Relocation requested: Companion={companionId}, Destination={localDestination}");
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. The sender must own the player ZDO,
        /// and the companion must exist, be hired, have an owner, and be owned by the requester.
        /// </summary>
        private static void RPC_Relocate(
            long sender,
            ZDOID playerId,
            ZDOID companionId,
            Vector3 sourcePosition,
            Vector3 destination)
        {
            if (!ZNet.instance.IsServer()) { return; }

            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);

            if (playerZdo == null ||
                playerZdo.GetOwner() != sender)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation rejected: Companion={companionId}, Reason=Invalid player or sender");

                return;
            }

            ZDO companionZdo =
                ZDOMan.instance.GetZDO(companionId);

            if (companionZdo == null)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation rejected: Companion={companionId}, Reason=ZDO not found");

                return;
            }

            if (!companionZdo.GetBool(HiredKey, false))
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation rejected: Companion={companionId}, Reason=Not hired");

                return;
            }

            long ownerPlayerId =
                companionZdo.GetLong(OwnerKey, 0L);

            if (ownerPlayerId == 0L)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation rejected: Companion={companionId}, Reason=Missing hiring player");

                return;
            }

            long requestingPlayerId =
                playerZdo.GetLong(ZDOVars.s_playerID, 0L);

            if (requestingPlayerId == 0L ||
                requestingPlayerId != ownerPlayerId)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation rejected: Companion={companionId}, Reason=Requester is not hiring player");

                return;
            }

            float distanceToClientSource =
                Vector3.Distance(
                    companionZdo.GetPosition(),
                    sourcePosition);

            // The source point must lie near the server's stored companion position. For example,
            // a companion at (0,0,0) and a source at (25,0,10) are about 26.9 apart, which passes.
            if (distanceToClientSource > MaximumSourceDistance)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation rejected: Companion={companionId}, Reason=Source position mismatch, Distance={distanceToClientSource:F2}");

                return;
            }

            float travelDistance =
                Vector3.Distance(sourcePosition, destination);

            // For example, a source at (0,0,0) and a destination at (20,0,20) are about 28.3
            // apart, which is refused.
            if (travelDistance < MinimumTravelDistance)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation rejected: Companion={companionId}, Reason=Travel distance too short");

                return;
            }

            Vector3 serverPlayerPosition = playerZdo.GetPosition();

            float playerDestinationDelta =
                Vector3.Distance(
                    serverPlayerPosition,
                    destination);

            // This is only logged. The move still uses the client's destination even when it is
            // over 10 units from the server's player position.
            if (playerDestinationDelta > MaximumDestinationDistance)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Player position not synchronized: Companion={companionId}, ServerPosition={serverPlayerPosition}, RequestedDestination={destination}, Distance={playerDestinationDelta:F2}");
            }

            // While the server has the companion loaded, the request is dropped and the ZDO is
            // left unchanged.
            if (ZNetScene.instance.FindInstance(companionId))
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Portal] Relocation deferred: Companion={companionId}, Reason=Still loaded on server");

                return;
            }

            Vector3 previousPosition =
                companionZdo.GetPosition();

            // The server takes ownership before writing the mode and position. The ZDO is then
            // pushed out at once.
            companionZdo.SetOwner(
                ZDOMan.GetSessionID());

            companionZdo.Set(
                ModeKey,
                0);

            companionZdo.SetPosition(destination);

            ZDOMan.instance.ForceSendZDO(companionId);

            Plugin.Log.LogInfo(
                $"[Dvergr Portal] Relocated: Companion={companionId}, From={previousPosition}, To={destination}, HiredBy={ownerPlayerId}");
        }
    }
}
