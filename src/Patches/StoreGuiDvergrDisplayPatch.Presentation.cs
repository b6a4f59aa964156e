using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using HexDvergrAllies.Assets;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Client-side presentation patch for the Dvergr trader's store window.
///
/// This patch changes labels, prices, icons, and affordability feedback only. It never changes
/// inventory.
/// </summary>
internal static partial class StoreGuiDvergrDisplayPatch
{
    /// <summary>
    /// Accessors for Valheim's private StoreGui fields.
    /// </summary>
    /// <remarks>
    /// These are original private fields on StoreGui, not custom mod state. Field types are
    /// Trader and List&lt;GameObject&gt;.
    /// </remarks>
    private static readonly AccessTools.FieldRef<StoreGui, Trader> _traderField =
        AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
    /// <summary>
    /// Rows in m_itemList are assumed to follow trader.GetAvailableItems() order; prices and
    /// dimming index both lists by the same position.
    /// </summary>
    private static readonly AccessTools.FieldRef<StoreGui, List<GameObject>> _itemListField =
        AccessTools.FieldRefAccess<StoreGui, List<GameObject>>("m_itemList");

    // Cached signatures prevent rebuilding live StoreGui rows on every UI frame.
    private static GameObject _paymentPanel;
    private static TMP_Text _paymentText;
    /// <summary>
    /// -1 differs from any real sap cost, so the first Update always refreshes the row prices.
    /// </summary>
    private static int _lastSapCost = -1;
    /// <summary>
    /// None marks "not yet shown", so the first Update rewrites the panel text.
    /// </summary>
    private static Heightmap.Biome _lastBiome = Heightmap.Biome.None;
    private static bool _lastHasPrice;


    /// <summary>
    /// Creates the Dvergr currency summary above vanilla's purchase button.
    ///
    /// The panel clones the buy button's label styling and shows the accepted currency as text
    /// in place of the vanilla coin display.
    /// </summary>
    /// <param name="storeGui">The open StoreGui whose buy button anchors the payment panel.</param>
    private static void CreatePaymentPanel(StoreGui storeGui)
    {
        // A single panel is shared by all StoreGui instances.
        if (_paymentPanel)
        {
            return;
        }

        RectTransform buttonRect = storeGui.m_buyButton.GetComponent<RectTransform>();
        TMP_Text buttonText = storeGui.m_buyButton.GetComponentInChildren<TMP_Text>();

        _paymentPanel = new GameObject(
            "HexDvergrPaymentPanel",
            typeof(RectTransform),
            typeof(Image));
        // false keeps the new panel's local layout instead of preserving a world position.
        _paymentPanel.transform.SetParent(buttonRect.parent, false);

        RectTransform panelRect = _paymentPanel.GetComponent<RectTransform>();
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        // With a bottom-centre pivot, the panel grows upward from its anchor point.
        panelRect.pivot = new Vector2(0.5f, 0f);
        panelRect.sizeDelta = new Vector2(220f, 90f);
        // The panel is placed on the button, then lifted 48 units so it sits above it.
        panelRect.position = buttonRect.position;
        panelRect.anchoredPosition += new Vector2(0f, 48f);

        Image background = _paymentPanel.GetComponent<Image>();
        background.color = new Color(0.12f, 0.10f, 0.08f, 0.92f);
        // The panel ignores raycasts so it never swallows clicks meant for the controls under it.
        background.raycastTarget = false;

        Outline outline = _paymentPanel.AddComponent<Outline>();
        outline.effectColor = new Color(0.55f, 0.42f, 0.25f, 1f);
        outline.effectDistance = new Vector2(1f, -1f);
        outline.useGraphicAlpha = false;

        // Cloning the buy button's label carries over its font and style.
        GameObject textObject = Object.Instantiate(buttonText.gameObject, _paymentPanel.transform);
        textObject.name = "PaymentText";
        _paymentText = textObject.GetComponent<TMP_Text>();
        _paymentText.alignment = TextAlignmentOptions.Center;
        _paymentText.textWrappingMode = TextWrappingModes.Normal;
        _paymentText.fontSize = 15f;
        _paymentText.raycastTarget = false;

        RectTransform textRect = textObject.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(10f, 8f);
        textRect.offsetMax = new Vector2(-10f, -8f);

        // The caches are reset so the next Update redraws the panel text and row prices for this
        // new panel.
        _lastSapCost = -1;
        _lastHasPrice = false;
        _lastBiome = Heightmap.Biome.None;
    }

    /// <summary>
    /// Describes the accepted currency that replaced Valheim's single-coin label.
    /// </summary>
    /// <param name="trader">The open Dvergr trader supplying the biome currency rule.</param>
    private static void UpdatePaymentPanel(Trader trader)
    {
        if (!_paymentText)
        {
            return;
        }

        // The biome is stored here so the change check in UpdatePostfix matches what is displayed.
        _lastBiome = Heightmap.FindBiome(trader.transform.position);
        if (_lastBiome == Heightmap.Biome.AshLands)
        {
            // In the Ash Lands, the rate shown is 1 Molten Core for 10 Flametal.
            _paymentText.text =
                "<color=#D9A75D><b>ACCEPTED CURRENCY</b></color>\n"
                + string.Format("<size=85%>{0} = {1} Flametal</size>", "1 Molten Core", 10);
            return;
        }

        _paymentText.text =
            "<color=#D9A75D><b>ACCEPTED CURRENCY</b></color>\n"
            + "<size=85%>1 Trophy = Seeker, Seeker Soldier, or Gjall</size>";
    }

    /// <summary>
    /// Presents Dvergr purchase prices in place of the generic coin price.
    /// </summary>
    /// <param name="trader">The Dvergr trader whose inventory defines vanilla item matching order.</param>
    /// <param name="itemList">StoreGui's Harmony-injected private display list.</param>
    private static void UpdateItemPrices(Trader trader, List<GameObject> itemList)
    {
        // The snapshot is recorded before rows are written so UpdatePostfix can skip redraws until
        // the cost or the has-price flag changes.
        _lastSapCost = DvergrTradeRpcManager.CurrentSapCost;
        _lastHasPrice = DvergrTradeRpcManager.HasCurrentPrice;

        // Display rows follow the trader's available item order.
        List<Trader.TradeItem> tradeItems = trader.GetAvailableItems();
        // Min keeps indexing inside both lists when their lengths differ; extra rows are left
        // untouched.
        int rowCount = Mathf.Min(tradeItems.Count, itemList.Count);
        for (int i = 0; i < rowCount; i++)
        {
            Trader.TradeItem tradeItem = tradeItems[i];
            if (tradeItem == null || !tradeItem.m_prefab || !itemList[i])
            {
                continue;
            }

            Transform item = itemList[i].transform;
            if (DvergrTraderManager.IsForgePact(tradeItem))
            {
                SetForgePactName(item, tradeItem);
                SetForgePactIcon(item);
                ConfigureCustomPrice(item).text = "2 Tasty Mead";
                continue;
            }

            if (DvergrTraderManager.IsAshlandsFlametal(tradeItem))
            {
                ConfigureCustomPrice(item).text = "1 Molten Core";
                continue;
            }

            string itemName = tradeItem.m_prefab.gameObject.name;
            if (itemName == "Softtissue")
            {
                // vanilla Coins price row is already readable.
                continue;
            }

            // Only DvergrNeedle gets a sap label. Cost 3 shows "1 Trophy + 3 Sap", cost 0 shows "1
            // Trophy", and no snapshot shows "Loading...".
            if (itemName == "DvergrNeedle")
            {
                ConfigureCustomPrice(item).text = !_lastHasPrice
                    ? "Loading..."
                    : _lastSapCost > 0
                        ? $"1 Trophy + {_lastSapCost} Sap"
                        : "1 Trophy";
            }
        }
    }

    /// <summary>
    /// Replaces the Tasty Mead label shown on the Forge Pact row.
    /// </summary>
    /// <param name="item">The live StoreGui row whose title text contains the item's display token.</param>
    /// <param name="tradeItem">The Forge Pact trade entry mapped to this live row.</param>
    private static void SetForgePactName(Transform item, Trader.TradeItem tradeItem)
    {
        string itemLabel = tradeItem.m_prefab.m_itemData.m_shared.m_name;
        string localizedLabel = Localization.instance.Localize(itemLabel);
        TMP_Text[] labels = item.GetComponentsInChildren<TMP_Text>(true);

        foreach (TMP_Text label in labels)
        {
            // The price label is skipped because it may already read "2 Tasty Mead".
            if (label.gameObject.name == "price")
            {
                continue;
            }

            // Matches the title whether it shows the localized name, the raw token, or the English
            // name.
            if (label.text == localizedLabel
                || label.text == itemLabel
                || label.text == "Tasty Mead")
            {
                label.text = "Forge Pact";
                return;
            }
        }

        // If no text matched, fall back to well-known label object names.
        foreach (TMP_Text label in labels)
        {
            string labelObjectName = label.gameObject.name.ToLowerInvariant();
            if (labelObjectName is "name" or "itemname" or "item_name")
            {
                label.text = "Forge Pact";
                return;
            }
        }

        Plugin.Log.LogWarning("[Dvergr Trader] Forge Pact name field not found.");
    }

    /// <summary>
    /// Converts Valheim's coin-specific cost area into a plain, full-width text slot for custom costs.
    /// </summary>
    /// <param name="item">The matching live StoreGui row exposing Valheim's price label.</param>
    /// <returns>Valheim's existing price label, ready for custom price text.</returns>
    private static TMP_Text ConfigureCustomPrice(Transform item)
    {
        Transform coinBackground = item.Find("coin_bkg");
        if (coinBackground)
        {
            // The cost area stays active but loses its background and coin icon, leaving only
            // text.
            coinBackground.gameObject.SetActive(true);
            Image background = coinBackground.GetComponent<UnityEngine.UI.Image>();
            if (background)
            {
                background.enabled = false;
            }

            Transform coinIcon = coinBackground.Find("coin icon");
            if (coinIcon)
            {
                coinIcon.gameObject.SetActive(false);
            }
        }

        // Every row must have a "price" child with a TMP_Text.
        TMP_Text label = Utils.FindChild(item, "price", Utils.IterativeSearchType.DepthFirst)
            .GetComponent<TMP_Text>();
        label.color = Color.white;
        label.enableAutoSizing = false;
        label.fontSizeMin = 15f;

        RectTransform rect = label.GetComponent<RectTransform>();
        // Stretches the label across the whole cost area.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        return label;
    }

    /// <summary>
    /// Dims unaffordable Dvergr rows without disabling their navigable buy controls.
    /// </summary>
    /// <param name="trader">The Dvergr trader supplying the authoring-ordered item list.</param>
    /// <param name="itemList">StoreGui's Harmony-injected row objects matching that list.</param>
    private static void UpdateAffordability(Trader trader, List<GameObject> itemList)
    {
        List<Trader.TradeItem> tradeItems = trader.GetAvailableItems();
        // Each affordability check runs once per call, not once per row.
        bool canAffordExtractor = StoreGuiCanAffordPatch.CanAffordExtractor();
        bool canAffordFlametal = DvergrTraderManager.CanAffordAshlandsFlametal(Player.m_localPlayer);
        Character traderCharacter = trader.GetComponent<Character>();
        bool canAffordForgePact = DvergrTraderManager.CanAffordForgePact(
            Player.m_localPlayer,
            traderCharacter);
        int rowCount = Mathf.Min(tradeItems.Count, itemList.Count);

        for (int i = 0; i < rowCount; i++)
        {
            Trader.TradeItem tradeItem = tradeItems[i];
            // Soft tissue rows keep vanilla's coin affordability styling.
            if (tradeItem == null || !tradeItem.m_prefab || !itemList[i]
                || tradeItem.m_prefab.gameObject.name == "Softtissue")
            {
                continue;
            }

            bool isForgePact = DvergrTraderManager.IsForgePact(tradeItem);
            bool isFlametal = DvergrTraderManager.IsAshlandsFlametal(tradeItem);

            bool canAfford = isForgePact
                ? canAffordForgePact
                : isFlametal ? canAffordFlametal : canAffordExtractor;
            GameObject row = itemList[i];
            CanvasGroup canvasGroup = row.GetComponent<CanvasGroup>();
            if (!canvasGroup)
            {
                // A CanvasGroup is added once per row and reused on later frames.
                canvasGroup = row.AddComponent<CanvasGroup>();
            }

            // Only alpha changes, so unaffordable rows stay selectable and are shown at half
            // opacity.
            canvasGroup.alpha = canAfford ? 1f : 0.5f;
        }
    }

    /// <summary>
    /// Applies the companion portrait to the real Forge Pact store item.
    /// </summary>
    /// <param name="item">
    /// The Forge Pact store-item row matched by FillList or UpdatePostfix.
    /// </param>
    private static void SetForgePactIcon(Transform item)
    {
        if (!AssetHelper.DvergrPortrait)
        {
            return;
        }

        Transform itemIcon = Utils.FindChild(item, "icon", Utils.IterativeSearchType.DepthFirst);

        if (!itemIcon)
        {
            Plugin.Log.LogWarning("[Dvergr Trader] Forge Pact icon not found.");
            return;
        }

        Image image = itemIcon.GetComponent<Image>();

        if (!image)
        {
            return;
        }

        image.sprite = AssetHelper.DvergrPortrait;
        // Keeps the portrait from being stretched to the icon's box.
        image.preserveAspect = true;
    }
}
