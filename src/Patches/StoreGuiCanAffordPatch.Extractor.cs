using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Client affordability preview for Dvergr trader purchases.
///
/// This patch reads only the current price snapshot. It never mutates inventory and treats
/// missing price data as unaffordable.
/// </summary>
internal static partial class StoreGuiCanAffordPatch
{

    /// <summary>
    /// Returns whether the local inventory can satisfy the current Dvergr Extractor payment.
    /// </summary>
    /// <returns>True only when a payment trophy and enough sap are present.</returns>
    internal static bool CanAffordExtractor()
    {
        // Before the first price snapshot arrives, Extractors count as unaffordable.
        if (!DvergrTradeRpcManager.HasCurrentPrice || !Player.m_localPlayer)
        {
            return false;
        }

        Inventory inventory = Player.m_localPlayer.GetInventory();
        string trophyName = DvergrTraderManager.GetPaymentTrophy(inventory);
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

        // CountItems matches on the shared display token, so the token is read from the Sap prefab
        // rather than using its object name.
        string sapName = sapDrop.m_itemData.m_shared.m_name;

        // Needs both a trophy and enough sap. With a sap cost of 3 and 2 sap held, this is false;
        // with a cost of 0, a trophy alone is enough.
        return trophyName != null
            && inventory.CountItems(sapName, -1, true)
               >= DvergrTradeRpcManager.CurrentSapCost;
    }
}
