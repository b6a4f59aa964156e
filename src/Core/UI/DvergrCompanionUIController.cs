using System;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Companion window, built lazily under InventoryGui from clones of the crafting panel's
    /// background, title and button sprite. While visible it is refreshed from the hired
    /// companion's ZDO.
    /// </summary>
    internal static partial class DvergrCompanionUIController
    {
        /// <summary>
        /// These keys are read straight from the companion ZDO. If they differ from the keys it is
        /// written with, the window shows the default name.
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

        internal static bool IsVisible => _window && _window.activeSelf;

        private static void Open()
        {
            // CreateWindow can bail out if InventoryGui or its crafting children are missing. Open
            // then does nothing, and the next toggle retries.
            if (!_window)
                CreateWindow();
            if (!_window)
                return;

            RefreshCompanionInfo();
            _window.SetActive(true);
        }

        internal static void Close()
        {
            if (_window)
                _window.SetActive(false);
            // The cursor is relocked on every close, even if the window was never built.
            ZCursor.LockState = UnityEngine.CursorLockMode.Locked;
        }

        private static void CreateWindow()
        {
            InventoryGui inventory = InventoryGui.instance;
            if (!inventory)
                return;

            // If any expected vanilla child is missing, nothing is created and _window stays null.
            Transform root = inventory.transform.Find("root/Crafting");
            if (!root)
                return;
            Transform backgroundRoot = root.Find("Bkg");
            Transform titleRoot = root.Find("topic");
            if (!backgroundRoot || !titleRoot)
                return;

            // A full-screen translucent image with raycastTarget set blocks clicks to the UI
            // behind the panel.
            _window = new GameObject("HexDvergrCompanionWindow", typeof(RectTransform), typeof(Image));
            _window.transform.SetParent(inventory.transform, false);
            RectTransform windowRect = _window.GetComponent<RectTransform>();
            windowRect.anchorMin = Vector2.zero;
            windowRect.anchorMax = Vector2.one;
            windowRect.offsetMin = Vector2.zero;
            windowRect.offsetMax = Vector2.zero;
            Image windowImage = _window.GetComponent<Image>();
            windowImage.color = new Color(0f, 0f, 0f, 0.55f);
            windowImage.raycastTarget = true;

            GameObject panel = UnityEngine.Object.Instantiate(backgroundRoot.gameObject, _window.transform, false);
            panel.name = "CompanionPanel";
            panel.SetActive(true);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(.5f, .5f);
            panelRect.anchorMax = new Vector2(.5f, .5f);
            panelRect.pivot = new Vector2(.5f, .5f);
            panelRect.anchoredPosition = Vector2.zero;
            // The panel is a fixed 520x460 centred box. Child positions below are offsets from its
            // centre. Mode, recall and unhire sit at y -85, -140 and -195, 55 apart.
            panelRect.sizeDelta = new Vector2(520f, 460f);

            GameObject title = UnityEngine.Object.Instantiate(titleRoot.gameObject, panel.transform, false);
            title.name = "CompanionTitle";
            title.SetActive(true);
            RectTransform titleRect = title.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(.5f, 1f);
            titleRect.anchorMax = new Vector2(.5f, 1f);
            titleRect.pivot = new Vector2(.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -24f);
            titleRect.sizeDelta = new Vector2(400f, 40f);
            TMPro.TextMeshProUGUI titleText = title.GetComponent<TMPro.TextMeshProUGUI>();
            titleText.text = HexLocalizationManager.Localize("$hex_dvergr_window_title");
            titleText.alignment = TMPro.TextAlignmentOptions.Center;
            // The handler receives panelRect, so dragging the title moves the whole panel. The
            // title needs raycastTarget on to receive drag events.
            title.AddComponent<DvergrCompanionDragHandler>().Initialize(panelRect);
            titleText.raycastTarget = true;

            GameObject description = UnityEngine.Object.Instantiate(titleRoot.gameObject, panel.transform, false);
            description.name = "CompanionDescription";
            description.SetActive(true);
            var descRect = description.GetComponent<RectTransform>();
            descRect.anchorMin = new Vector2(.5f, .5f);
            descRect.anchorMax = new Vector2(.5f, .5f);
            descRect.pivot = new Vector2(.5f, .5f);
            descRect.anchoredPosition = new Vector2(0f, 65f);
            descRect.sizeDelta = new Vector2(440f, 65f);
            var descText = description.GetComponent<TMPro.TextMeshProUGUI>();
            descText.alignment = TMPro.TextAlignmentOptions.Center;
            descText.fontSize = 20f;
            descText.textWrappingMode = TMPro.TextWrappingModes.Normal;
            _descriptionText = descText;

            // This may find no button. The new buttons then keep a plain Image without the game
            // sprite.
            Button sourceButton = root.GetComponentInChildren<Button>(true);
            GameObject modeButton = new GameObject("ModeButton", typeof(RectTransform), typeof(Image), typeof(Button));
            modeButton.transform.SetParent(panel.transform, false);
            RectTransform modeRect = modeButton.GetComponent<RectTransform>();
            modeRect.anchorMin = new Vector2(.5f, .5f);
            modeRect.anchorMax = new Vector2(.5f, .5f);
            modeRect.pivot = new Vector2(.5f, .5f);
            modeRect.anchoredPosition = new Vector2(0f, -85f);
            modeRect.sizeDelta = new Vector2(240f, 48f);
            Image modeImage = modeButton.GetComponent<Image>();
            if (sourceButton)
            {
                var source = sourceButton.GetComponent<Image>();
                if (source)
                {
                    modeImage.sprite = source.sprite;
                    modeImage.type = source.type;
                }
            }
            _modeButton = modeButton.GetComponent<Button>();
            _modeButton.onClick.AddListener(ToggleCompanionMode);
            // The label is cloned from the title so it keeps the game's font. The three buttons
            // cloned from modeButton below find this label through GetComponentInChildren.
            GameObject buttonText = UnityEngine.Object.Instantiate(titleRoot.gameObject, modeButton.transform, false);
            buttonText.name = "ModeButtonText";
            buttonText.SetActive(true);
            RectTransform textRect = buttonText.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            _modeButtonText = buttonText.GetComponent<TMPro.TextMeshProUGUI>();
            _modeButtonText.alignment = TMPro.TextAlignmentOptions.Center;
            _modeButtonText.fontSize = 20f;
            _modeButtonText.raycastTarget = false;

            // Clearing listeners first makes a click on this clone run only the recall request.
            GameObject recallButton = UnityEngine.Object.Instantiate(modeButton, panel.transform, false);
            recallButton.name = "RecallButton";
            recallButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -140f);
            _recallButton = recallButton.GetComponent<Button>();
            _recallButton.onClick.RemoveAllListeners();
            _recallButton.onClick.AddListener(() => DvergrCompanionRecallManager.RequestRemoteRecall(Player.m_localPlayer));
            TMPro.TextMeshProUGUI recallText = recallButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            recallText.text = HexLocalizationManager.Localize("$hex_dvergr_get_over_here");

            GameObject unhireButton = UnityEngine.Object.Instantiate(modeButton, panel.transform, false);
            unhireButton.name = "BreakPactButton";
            unhireButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -195f);
            _unhireButton = unhireButton.GetComponent<Button>();
            _unhireButton.onClick.RemoveAllListeners();
            _unhireButton.onClick.AddListener(ConfirmRemoteUnhire);
            TMPro.TextMeshProUGUI unhireText = unhireButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            unhireText.text = HexLocalizationManager.Localize("$hex_dvergr_break_pact");

            GameObject nameInputObject = new GameObject("CompanionNameInput", typeof(RectTransform), typeof(Image), typeof(TMPro.TMP_InputField));
            nameInputObject.transform.SetParent(panel.transform, false);
            RectTransform nameInputRect = nameInputObject.GetComponent<RectTransform>();
            nameInputRect.anchorMin = new Vector2(.5f, .5f);
            nameInputRect.anchorMax = new Vector2(.5f, .5f);
            nameInputRect.pivot = new Vector2(.5f, .5f);
            nameInputRect.anchoredPosition = new Vector2(-75f, -30f);
            nameInputRect.sizeDelta = new Vector2(240f, 40f);
            Image nameInputImage = nameInputObject.GetComponent<Image>();
            nameInputImage.color = new Color(.12f, .1f, .08f, .95f);
            GameObject inputText = UnityEngine.Object.Instantiate(titleRoot.gameObject, nameInputObject.transform, false);
            inputText.name = "NameInputText";
            inputText.SetActive(true);
            RectTransform inputTextRect = inputText.GetComponent<RectTransform>();
            inputTextRect.anchorMin = Vector2.zero;
            inputTextRect.anchorMax = Vector2.one;
            inputTextRect.offsetMin = new Vector2(10f, 0f);
            inputTextRect.offsetMax = new Vector2(-10f, 0f);
            TMPro.TextMeshProUGUI inputTextComponent = inputText.GetComponent<TMPro.TextMeshProUGUI>();
            inputTextComponent.text = "";
            inputTextComponent.fontSize = 20f;
            inputTextComponent.alignment = TMPro.TextAlignmentOptions.TopLeft;
            inputTextComponent.raycastTarget = false;
            _nameInput = nameInputObject.GetComponent<TMPro.TMP_InputField>();
            // The input rect is its own viewport. The text is inset 10 px on each side.
            _nameInput.textViewport = nameInputRect;
            _nameInput.textComponent = inputTextComponent;
            _nameInput.targetGraphic = nameInputImage;
            // Names are capped at 24 characters on one line.
            _nameInput.characterLimit = 24;
            _nameInput.lineType = TMPro.TMP_InputField.LineType.SingleLine;
            // Any change made through .text also sets this flag, so refresh code writes with
            // SetTextWithoutNotify. While the flag is set, the per-frame refresh stops overwriting
            // the typed name.
            _nameInput.onValueChanged.AddListener(_ => _nameEdited = true);
            GameObject renameButton = UnityEngine.Object.Instantiate(modeButton, panel.transform, false);
            renameButton.name = "RenameButton";
            RectTransform renameRect = renameButton.GetComponent<RectTransform>();
            renameRect.anchoredPosition = new Vector2(150f, -30f);
            renameRect.sizeDelta = new Vector2(130f, 40f);
            _renameButton = renameButton.GetComponent<Button>();
            _renameButton.onClick.RemoveAllListeners();
            _renameButton.onClick.AddListener(RenameCompanion);
            var renameText = renameButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            renameText.text = HexLocalizationManager.Localize("$hex_dvergr_rename");

            GameObject close = new GameObject("CloseButton", typeof(RectTransform), typeof(Image), typeof(Button));
            close.transform.SetParent(panel.transform, false);
            RectTransform closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(.5f, .5f);
            // Anchored to the panel's top-right corner, with its centre 32 px in from both edges.
            closeRect.anchoredPosition = new Vector2(-32f, -32f);
            closeRect.sizeDelta = new Vector2(46f, 46f);
            Image closeImage = close.GetComponent<Image>();
            if (sourceButton)
            {
                Image source = sourceButton.GetComponent<Image>();
                if (source)
                {
                    closeImage.sprite = source.sprite;
                    closeImage.type = source.type;
                }
            }
            close.GetComponent<Button>().onClick.AddListener(Close);
            GameObject closeText = UnityEngine.Object.Instantiate(titleRoot.gameObject, close.transform, false);
            closeText.name = "CloseText";
            closeText.SetActive(true);
            RectTransform closeTextRect = closeText.GetComponent<RectTransform>();
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;
            TMPro.TextMeshProUGUI closeTextComponent = closeText.GetComponent<TMPro.TextMeshProUGUI>();
            closeTextComponent.text = "X";
            closeTextComponent.fontSize = 24f;
            closeTextComponent.alignment = TMPro.TextAlignmentOptions.Center;
            closeTextComponent.raycastTarget = false;

            // Built hidden. Open refreshes the contents before showing it.
            _window.SetActive(false);
        }

        private static void RefreshCompanionInfo()
        {
            // Labels are relocalized on every refresh so a language change shows without
            // rebuilding the window.
            _recallButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text =
                HexLocalizationManager.Localize("$hex_dvergr_get_over_here");
            _renameButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text =
                HexLocalizationManager.Localize("$hex_dvergr_rename");
            _unhireButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text =
                HexLocalizationManager.Localize("$hex_dvergr_break_pact");
            _window.transform.Find("CompanionPanel/CompanionTitle")
                .GetComponent<TMPro.TextMeshProUGUI>().text =
                HexLocalizationManager.Localize("$hex_dvergr_window_title");
            Player player = Player.m_localPlayer;
            // With no hired companion, only recall stays usable, and only for a living player. The
            // name field is cleared and the edit flag reset.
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
            // The stored int is cast directly. Any value other than Sentry is shown as Companion
            // mode.
            DvergrCompanionMode mode = (DvergrCompanionMode)companion.GetInt(ModeKey);
            _descriptionText.text = HexLocalizationManager.Localize("$hex_dvergr_mode_label",
                HexLocalizationManager.Localize(mode == DvergrCompanionMode.Sentry
                    ? "$hex_dvergr_sentry_mode"
                    : "$hex_dvergr_companion_mode"));
            _modeButtonText.text = mode == DvergrCompanionMode.Sentry
                ? HexLocalizationManager.Localize("$hex_dvergr_switch_companion")
                : HexLocalizationManager.Localize("$hex_dvergr_switch_sentry");
            // Once the saved name equals the typed text, for example after a rename went through,
            // the field goes back to tracking the ZDO.
            if (_nameEdited && _nameInput.text == companionName)
                _nameEdited = false;
            // Unsaved edits and a focused field are never overwritten.
            if (!_nameEdited && !_nameInput.isFocused)
                _nameInput.SetTextWithoutNotify(companionName);
            _modeButton.interactable = true;
            _recallButton.interactable = true;
            _renameButton.interactable = true;
            _unhireButton.interactable = true;
            _nameInput.interactable = true;
        }

        /// <summary>
        /// Refreshes only while visible. A hidden window is refreshed again by Open.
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

            DvergrCompanionNameManager.RequestRemoteRename(player, _nameInput.text);
            // Dropping focus lets the refresh take over the field once the saved name matches.
            _nameInput.DeactivateInputField(false);
        }

        private static void ConfirmRemoteUnhire()
        {
            // Unlike the other actions, this check uses the companion id rather than its ZDO.
            if (!DvergrCompanionManager.TryGetHiredCompanionId(Player.m_localPlayer, out _))
                return;
            // Only one popup at a time. A click while any popup is shown is ignored.
            if (!UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible())
                return;

            UnifiedPopup.Push(new YesNoPopup(
                HexLocalizationManager.Localize("$hex_dvergr_break_title"),
                HexLocalizationManager.Localize("$hex_dvergr_break_description"),
                delegate {
                    // Confirming pops the dialog, sends the unhire request and closes the window.
                    // Cancelling only pops the dialog.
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
