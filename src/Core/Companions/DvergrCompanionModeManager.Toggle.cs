/*
 * Decides when a hired Dvergr's automatic targeting is suppressed, and toggles its mode between
 * Companion and Sentry. The toggle goes either as an RPC on a loaded character or as a routed
 * request that the server checks and applies to the companion's ZDO.
 */
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionModeManager
    {
        /// <summary>
        /// Returns true only for a MonsterAI on a hired Dvergr that is not in Sentry mode, and only
        /// on the client that owns its ZNetView; Sentry keeps automatic targeting.
        /// </summary>
        internal static bool ShouldSuppressAutomaticTargeting(BaseAI baseAI)
        {
            if (!(baseAI is MonsterAI monsterAI)) { return false; }

            Character character = monsterAI.GetComponent<Character>();

            if (!character ||
                !DvergrCompanionState.IsHired(character) ||
                GetMode(character) == DvergrCompanionMode.Sentry)
            {
                return false;
            }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            return zNetView &&
                   zNetView.IsValid() &&
                   zNetView.IsOwner();
        }

        internal static void RequestToggleMode(Player player, Character character)
        {
            // Nothing is sent unless this player is the recorded owner.
            if (!DvergrCompanionManager.IsHiredByPlayer(character, player)) { return; }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            if (!zNetView || !zNetView.IsValid()) { return; }

            zNetView.InvokeRPC("HexDvergrSetMode", player.GetZDOID());
        }

        internal static void RequestRemoteToggleMode(Player player)
        {
            if (!player ||
                !DvergrCompanionManager.TryGetHiredCompanionId(player, out ZDOID companionId))
            {
                return;
            }

            // Needs no loaded character: the request goes to the server peer and carries both
            // ZDOIDs.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrRemoteSetMode",
                player.GetZDOID(),
                companionId);
        }

        internal static void RPC_RemoteSetMode(
            long sender,
            ZDOID playerId,
            ZDOID companionId)
        {
            if (!ZNet.instance.IsServer()) { return; }

            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
            ZDO companionZdo = ZDOMan.instance.GetZDO(companionId);

            // The sender must own the player ZDO, so a client can only act for its own player.
            if (playerZdo == null ||
                companionZdo == null ||
                playerZdo.GetOwner() != sender)
            {
                return;
            }

            long playerEntityId = playerZdo.GetLong(ZDOVars.s_playerID, 0L);
            // The owner check uses the player ID stored in the player ZDO, not a value taken from
            // the request.
            if (playerEntityId == 0L ||
                !companionZdo.GetBool("HexDvergr_IsHired", false) ||
                companionZdo.GetLong("HexDvergr_HiredBy", 0L) != playerEntityId)
            {
                return;
            }

            // A stored Companion mode flips to Sentry; any other stored value flips to Companion.
            DvergrCompanionMode nextMode = companionZdo.GetInt("HexDvergr_Mode", 0) == (int)DvergrCompanionMode.Companion
                ? DvergrCompanionMode.Sentry
                : DvergrCompanionMode.Companion;

            if (nextMode == DvergrCompanionMode.Sentry)
            {
                // Sentry is anchored at the player's position at the moment of the toggle.
                companionZdo.Set("HexDvergr_SentryPosition", playerZdo.GetPosition());
            }
            else
            {
                // The recall point is 2 units along world X from the player; for example, a player
                // at (10, 0, 5) gives (12, 0, 5). The pending flag asks for a teleport there.
                companionZdo.Set(
                    "HexDvergr_RecallPosition",
                    playerZdo.GetPosition() + Vector3.right * 2f);
                companionZdo.Set("HexDvergr_PendingModeTeleport", true);
            }

            companionZdo.Set("HexDvergr_Mode", (int)nextMode);
        }
    }
}
