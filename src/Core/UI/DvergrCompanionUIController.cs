/*
 * Drives a static companion window. Open creates the window on first use and refreshes it before
 * showing it. While the window is visible, Update refreshes it on every call from the hired
 * companion's ZDO, which keeps the labels, mode text, name box and button states current. The
 * rename and break-pact actions send remote requests through the name and unhire managers, and
 * break-pact first asks for confirmation in a popup. All the widgets live in shared static fields
 * that RefreshCompanionInfo uses without null checks, so it must run only after the window has
 * been built.
 */
using System;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.UI
{
    internal static partial class DvergrCompanionUIController
    {
        /// <summary>
        /// ZDO keys read directly here: the companion's saved name string and its mode int.
        /// </summary>
        private const string NameKey = "HexDvergr_Name";
        private const string ModeKey = "HexDvergr_Mode";

        private static GameObject _window;
        private static TMPro.TextMeshProUGUI _descriptionText;
        private static Button _modeButton;
        private static TMPro.TextMeshProUGUI _modeButtonText;
        private static Button _recallButton;
        private static TMPro.TMP_InputField _nameInput;
        private static Button _renameButton;
        private static Button _unhireButton;

        /// <summary>
        /// False until the window exists; this checks activeSelf, not whether a parent is active.
        /// </summary>
        internal static bool IsVisible => _window && _window.activeSelf;

        private static void Open()
        {
            if (!_window)
                CreateWindow();
            // CreateWindow may still leave _window unset, so it is checked again before use.
            if (!_window)
                return;

            // Refreshing before activation means the window already shows current data when it
            // first appears.
            RefreshCompanionInfo();
            _window.SetActive(true);
        }

        internal static void Close()
        {
            if (_window)
                _window.SetActive(false);
            // The cursor is locked on every close, even if the window was never created.
            ZCursor.LockState = UnityEngine.CursorLockMode.Locked;
        }

        private static void RefreshCompanionInfo()
        {
            // Labels are relocalized on every refresh so a language change shows without
            // rebuilding the window.
            // Open refreshes it while hidden, so inactive children count.
            _recallButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text =
                HexLocalizationManager.Localize("$hex_dvergr_get_over_here");
            _renameButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text =
                HexLocalizationManager.Localize("$hex_dvergr_rename");
            _unhireButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text =
                HexLocalizationManager.Localize("$hex_dvergr_break_pact");
            _window.transform.Find("CompanionPanel/CompanionTitle")
                .GetComponent<TMPro.TextMeshProUGUI>().text =
                HexLocalizationManager.Localize("$hex_dvergr_window_title");
            Player player = Player.m_localPlayer;
            if (!DvergrCompanionManager.TryGetHiredCompanionZDO(player, out ZDO companion))
            {
                _descriptionText.text = HexLocalizationManager.Localize(
                    "$hex_dvergr_companion_details_unavailable");
                _modeButton.interactable = false;
                _modeButtonText.text = HexLocalizationManager.Localize("$hex_dvergr_no_companion");
                _recallButton.interactable = player && !player.IsDead();
                _renameButton.interactable = false;
                _unhireButton.interactable = false;
                _nameInput.interactable = false;
                _nameInput.SetTextWithoutNotify("");
                _nameEdited = false;
                return;
            }

            string savedName = companion.GetString(NameKey, "");
            string companionName = string.IsNullOrEmpty(savedName)
                ? HexLocalizationManager.Localize("$hex_dvergr_default_name")
                : savedName;
            // A missing mode key reads as 0 and is cast straight to the enum.
            DvergrCompanionMode mode = (DvergrCompanionMode)companion.GetInt(ModeKey);
            _descriptionText.text = HexLocalizationManager.Localize("$hex_dvergr_mode_label",
                HexLocalizationManager.Localize(mode == DvergrCompanionMode.Sentry
                    ? "$hex_dvergr_sentry_mode"
                    : "$hex_dvergr_companion_mode"));
            _modeButtonText.text = mode == DvergrCompanionMode.Sentry
                ? HexLocalizationManager.Localize("$hex_dvergr_switch_companion")
                : HexLocalizationManager.Localize("$hex_dvergr_switch_sentry");
            // An edit counts as done once the saved name equals the typed text. Until then, or
            // while the box has focus, the per-frame refresh leaves the typed text alone. Example:
            // after typing "Brok" and renaming, the box keeps "Brok" until the ZDO name becomes
            // "Brok".
            if (_nameEdited && _nameInput.text == companionName)
                _nameEdited = false;
            if (!_nameEdited && !_nameInput.isFocused)
                _nameInput.SetTextWithoutNotify(companionName);
            _modeButton.interactable = true;
            _recallButton.interactable = true;
            _renameButton.interactable = true;
            _unhireButton.interactable = true;
            _nameInput.interactable = true;
        }

        /// <summary>
        /// While the window is shown, each call rebuilds all its text, so changes to the
        /// companion's ZDO appear without reopening it.
        /// </summary>
        internal static void Update()
        {
            if (IsVisible)
                RefreshCompanionInfo();
        }

        private static void RenameCompanion()
        {
            Player player = Player.m_localPlayer;
            if (!DvergrCompanionManager.TryGetHiredCompanionZDO(player, out _))
                return;

            // The name is sent exactly as typed. The field then loses focus, so later refreshes
            // may overwrite it once the edit has been settled.
            DvergrCompanionNameManager.RequestRemoteRename(player, _nameInput.text);
            _nameInput.DeactivateInputField(false);
        }

        private static void ConfirmRemoteUnhire()
        {
            if (!DvergrCompanionManager.TryGetHiredCompanionId(Player.m_localPlayer, out _))
                return;
            // Nothing happens without a hired companion, or when the popup system is unavailable
            // or already showing something, so prompts never stack.
            if (!UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible())
                return;

            UnifiedPopup.Push(new YesNoPopup(
                HexLocalizationManager.Localize("$hex_dvergr_break_title"),
                HexLocalizationManager.Localize("$hex_dvergr_break_description"),
                delegate {
                    // The Yes branch pops the popup, sends the unhire request and then closes the
                    // window; the No branch only pops the popup.
                    UnifiedPopup.Pop();
                    DvergrCompanionUnhireManager.RequestRemoteUnhire(Player.m_localPlayer);
                    Close();
                },
                delegate { UnifiedPopup.Pop(); },
                false,
                false));
            UnifiedPopup.SetFocus();
        }
    }
}
