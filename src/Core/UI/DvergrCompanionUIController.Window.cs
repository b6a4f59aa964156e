/*
 * Builds and opens or closes the companion window that the player uses to manage a hired
 * companion. CreateWindow clones the inventory GUI's crafting background and title text as
 * templates, puts them on a full-screen overlay parented to the inventory GUI, and adds buttons
 * for mode, recall, breaking the pact, renaming and closing, plus a name field. It stores the
 * description text, buttons and input field in static fields for the other methods to use, and it
 * leaves the window inactive, so the window shows only after Open. Toggle closes an open window
 * and refuses to open one while another game screen has input.
 */
using HexDvergrAllies.Core.Companions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.UI
{
    internal static partial class DvergrCompanionUIController
    {
        /// <summary>
        /// Static flag set by any change to the name field. It lasts across window openings because
        /// nothing in this file clears it.
        /// </summary>
        private static bool _nameEdited;

        internal static void Toggle()
        {
            // An open window always closes here, even when another screen is showing.
            if (IsVisible)
            {
                Close();
                return;
            }

            // Opening is refused while the menu, inventory, store, text input, console or large
            // map is up, so the window never stacks over a screen that already takes input.
            if (Menu.IsVisible() ||
                InventoryGui.IsVisible() ||
                StoreGui.IsVisible() ||
                TextInput.IsVisible() ||
                Console.IsVisible() ||
                Minimap.IsOpen())
            {
                return;
            }

            Open();
        }

        private static void CreateWindow()
        {
            InventoryGui inventoryGui = InventoryGui.instance;
            // Each early return leaves _window unchanged and no partial UI behind, because nothing
            // has been created yet at that point.
            if (!inventoryGui)
            {
                return;
            }

            // The crafting panel provides the templates. When it, its Bkg background or its topic
            // text can't be found, no window is built.
            Transform craftingPanel = inventoryGui.transform.Find("root/Crafting");
            if (!craftingPanel)
            {
                return;
            }

            Transform panelTemplate = craftingPanel.Find("Bkg");
            Transform titleTemplate = craftingPanel.Find("topic");
            if (!panelTemplate || !titleTemplate)
            {
                return;
            }

            // The root stretches over the whole inventory GUI. Its translucent black Image is a
            // raycast target, so clicks meant for the game UI behind the panel land on the
            // overlay.
            _window = new GameObject(
                "HexDvergrCompanionWindow",
                typeof(RectTransform),
                typeof(Image));

            _window.transform.SetParent(inventoryGui.transform, false);

            RectTransform windowRect = _window.GetComponent<RectTransform>();
            windowRect.anchorMin = Vector2.zero;
            windowRect.anchorMax = Vector2.one;
            windowRect.offsetMin = Vector2.zero;
            windowRect.offsetMax = Vector2.zero;

            Image overlay = _window.GetComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, 0.55f);
            overlay.raycastTarget = true;

            // The cloned background is anchored and pivoted at the center, so an anchoredPosition
            // of zero puts it in the middle of the screen at 520 by 460.
            GameObject panelObject = Object.Instantiate(
                panelTemplate.gameObject,
                _window.transform,
                false);

            panelObject.name = "CompanionPanel";
            panelObject.SetActive(true);

            RectTransform panel = panelObject.GetComponent<RectTransform>();
            panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            panel.sizeDelta = new Vector2(520f, 460f);

            // The title is pinned to the top middle of the panel and hangs 24 units below its
            // upper edge because its pivot is also at the top.
            GameObject titleObject = Object.Instantiate(
                titleTemplate.gameObject,
                panel,
                false);

            titleObject.name = "CompanionTitle";
            titleObject.SetActive(true);

            RectTransform titleRect = titleObject.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -24f);
            titleRect.sizeDelta = new Vector2(400f, 40f);

            TextMeshProUGUI title = titleObject.GetComponent<TextMeshProUGUI>();
            title.text = "Dvergr Companion";
            title.alignment = TextAlignmentOptions.Center;
            // The drag handler gets the panel rather than the title, so dragging the title moves
            // the whole panel. raycastTarget must stay true or the title would receive no drag
            // events.
            titleObject.AddComponent<DvergrCompanionDragHandler>().Initialize(panel);
            title.raycastTarget = true;

            GameObject descriptionObject = Object.Instantiate(
                titleTemplate.gameObject,
                panel,
                false);

            descriptionObject.name = "CompanionDescription";
            descriptionObject.SetActive(true);

            RectTransform descriptionRect = descriptionObject.GetComponent<RectTransform>();
            // Centered anchors put the description 65 units above the panel's middle. Its 440
            // width leaves 40 units of margin on each side of the 520 panel, and normal wrapping
            // keeps long text inside it.
            descriptionRect.anchorMin = new Vector2(0.5f, 0.5f);
            descriptionRect.anchorMax = new Vector2(0.5f, 0.5f);
            descriptionRect.pivot = new Vector2(0.5f, 0.5f);
            descriptionRect.anchoredPosition = new Vector2(0f, 65f);
            descriptionRect.sizeDelta = new Vector2(440f, 65f);

            TextMeshProUGUI description = descriptionObject.GetComponent<TextMeshProUGUI>();
            description.alignment = TextAlignmentOptions.Center;
            description.fontSize = 20f;
            description.textWrappingMode = TextWrappingModes.Normal;
            _descriptionText = description;

            // Passing true includes inactive children. This may still return null, and the button
            // images then keep their default look without a template sprite.
            Button templateButton =
                craftingPanel.GetComponentInChildren<Button>(true);

            // The mode button is built from scratch at 240 by 48, 85 units below center. Later it
            // serves as the template for the recall, break-pact and rename buttons.
            GameObject modeButtonObject = new(
                "ModeButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));

            modeButtonObject.transform.SetParent(panel, false);

            RectTransform modeRect =
                modeButtonObject.GetComponent<RectTransform>();

            modeRect.anchorMin = new Vector2(0.5f, 0.5f);
            modeRect.anchorMax = new Vector2(0.5f, 0.5f);
            modeRect.pivot = new Vector2(0.5f, 0.5f);
            modeRect.anchoredPosition = new Vector2(0f, -85f);
            modeRect.sizeDelta = new Vector2(240f, 48f);

            Image modeImage = modeButtonObject.GetComponent<Image>();

            // The sprite and image type are copied only when both the template button and its
            // Image exist.
            if (templateButton)
            {
                Image templateImage =
                    templateButton.GetComponent<Image>();

                if (templateImage)
                {
                    modeImage.sprite = templateImage.sprite;
                    modeImage.type = templateImage.type;
                }
            }

            _modeButton =
                modeButtonObject.GetComponent<Button>();

            _modeButton.onClick.AddListener(
                ToggleCompanionMode);

            // The label reuses the title template and stretches to fill its button. With
            // raycastTarget off, clicks pass through the label to the button.
            GameObject modeTextObject =
                Object.Instantiate(
                    titleTemplate.gameObject,
                    modeButtonObject.transform,
                    false);

            modeTextObject.name = "ModeButtonText";
            modeTextObject.SetActive(true);

            RectTransform modeTextRect =
                modeTextObject.GetComponent<RectTransform>();

            modeTextRect.anchorMin = Vector2.zero;
            modeTextRect.anchorMax = Vector2.one;
            modeTextRect.offsetMin = Vector2.zero;
            modeTextRect.offsetMax = Vector2.zero;

            _modeButtonText =
                modeTextObject
                    .GetComponent<TextMeshProUGUI>();

            _modeButtonText.alignment =
                TextAlignmentOptions.Center;

            _modeButtonText.fontSize = 20f;
            _modeButtonText.raycastTarget = false;

            // Copies of the mode button keep its size, sprite and label child. Each copy then
            // clears any runtime listeners and adds its own handler, so a click runs only that
            // handler.
            GameObject recallButtonObject = Object.Instantiate(
                modeButtonObject,
                panel,
                false);
            recallButtonObject.name = "RecallButton";
            // The buttons sit 55 units apart at -85, -140 and -195. With a height of 48, that
            // leaves a 7-unit gap between them.
            recallButtonObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -140f);

            _recallButton = recallButtonObject.GetComponent<Button>();
            _recallButton.onClick.RemoveAllListeners();
            // The recall request is sent for whichever local player exists when the button is
            // clicked, not when the window is built.
            _recallButton.onClick.AddListener(() =>
                DvergrCompanionRecallManager.RequestRemoteRecall(Player.m_localPlayer));
            recallButtonObject.GetComponentInChildren<TextMeshProUGUI>().text = "Get over here";

            GameObject unhireButtonObject = Object.Instantiate(
                modeButtonObject,
                panel,
                false);
            unhireButtonObject.name = "BreakPactButton";
            unhireButtonObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -195f);

            _unhireButton = unhireButtonObject.GetComponent<Button>();
            _unhireButton.onClick.RemoveAllListeners();
            _unhireButton.onClick.AddListener(ConfirmRemoteUnhire);
            unhireButtonObject.GetComponentInChildren<TextMeshProUGUI>().text = "Break Pact";

            // The name field sits 75 units left of center and is 240 wide, so it spans -195 to 45.
            // The 130-wide rename button at 150 spans 85 to 215, which leaves a 40-unit gap and
            // still fits inside the panel's half-width of 260.
            GameObject nameInputObject = new(
                "CompanionNameInput",
                typeof(RectTransform),
                typeof(Image),
                typeof(TMP_InputField));

            nameInputObject.transform.SetParent(panel, false);

            RectTransform nameInputRect = nameInputObject.GetComponent<RectTransform>();
            nameInputRect.anchorMin = new Vector2(0.5f, 0.5f);
            nameInputRect.anchorMax = new Vector2(0.5f, 0.5f);
            nameInputRect.pivot = new Vector2(0.5f, 0.5f);
            nameInputRect.anchoredPosition = new Vector2(-75f, -30f);
            nameInputRect.sizeDelta = new Vector2(240f, 40f);

            Image nameInputImage = nameInputObject.GetComponent<Image>();
            nameInputImage.color = new Color(0.12f, 0.10f, 0.08f, 0.95f);

            GameObject nameTextObject = Object.Instantiate(
                titleTemplate.gameObject,
                nameInputObject.transform,
                false);

            nameTextObject.name = "NameInputText";
            nameTextObject.SetActive(true);

            RectTransform nameTextRect = nameTextObject.GetComponent<RectTransform>();
            nameTextRect.anchorMin = Vector2.zero;
            nameTextRect.anchorMax = Vector2.one;
            // The text is inset 10 units on each side so typed characters don't touch the field's
            // edge.
            nameTextRect.offsetMin = new Vector2(10f, 0f);
            nameTextRect.offsetMax = new Vector2(-10f, 0f);

            TextMeshProUGUI nameText = nameTextObject.GetComponent<TextMeshProUGUI>();
            nameText.text = "";
            nameText.fontSize = 20f;
            nameText.alignment = TextAlignmentOptions.MidlineLeft;
            nameText.raycastTarget = false;

            _nameInput = nameInputObject.GetComponent<TMP_InputField>();
            // The field itself serves as the text viewport. The cloned title text renders the
            // input, and the field's background is the graphic that reacts to selection.
            _nameInput.textViewport = nameInputRect;
            _nameInput.textComponent = nameText;
            _nameInput.targetGraphic = nameInputImage;
            // Input is limited to a single line of at most 24 characters.
            _nameInput.characterLimit = 24;
            _nameInput.lineType = TMP_InputField.LineType.SingleLine;
            _nameInput.onValueChanged.AddListener(_ => _nameEdited = true);

            GameObject renameButtonObject = Object.Instantiate(
                modeButtonObject,
                panel,
                false);
            renameButtonObject.name = "RenameButton";

            RectTransform renameRect = renameButtonObject.GetComponent<RectTransform>();
            renameRect.anchoredPosition = new Vector2(150f, -30f);
            renameRect.sizeDelta = new Vector2(130f, 40f);

            // The rename button clears the listeners copied with the mode button before it adds
            // RenameCompanion, so a click doesn't also toggle the mode.
            _renameButton = renameButtonObject.GetComponent<Button>();
            _renameButton.onClick.RemoveAllListeners();
            _renameButton.onClick.AddListener(RenameCompanion);
            renameButtonObject.GetComponentInChildren<TextMeshProUGUI>().text = "Rename";

            GameObject closeButtonObject = new(
                "CloseButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));

            closeButtonObject.transform.SetParent(panel, false);

            RectTransform closeRect = closeButtonObject.GetComponent<RectTransform>();
            // The close button is anchored to the top-right corner. With a center pivot and an
            // offset of -32 at size 46, it spans 55 to 9 units inside both the right and top
            // edges.
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(0.5f, 0.5f);
            closeRect.anchoredPosition = new Vector2(-32f, -32f);
            closeRect.sizeDelta = new Vector2(46f, 46f);

            Image closeImage = closeButtonObject.GetComponent<Image>();

            // The close button uses the same optional template styling as the mode button.
            if (templateButton)
            {
                Image templateImage = templateButton.GetComponent<Image>();

                if (templateImage)
                {
                    closeImage.sprite = templateImage.sprite;
                    closeImage.type = templateImage.type;
                }
            }

            Button closeButton = closeButtonObject.GetComponent<Button>();
            closeButton.onClick.AddListener(Close);

            GameObject closeTextObject = Object.Instantiate(
                titleTemplate.gameObject,
                closeButtonObject.transform,
                false);

            closeTextObject.name = "CloseText";
            closeTextObject.SetActive(true);

            RectTransform closeTextRect = closeTextObject.GetComponent<RectTransform>();
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;

            TextMeshProUGUI closeText = closeTextObject.GetComponent<TextMeshProUGUI>();
            closeText.text = "X";
            closeText.fontSize = 24f;
            closeText.alignment = TextAlignmentOptions.Center;
            closeText.raycastTarget = false;

            // The window is built hidden and appears only after Open makes it active.
            _window.SetActive(false);
        }

        private static void ToggleCompanionMode()
        {
            var player = Player.m_localPlayer;

            // Without a hired companion for the local player, the click does nothing and the
            // button stays enabled.
            if (!DvergrCompanionManager
                    .TryGetHiredCompanionZDO(
                        player,
                        out ZDO companionZDO))
            {
                return;
            }

            DvergrCompanionModeManager.RequestRemoteToggleMode(player);
            // Disabling the mode button blocks further clicks once a toggle request has been sent.
            _modeButton.interactable = false;
        }
    }
}
