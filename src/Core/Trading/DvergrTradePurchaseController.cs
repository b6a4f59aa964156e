/*
 * Decides whether the store's vanilla buy goes ahead for a Dvergr trader: returning true lets it
 * run, and false stops it. The forge pact and other non-coin items are sent as requests instead,
 * so the local buy is blocked for them. Coin purchases continue once the store has a coin prefab.
 */
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.Trading;

internal static class DvergrTradePurchaseController
{
    internal static bool OnBuySelectedItem(StoreGui store, Trader trader, Trader.TradeItem selectedItem)
    {
        if (!trader || !DvergrTraderManager.IsDvergrTrader(trader))
        {
            return true;
        }

        // Starter vendors sell only the forge pact, so any other item is refused here.
        if (!Features.Progression.DvergrStarterVendorService.CanBuy(trader, selectedItem))
        {
            return false;
        }

        if (selectedItem == null)
        {
            return false;
        }

        if (DvergrTraderManager.IsForgePact(selectedItem))
        {
            DvergrForgePactManager.RequestForgePact(Player.m_localPlayer, trader.GetComponent<Character>());

            return false;
        }

        if (DvergrMistlandsStoreManager.IsCoinPurchase(selectedItem))
        {
            // The coin path continues with the store's coin prefab, so the prefab is filled from
            // ObjectDB when it is unset.
            if (!store.m_coinPrefab)
            {
                GameObject coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
                if (!coinPrefab)
                {
                    HexLog.LogError("[Dvergr Trader] Coins prefab not found.");
                    return false;
                }

                store.m_coinPrefab = coinPrefab.GetComponent<ItemDrop>();
            }

            return true;
        }

        ZNetView view = trader.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
        {
            return false;
        }

        // Anything that is not a fallen brother or flametal is requested as an extractor trade,
        // including the needle.
        DvergrPurchaseType purchaseType = DvergrMistlandsStoreManager.IsFallenBrother(selectedItem)
            ? DvergrPurchaseType.FallenBrother
            : DvergrTraderManager.IsAshlandsFlametal(selectedItem) ? DvergrPurchaseType.Flametal : DvergrPurchaseType.Extractor;
        DvergrTradeRpcManager.RequestPurchase(view.GetZDO().m_uid, purchaseType);
        return false;
    }
}
