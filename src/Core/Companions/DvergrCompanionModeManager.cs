/*
 * Reads and toggles a Dvergr's mode between Companion and Sentry, stored as an int under
 * "HexDvergr_Mode" on the character's world record. A toggle is applied only on the peer that owns
 * the character's record, only for the player who hired it, and only when the request's sender
 * owns that player's record.
 */
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.Monoscripts;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionModeManager
    {
        internal static DvergrCompanionMode GetMode(Character character)
        {
            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                // Characters without a valid network view read as companions.
                return DvergrCompanionMode.Companion;
            }

            return DvergrCompanionState.GetMode(view.GetZDO());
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
            // A sender that doesn't own the hiring player's record can't toggle that player's
            // companion.
            if (playerZdo.GetOwner() != sender)
            {
                return;
            }

            // Any stored mode other than Companion flips to Companion; only Companion goes to
            // Sentry.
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
                // Leaving sentry doesn't move the character here; it stores a point 2 units to the
                // player's right and sets a pending-teleport flag.
                zdo.Set("HexDvergr_RecallPosition",
                    player.transform.position + player.transform.right * 2f);
                zdo.Set("HexDvergr_PendingModeTeleport", true);
            }
            zdo.Set("HexDvergr_Mode", (int)nextMode);

            HexLog.LogInfo($"[Dvergr Companion] Mode changed: Dvergr={character.name}, Player={player.GetPlayerName()}, Mode={nextMode}");
        }
    }
}
