/*
 * Shows a yes/no popup that asks the player to confirm breaking the pact with a hired companion,
 * and on yes hands the request to the unhire manager. The method runs all of its guards before
 * pushing the popup, and returns true only when a popup was opened. The companion is captured by
 * its network id. The yes callback resolves that id and checks the companion again when clicked,
 * since the companion may have unloaded or changed owner while the popup was open.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.UI
{
    internal static partial class DvergrPactDialogController
    {
        /// <summary>
        /// Guards against stacking a second confirmation. Only the yes and no callbacks below reset
        /// it. It counts only while a popup is shown, so one closed some other way, such as by
        /// leaving the world, blocks nothing.
        /// </summary>
        private static bool _confirmationPending;

        internal static bool ShowBreakPactConfirmation(
            Player player,
            Character character)
        {
            if (!player || !character)
                return false;

            // A pending confirmation that is still visible is logged as a duplicate; any other
            // visible popup is rejected by the later visibility check.
            if (_confirmationPending && UnifiedPopup.IsVisible())
            {
                HexLog.LogInfo("[Dvergr Companion] Break Pact confirmation already pending.");
                return false;
            }

            if (!UnifiedPopup.IsAvailable())
            {
                HexLog.LogWarning(
                    "[Dvergr Companion] Break Pact confirmation unavailable: UnifiedPopup is not available."
                );

                return false;
            }

            if (UnifiedPopup.IsVisible())
            {
                HexLog.LogWarning(
                    "[Dvergr Companion] Break Pact confirmation unavailable: Another popup is visible."
                );

                return false;
            }

            ZNetView view = character.GetComponent<ZNetView>();

            // Without a valid network view there is no ZDO to identify the companion by.
            if (!view || !view.IsValid())
                return false;

            // Only the player who hired this companion may break its pact.
            if (!DvergrCompanionManager.IsHiredByPlayer(character, player))
                return false;

            ZDOID companionId = view.GetZDO().m_uid;

            YesNoPopup popup = new YesNoPopup(
                HexLocalizationManager.Localize("$hex_dvergr_break_title"),
                HexLocalizationManager.Localize("$hex_dvergr_break_description"),

                new PopupButtonCallback(delegate
                {
                    // The flag is cleared and the popup is popped first, so every early return
                    // below still leaves the dialog closed.
                    _confirmationPending = false;
                    UnifiedPopup.Pop();

                    // The player or the network scene may have been destroyed during the wait; in
                    // that case the confirmation silently does nothing.
                    if (!player ||
                        !ZNetScene.instance)
                    {
                        return;
                    }

                    GameObject instance =
                        ZNetScene.instance.FindInstance(companionId);

                    if (!instance)
                    {
                        HexLog.LogWarning(
                            "[Dvergr Companion] Break Pact aborted: Companion no longer loaded."
                        );

                        return;
                    }

                    Character companion =
                        instance.GetComponent<Character>();

                    // Ownership is checked again because it can change between opening the popup
                    // and confirming it.
                    if (!companion ||
                        !DvergrCompanionManager.IsHiredByPlayer(
                            companion,
                            player))
                    {
                        HexLog.LogWarning(
                            "[Dvergr Companion] Break Pact aborted: Companion no longer belongs to player."
                        );

                        return;
                    }

                    HexLog.LogInfo(
                        $"[Dvergr Companion] Break Pact confirmed: ZDO={companionId}"
                    );

                    DvergrCompanionUnhireManager.RequestUnhire(
                        player,
                        companion
                    );
                }),

                new PopupButtonCallback(delegate
                {
                    // Cancel only closes the popup and leaves the companion unchanged.
                    _confirmationPending = false;
                    UnifiedPopup.Pop();

                    HexLog.LogInfo(
                        "[Dvergr Companion] Break Pact canceled by player."
                    );
                })
            );

            // The flag is set only once the popup is built, so every earlier return leaves it
            // untouched.
            _confirmationPending = true;
            UnifiedPopup.Push(popup);

            UnifiedPopup.SetFocus();

            HexLog.LogInfo(
                $"[Dvergr Companion] Break Pact confirmation opened: " +
                $"Dvergr={character.name}, " +
                $"ZDO={companionId}"
            );

            return true;
        }
    }
}
