using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Confirms before unhiring a companion the player interacts with. Only one confirmation can be
    /// pending.
    /// </summary>
    internal static class DvergrPactDialogController
    {
        private static bool _confirmationPending;

        internal static bool ShowBreakPactConfirmation(Player player, Character character)
        {
            if (!player || !character)
            {
                return false;
            }

            // The flag is set before Push and cleared by either button, so repeated interactions
            // cannot stack dialogs.
            if (_confirmationPending)
            {
                Plugin.Log.LogInfo(
                    "[Dvergr Companion] Break Pact confirmation already pending.");

                return false;
            }

            if (!UnifiedPopup.IsAvailable())
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Companion] Break Pact confirmation unavailable: " +
                    "UnifiedPopup is not available.");

                return false;
            }

            if (UnifiedPopup.IsVisible())
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Companion] Break Pact confirmation unavailable: " +
                    "Another popup is visible.");

                return false;
            }

            ZNetView netView = character.GetComponent<ZNetView>();
            if (!netView || !netView.IsValid())
            {
                return false;
            }

            if (!DvergrCompanionManager.IsHiredByPlayer(
                    character,
                    player))
            {
                return false;
            }

            // Only the id is captured. The character may unload or change while the dialog is
            // open, so it is looked up again on confirm.
            ZDOID companionId = netView.GetZDO().m_uid;

            var popup = new YesNoPopup(
                "Break Your Pact?",
                "Release this Dvergr from your service?\n\n" +
                "Your companion will return to its original home.",
                () =>
                {
                    // Cleared first so a new confirmation can open even when the confirm aborts
                    // below.
                    _confirmationPending = false;

                    UnifiedPopup.Pop();

                    // Ownership is rechecked on a freshly found instance, because the companion
                    // may have unloaded or changed owner meanwhile.
                    if (!player || ZNetScene.instance == null)
                    {
                        return;
                    }

                    GameObject freshCompanionObject =
                        ZNetScene.instance.FindInstance(companionId);

                    if (!freshCompanionObject)
                    {
                        Plugin.Log.LogWarning(
                            "[Dvergr Companion] Break Pact aborted: " +
                            "Companion no longer loaded.");

                        return;
                    }

                    Character freshCharacter =
                        freshCompanionObject.GetComponent<Character>();

                    if (!freshCharacter ||
                        !DvergrCompanionManager.IsHiredByPlayer(
                            freshCharacter,
                            player))
                    {
                        Plugin.Log.LogWarning(
                            "[Dvergr Companion] Break Pact aborted: " +
                            "Companion no longer belongs to player.");

                        return;
                    }

                    Plugin.Log.LogInfo(
                        "[Dvergr Companion] Break Pact confirmed: " +
                        $"ZDO={companionId}");

                    DvergrCompanionUnhireManager.RequestUnhire(
                        player,
                        freshCharacter);
                },
                () =>
                {
                    _confirmationPending = false;

                    UnifiedPopup.Pop();

                    Plugin.Log.LogInfo(
                        "[Dvergr Companion] Break Pact canceled by player.");
                },
                cacheButtons: false,
                useDialogBoxWidth: false);

            // Set just before Push. Every earlier return leaves it false, so a failed attempt
            // never blocks later ones.
            _confirmationPending = true;

            UnifiedPopup.Push(popup);
            UnifiedPopup.SetFocus();

            Plugin.Log.LogInfo(
                "[Dvergr Companion] Break Pact confirmation opened: " +
                $"Dvergr={character.name}, ZDO={companionId}");

            // Returns true only when the dialog was actually shown.
            return true;
        }
    }
}
