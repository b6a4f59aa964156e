using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.Monoscripts;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static class DvergrCompanionModeManager
    {
        internal static DvergrCompanionMode GetMode(Character character)
        {
            var view = character.GetComponent<ZNetView>();
            // Defaults to Companion mode when the network view is invalid.
            if (!view || !view.IsValid())
            {
                return DvergrCompanionMode.Companion;
            }

            return DvergrCompanionState.GetMode(view.GetZDO());
        }

        /// <summary>
        /// Automatic targeting is suppressed only for a hired companion that is not in Sentry mode,
        /// and only on the instance that owns it. A sentry keeps choosing its own targets.
        /// </summary>
        internal static bool ShouldSuppressAutomaticTargeting(BaseAI baseAI)
        {
            if (!(baseAI is MonsterAI monsterAi))
            {
                return false;
            }

            Character character = monsterAi.GetComponent<Character>();
            if (!character || !DvergrCompanionState.IsHired(character))
            {
                return false;
            }

            if (GetMode(character) == DvergrCompanionMode.Sentry)
            {
                return false;
            }

            var view = character.GetComponent<ZNetView>();
            return view && view.IsValid() && view.IsOwner();
        }

        internal static void RequestToggleMode(Player player, Character character)
        {
            // This is a client-side pre-check. SetMode repeats it on the owning instance.
            if (!DvergrCompanionManager.IsHiredByPlayer(character, player))
            {
                return;
            }

            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return;
            }

            view.InvokeRPC("HexDvergrSetMode", player.GetZDOID());
        }

        internal static void SetMode(Character character, long sender, ZDOID playerId)
        {
            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            Player player = DvergrCompanionManager.ResolvePlayer(playerId);
            if (!player || !DvergrCompanionManager.IsHiredByPlayer(character, player))
            {
                return;
            }

            ZDO playerZdo = player.GetComponent<ZNetView>().GetZDO();
            // The sender must own the player's record, so a peer cannot toggle someone else's
            // companion by passing their ZDOID.
            if (playerZdo.GetOwner() != sender)
            {
                return;
            }

            // Any mode other than Companion toggles back to Companion.
            var nextMode = GetMode(character) != DvergrCompanionMode.Companion
                ? DvergrCompanionMode.Companion
                : DvergrCompanionMode.Sentry;

            ZDO zdo = view.GetZDO();

            if (nextMode == DvergrCompanionMode.Sentry)
            {
                DvergrCompanionSentryMode.Activate(character, player.transform.position);
            }
            else
            {
                // The recall point is 2 m to the player's right. It is written before the mode so
                // that it is present when the mode changes.
                zdo.Set("HexDvergr_RecallPosition",
                    player.transform.position + player.transform.right * 2f);
                zdo.Set("HexDvergr_PendingModeTeleport", true);
            }
            zdo.Set("HexDvergr_Mode", (int)nextMode);

            HexLog.LogInfo($"[Dvergr Companion] Mode changed: Dvergr={character.name}, Player={player.GetPlayerName()}, Mode={nextMode}");
        }

        internal static void RequestRemoteToggleMode(Player player)
        {
            if (!player || !DvergrCompanionManager.TryGetHiredCompanionId(player, out ZDOID companionId))
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrRemoteSetMode", player.GetZDOID(), companionId);
        }

        /// <summary>
        /// Server path for companions that may be far away or unloaded. It works on the records
        /// directly and applies the same sender and owner checks.
        /// </summary>
        internal static void RPC_RemoteSetMode(long sender, ZDOID playerId, ZDOID companionId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
            ZDO companionZdo = ZDOMan.instance.GetZDO(companionId);
            if (playerZdo == null || companionZdo == null || playerZdo.GetOwner() != sender)
            {
                return;
            }

            long playerCharacter = playerZdo.GetLong(ZDOVars.s_playerID, 0L);
            if (playerCharacter == 0L ||
                !companionZdo.GetBool("HexDvergr_IsHired", false) ||
                companionZdo.GetLong("HexDvergr_HiredBy", 0L) != playerCharacter)
            {
                return;
            }

            var nextMode = companionZdo.GetInt("HexDvergr_Mode", 0) !=
                           (int)DvergrCompanionMode.Companion
                ? DvergrCompanionMode.Companion
                : DvergrCompanionMode.Sentry;
            if (nextMode == DvergrCompanionMode.Sentry)
            {
                companionZdo.Set("HexDvergr_SentryPosition", playerZdo.GetPosition());
            }
            else
            {
                // No transform is available here, so the offset uses world +X rather than the
                // player's facing.
                companionZdo.Set("HexDvergr_RecallPosition",
                    playerZdo.GetPosition() + Vector3.right * 2f);
                companionZdo.Set("HexDvergr_PendingModeTeleport", true);
            }
            companionZdo.Set("HexDvergr_Mode", (int)nextMode);
        }
    }
}
