/*
 * Overrides the store's can-afford result for Dvergr traders and picks the rule by the selected
 * item. Forge pact, fallen brother and flametal use their own checks, coin purchases keep the
 * incoming result, and anything else is treated as a sap extractor trade.
 */
using UnityEngine;

namespace HexDvergrAllies.Core.Trading;

internal static class DvergrTradeAffordability
{
    internal static void Apply(Trader trader, Trader.TradeItem selectedItem, ref bool result)
    {
        if (!trader || !DvergrTraderManager.IsDvergrTrader(trader))
        {
            return;
        }

        // With no selection nothing is affordable, so the buy cannot proceed.
        if (selectedItem == null)
        {
            result = false;
            return;
        }

        if (DvergrTraderManager.IsForgePact(selectedItem))
        {
            result = DvergrTraderManager.CanAffordForgePact(Player.m_localPlayer, trader.GetComponent<Character>());
            return;
        }

        if (DvergrMistlandsStoreManager.IsFallenBrother(selectedItem))
        {
            result = DvergrMistlandsStoreManager.CanAffordFallenBrother(Player.m_localPlayer);
            return;
        }

        if (DvergrTraderManager.IsAshlandsFlametal(selectedItem))
        {
            result = DvergrTraderManager.CanAffordAshlandsFlametal(Player.m_localPlayer);
            return;
        }

        if (DvergrMistlandsStoreManager.IsCoinPurchase(selectedItem))
        {
            return;
        }

        result = CanAffordExtractor();
    }

    /// <summary>
    /// Affordable only once a price has arrived from the server, a payment trophy name is found in
    /// the inventory and the inventory holds at least the current sap cost in sap.
    /// </summary>
    internal static bool CanAffordExtractor()
    {
        if (!DvergrTradeRpcManager.HasCurrentPrice || !Player.m_localPlayer)
        {
            return false;
        }

        Inventory inventory = Player.m_localPlayer.GetInventory();
        string paymentName = DvergrTraderManager.GetPaymentTrophy(inventory);
        GameObject sapPrefab = ObjectDB.instance.GetItemPrefab("Sap");
        if (!sapPrefab)
        {
            return false;
        }

        ItemDrop sapDrop = sapPrefab.GetComponent<ItemDrop>();
        if (!sapDrop)
        {
            return false;
        }

        string sapName = sapDrop.m_itemData.m_shared.m_name;

        return paymentName != null && inventory.CountItems(sapName) >= DvergrTradeRpcManager.CurrentSapCost;
    }
}
