/*
 * Adapts the store screen for dvergr traders. It hides the coin display, adds a payment panel
 * above the buy button, rewrites names and prices of special items, and fades rows the player
 * cannot afford. OnFillList redraws everything after the list is filled. OnUpdate runs per frame
 * and redraws panel text and prices only when the biome, the language or the sap price changed.
 * The panel and the cached last values are static and shared by every store opening, and building
 * a new panel resets the cache so that the next update redraws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Assets;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.HexLocalization;
using HexDvergrAllies.Core.Trading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.UI
{
    internal static class DvergrTraderDisplayManager
    {
        /// <summary>
        /// Reflected accessor for StoreGui's private current trader.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderField =
            AccessTools.FieldRefAccess<StoreGui, Trader>(
                "m_trader"
            );

        /// <summary>
        /// Rows in this reflected list are paired by index with the trader's available items in the
        /// update methods below.
        /// </summary>
        private static readonly AccessTools.FieldRef<
            StoreGui,
            List<GameObject>
        >
            ItemListField =
                AccessTools.FieldRefAccess<
                    StoreGui,
                    List<GameObject>
                >(
                    "m_itemList"
                );

        /// <summary>
        /// The single shared payment panel and its text, built once and reused for as long as Unity
        /// still considers them alive.
        /// </summary>
        private static GameObject _paymentPanel;
        private static TMP_Text _paymentText;
        /// <summary>
        /// Snapshot of what was last drawn; OnUpdate compares these with current values to decide
        /// whether panel text and prices need redrawing, and CreatePaymentPanel restores these
        /// starting values.
        /// </summary>
        private static int _lastSapCost = -1;
        private static bool _lastHasPrice = false;
        private static Heightmap.Biome _lastBiome = Heightmap.Biome.None;
        /// <summary>
        /// Starts null, so the first OnUpdate normally sees a language change.
        /// </summary>
        private static string _lastLanguage;

        /// <summary>
        /// Non-dvergr traders are left untouched. The panel must be created before
        /// UpdatePaymentPanel runs, because that method does nothing while the panel text is
        /// missing.
        /// </summary>
        internal static void OnFillList(StoreGui __instance)
        {
            Trader trader = TraderField.Invoke(__instance);

            if (!trader ||
                !DvergrTraderManager.IsDvergrTrader(trader))
            {
                return;
            }

            CreatePaymentPanel(__instance);
            UpdatePaymentPanel(trader);

            List<GameObject> itemList =
                ItemListField.Invoke(__instance);

            UpdateItemPrices(
                trader,
                itemList
            );

            UpdateAffordability(
                trader,
                itemList
            );
        }

        internal static void OnUpdate(StoreGui __instance)
        {
            // Nothing runs while the store window is closed.
            if (!__instance.m_rootPanel.activeSelf)
            {
                return;
            }

            Trader trader = TraderField.Invoke(__instance);

            bool isDvergr =
                trader &&
                DvergrTraderManager.IsDvergrTrader(
                    trader
                );

            // The coin display's parent is shown for every other trader and hidden for dvergr
            // ones, so switching traders brings it back.
            __instance.m_coinText.transform.parent.gameObject.SetActive(
                !isDvergr
            );

            // The shared panel is hidden, not destroyed, for non-dvergr traders.
            if (_paymentPanel)
            {
                _paymentPanel.SetActive(isDvergr);
            }

            if (!isDvergr)
            {
                return;
            }

            // Unity's bool check treats a destroyed panel as missing, so a fresh panel is built
            // here.
            if (!_paymentPanel)
            {
                CreatePaymentPanel(__instance);
            }

            // Starter vendor state is updated before any description is read from it.
            DvergrStarterVendorService.Update(trader);

            Heightmap.Biome currentBiome =
                Heightmap.FindBiome(trader.transform.position);

            bool biomeChanged =
                currentBiome != _lastBiome;

            string selectedLanguage =
                Localization.instance.GetSelectedLanguage();

            bool languageChanged =
                selectedLanguage != _lastLanguage;

            // Stored right away, so a language change triggers only one redraw.
            _lastLanguage = selectedLanguage;

            // Starter traders skip the change test and get their description rewritten every
            // frame; other traders only on a biome or language change.
            if (biomeChanged ||
                languageChanged ||
                DvergrStarterVendorService.IsStarter(trader))
            {
                UpdatePaymentPanel(trader);
            }

            List<GameObject> itemList =
                ItemListField.Invoke(__instance);

            // The sap cost and the flag saying whether a price is known come from the trade RPC
            // manager and are polled here on each frame.
            bool priceChanged =
                _lastSapCost != DvergrTradeRpcManager.CurrentSapCost ||
                _lastHasPrice != DvergrTradeRpcManager.HasCurrentPrice;

            if (biomeChanged ||
                languageChanged ||
                priceChanged)
            {
                UpdateItemPrices(
                    trader,
                    itemList
                );
            }

            // Affordability has no cached comparison and is recomputed on every frame.
            UpdateAffordability(
                trader,
                itemList
            );
        }

        /// <summary>
        /// Builds the panel as a sibling of the buy button. It returns at once if a panel already
        /// exists, so repeated calls from OnFillList and OnUpdate create only one.
        /// </summary>
        private static void CreatePaymentPanel(
            StoreGui storeGui)
        {
            if (_paymentPanel)
                return;

            RectTransform buyButtonRect =
                storeGui.m_buyButton
                    .GetComponent<RectTransform>();

            TMP_Text buttonText =
                storeGui.m_buyButton
                    .GetComponentInChildren<
                        TMP_Text
                    >();

            _paymentPanel = new GameObject(
                "HexDvergrPaymentPanel",
                typeof(RectTransform),
                typeof(Image)
            );

            _paymentPanel.transform.SetParent(
                buyButtonRect.parent,
                false
            );

            RectTransform panelRect =
                _paymentPanel
                    .GetComponent<RectTransform>();

            panelRect.anchorMin = new Vector2(
                0.5f,
                0.5f
            );

            panelRect.anchorMax = new Vector2(
                0.5f,
                0.5f
            );

            // The pivot sits at the bottom center, so the panel's bottom edge is at its position
            // and its 90-unit height extends upward.
            panelRect.pivot = new Vector2(
                0.5f,
                0f
            );

            panelRect.sizeDelta = new Vector2(
                220f,
                90f
            );

            // The panel is placed on the buy button and then raised 48 units, so with the bottom
            // pivot it sits above the button's center.
            panelRect.position = buyButtonRect.position;

            panelRect.anchoredPosition +=
                new Vector2(
                    0f,
                    48f
                );

            Image background =
                _paymentPanel.GetComponent<Image>();

            background.color = new Color(
                0.12f,
                0.10f,
                0.08f,
                0.92f
            );

            // The panel and its text ignore raycasts, so clicks reach the store controls beneath.
            background.raycastTarget = false;

            Outline border =
                _paymentPanel.AddComponent<Outline>();

            border.effectColor = new Color(
                0.55f,
                0.42f,
                0.25f,
                1f
            );

            border.effectDistance = new Vector2(
                1f,
                -1f
            );

            border.useGraphicAlpha = false;

            // The text is cloned from the buy button's label, so it inherits that label's font and
            // style before the overrides below.
            GameObject textObject =
                UnityEngine.Object.Instantiate(
                    buttonText.gameObject,
                    _paymentPanel.transform
                );

            textObject.name = "PaymentText";

            _paymentText = textObject.GetComponent<TMP_Text>();
            _paymentText.alignment =
                TextAlignmentOptions.Center;

            _paymentText.textWrappingMode =
                TextWrappingModes.Normal;

            _paymentText.fontSize = 15f;
            _paymentText.raycastTarget = false;

            RectTransform textRect =
                textObject.GetComponent<RectTransform>();

            // The text is stretched across the whole panel with 10 units of side padding and 8
            // units of top and bottom padding.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;

            textRect.offsetMin = new Vector2(
                10f,
                8f
            );

            textRect.offsetMax = new Vector2(
                -10f,
                -8f
            );

            // Resets the drawn snapshot so the next update redraws panel text and prices into the
            // new panel.
            _lastSapCost = -1;
            _lastHasPrice = false;
            _lastBiome = Heightmap.Biome.None;
        }

        private static void UpdatePaymentPanel(
            Trader trader)
        {
            // Does nothing until CreatePaymentPanel has made the text.
            if (!_paymentText)
                return;

            Heightmap.Biome biome =
                Heightmap.FindBiome(
                    trader.transform.position
                );

            // Recording the biome here is what lets OnUpdate detect a biome change on a later
            // frame.
            _lastBiome = biome;

            // Text precedence: the starter description first, then the Ashlands flametal cost for
            // traders standing in the Ashlands biome, then the accepted-trophies list for all
            // others.
            if (DvergrStarterVendorService.IsStarter(trader))
            {
                _paymentText.text =
                    DvergrStarterVendorService.Description(
                        trader
                    );

                return;
            }

            // Fills the molten core cost and the flametal quantity from pricing config into the
            // description.
            if (biome == Heightmap.Biome.AshLands)
            {
                _paymentText.text =
                    "<color=#D9A75D><b>" +
                    HexLocalizationManager.Localize(
                        "$hex_dvergr_currency_heading"
                    ) +
                    "</b></color>\n" +
                    $"<size=85%>" +
                    $"{HexLocalizationManager.Localize("$hex_dvergr_flametal_description", DvergrPricingConfig.AshlandsMoltenCoreCost, DvergrPricingConfig.AshlandsFlametalQuantity)}" +
                    "</size>";

                return;
            }

            _paymentText.text =
                "<color=#D9A75D><b>" +
                HexLocalizationManager.Localize(
                    "$hex_dvergr_accepted_trophies"
                ) +
                "</b></color>\n" +
                $"<size=85%>" +
                $"{HexLocalizationManager.Localize("$hex_dvergr_accepted_trophy_names")}" +
                "</size>";
        }

        /// <summary>
        /// Rewrites name and price labels of special rows, and records the sap cost and price flag
        /// that OnUpdate compares against. Rows matching none of the four cases keep their vanilla
        /// labels.
        /// </summary>
        private static void UpdateItemPrices(
            Trader trader,
            List<GameObject> itemList)
        {
            _lastSapCost = DvergrTradeRpcManager.CurrentSapCost;
            _lastHasPrice = DvergrTradeRpcManager.HasCurrentPrice;

            List<Trader.TradeItem> items =
                trader.GetAvailableItems();

            // Trade items and rows are paired by index, and the loop stops at the shorter list, so
            // a count mismatch leaves the extra entries alone.
            for (
                int index = 0;
                index < items.Count && index < itemList.Count;
                index++)
            {
                Trader.TradeItem tradeItem = items[index];

                if (
                    tradeItem == null ||
                    !tradeItem.m_prefab ||
                    !itemList[index])
                {
                    // Null items, items without a prefab and destroyed rows are skipped.
                    continue;
                }

                Transform item =
                    itemList[index].transform;

                // The Forge Pact row gets its tooltip, name, portrait icon and price text, all
                // computed for this trader's character.
                if (DvergrTraderManager.IsForgePact(tradeItem))
                {
                    Character traderCharacter = trader.GetComponent<Character>();
                    tradeItem.m_tooltip =
                        DvergrStarterVendorService.PactTooltip(
                            traderCharacter
                        );

                    SetTradeItemName(
                        item,
                        tradeItem,
                        "$hex_dvergr_forge_pact_name"
                    );

                    SetForgePactIcon(item);

                    DvergrStarterVendorService.UpdatePactTooltip(
                        trader,
                        itemList[index]
                    );

                    ConfigureCustomPrice(item).text =
                        DvergrStarterEncounterManager.PactPrice(
                            traderCharacter
                        );
                }
                else if (
                    DvergrMistlandsStoreManager.IsFallenBrother(
                        tradeItem
                    ))
                {
                    SetTradeItemName(
                        item,
                        tradeItem,
                        "$hex_dvergr_fallen_brother_name"
                    );

                    ConfigureCustomPrice(item).text =
                        DvergrPricingConfig
                            .FallenBrotherCostDisplay;
                }
                else if (
                    DvergrTraderManager.IsAshlandsFlametal(
                        tradeItem
                    ))
                {
                    ConfigureCustomPrice(item).text =
                        DvergrPricingConfig
                            .AshlandsFlametalCostDisplay;
                }
                else if (!DvergrMistlandsStoreManager
                        .IsCoinPurchase(
                            tradeItem
                        ) &&
                    tradeItem.m_prefab.gameObject.name ==
                        "DvergrNeedle")
                {
                    // DvergrNeedle rows that are not coin purchases show one of three prices:
                    // loading until a price is known, the sap price when the cost is positive, and
                    // otherwise the plain trophy price; e.g. a cost of 3 shows the sap text with
                    // 3.
                    ConfigureCustomPrice(item).text =
                        !_lastHasPrice
                            ? HexLocalizationManager
                                .Localize(
                                    "$hex_dvergr_loading"
                                )
                            : _lastSapCost > 0
                                ? HexLocalizationManager
                                    .Localize(
                                        "$hex_dvergr_trophy_sap_price",
                                        _lastSapCost
                                    )
                                : HexLocalizationManager
                                    .Localize(
                                        "$hex_dvergr_trophy_price"
                                    );
                }
            }
        }

        /// <summary>
        /// Replaces the row's visible name. It first looks for a text that is not the price and
        /// currently shows the prefab's localized name, its raw name or the literal Tasty Mead. It
        /// then falls back to a text object named name, itemname or item_name, matched
        /// case-insensitively.
        /// </summary>
        private static void SetTradeItemName(
            Transform item,
            Trader.TradeItem tradeItem,
            string localizationKey)
        {
            string rawName =
                tradeItem.m_prefab.m_itemData.m_shared.m_name;

            string localizedName =
                Localization.instance.Localize(rawName);

            TMP_Text[] texts =
                item.GetComponentsInChildren<TMP_Text>(true);

            foreach (TMP_Text candidate in texts)
            {
                // && binds tighter than ||, so a candidate is skipped if it is the price text, or
                // if its text equals none of the three names.
                if (
                    candidate.gameObject.name == "price" ||
                    candidate.text != localizedName &&
                    candidate.text != rawName &&
                    candidate.text != "Tasty Mead")
                {
                    continue;
                }

                candidate.text =
                    HexLocalizationManager.Localize(
                        localizationKey
                    );

                return;
            }

            foreach (TMP_Text candidate in texts)
            {
                string objectName =
                    candidate.gameObject.name.ToLowerInvariant();

                if (objectName != "name" &&
                    objectName != "itemname" &&
                    objectName != "item_name")
                {
                    continue;
                }

                candidate.text =
                    HexLocalizationManager.Localize(
                        localizationKey
                    );

                return;
            }

            // Reached only when neither search found a text to rename.
            HexLog.LogWarning(
                "[Dvergr Trader] Forge Pact name field not found."
            );
        }

        /// <summary>
        /// Turns the coin price area into a plain text label. The coin background stays active but
        /// its image and coin icon are hidden, and the price text is made white, fixed-size and
        /// stretched over the whole row.
        /// </summary>
        private static TMP_Text ConfigureCustomPrice(
            Transform item)
        {
            Transform coinBackground =
                item.Find("coin_bkg");

            if (coinBackground)
            {
                coinBackground.gameObject.SetActive(true);

                Image background =
                    coinBackground.GetComponent<Image>();

                if (background)
                {
                    background.enabled = false;
                }

                Transform coinIcon =
                    coinBackground.Find("coin icon");

                if (coinIcon)
                {
                    coinIcon.gameObject.SetActive(false);
                }
            }

            TMP_Text price =
                Utils.FindChild(
                    item,
                    "price"
                ).GetComponent<TMP_Text>();

            price.color = Color.white;
            price.enableAutoSizing = false;
            price.fontSizeMin = 15f;

            RectTransform rect =
                price.GetComponent<RectTransform>();

            // Full anchors with zero offsets make the price rect cover its parent exactly.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            return price;
        }

        /// <summary>
        /// Fades every non-coin row the player cannot afford to half opacity and restores full
        /// opacity otherwise. Pact, flametal and trophy affordability are computed once before the
        /// loop, while the fallen-brother check runs for each row.
        /// </summary>
        private static void UpdateAffordability(
            Trader trader,
            List<GameObject> itemList)
        {
            List<Trader.TradeItem> items =
                trader.GetAvailableItems();

            bool canAffordTrophy =
                DvergrTradeAffordability
                    .CanAffordExtractor();

            bool canAffordFlametal =
                DvergrTraderManager
                    .CanAffordAshlandsFlametal(
                        Player.m_localPlayer
                    );

            Character traderCharacter = trader.GetComponent<Character>();
            bool canAffordPact =
                DvergrTraderManager.CanAffordForgePact(
                    Player.m_localPlayer,
                    traderCharacter
                );

            for (int index = 0;
                index < items.Count && index < itemList.Count;
                index++)
            {
                Trader.TradeItem tradeItem = items[index];

                // Coin purchases are skipped, so their appearance is left to the vanilla store.
                if (tradeItem == null ||
                    !tradeItem.m_prefab ||
                    !itemList[index] ||
                    DvergrMistlandsStoreManager
                        .IsCoinPurchase(tradeItem))
                {
                    continue;
                }

                bool affordable;

                if (DvergrTraderManager.IsForgePact(
                    tradeItem))
                {
                    affordable = canAffordPact;
                }
                else if (
                    DvergrMistlandsStoreManager
                        .IsFallenBrother(tradeItem))
                {
                    affordable =
                        DvergrMistlandsStoreManager
                            .CanAffordFallenBrother(
                                Player.m_localPlayer
                            );
                }
                else if (
                    DvergrTraderManager
                        .IsAshlandsFlametal(tradeItem))
                {
                    affordable =
                        canAffordFlametal;
                }
                else
                {
                    // Any remaining row uses the trophy affordability from CanAffordExtractor.
                    affordable =
                        canAffordTrophy;
                }

                GameObject itemObject =
                    itemList[index];

                CanvasGroup canvasGroup =
                    itemObject.GetComponent<
                        CanvasGroup
                    >();

                // A CanvasGroup is added on first use and reused on later calls.
                if (!canvasGroup)
                {
                    canvasGroup =
                        itemObject.AddComponent<
                            CanvasGroup
                        >();
                }

                // Only the alpha changes, so the row stays interactable.
                canvasGroup.alpha =
                    affordable
                        ? 1f
                        : 0.5f;
            }
        }

        /// <summary>
        /// Swaps the row icon for the dvergr portrait with its aspect ratio preserved; nothing
        /// happens if the portrait asset is not loaded.
        /// </summary>
        private static void SetForgePactIcon(
            Transform item)
        {
            if (!AssetHelper.DvergrPortrait)
                return;

            Transform icon =
                Utils.FindChild(
                    item,
                    "icon"
                );

            if (!icon)
            {
                HexLog.LogWarning(
                    "[Dvergr Trader] Forge Pact icon not found."
                );

                return;
            }

            Image image =
                icon.GetComponent<Image>();

            if (image)
            {
                image.sprite =
                    AssetHelper.DvergrPortrait;

                image.preserveAspect = true;
            }
        }
    }
}
