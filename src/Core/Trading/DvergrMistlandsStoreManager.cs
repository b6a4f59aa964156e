/*
 * Builds the Mistlands trade offers and handles the fallen brother trade, which is paid for in
 * enemy trophies rather than coins. The accepted trophies are the item names of the prefabs listed
 * in PrefabHelper.MistlandsTrophyPrefabs. Affordability sums the player's count of every accepted
 * name, and a purchase gives the Dvergr trophy first, then removes the price from those names in
 * list order.
 */
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HexDvergrAllies.Core.Trading;

internal static class DvergrMistlandsStoreManager
{
    /// <summary>
    /// Matches on the prefab object name, so the item's display name does not affect the result.
    /// </summary>
    internal static bool IsFallenBrother(Trader.TradeItem item) =>
        item != null && item.m_prefab && item.m_prefab.gameObject.name == "TrophyDvergr";

    /// <summary>
    /// Items matched here go through the vanilla coin store path instead of this mod's purchase
    /// requests.
    /// </summary>
    internal static bool IsCoinPurchase(Trader.TradeItem item) =>
        item != null && item.m_prefab &&
        (item.m_prefab.gameObject.name == "Softtissue" || item.m_prefab.gameObject.name == "JuteBlue");

    internal static void AddOffers(Trader trader)
    {
        AddOffer(trader, "JuteBlue", DvergrPricingConfig.MistlandsJuteQuantity, DvergrPricingConfig.MistlandsJuteCoinCost, "");
        // The fallen brother is listed at 0 coins; its real trophy price appears only in the
        // tooltip.
        AddOffer(trader, "TrophyDvergr", 1, 0,
            HexLocalizationManager.Localize("$hex_dvergr_fallen_brother_tooltip", DvergrPricingConfig.FallenBrotherTrophyCost));
    }

    private static void AddOffer(Trader trader, string prefabName, int quantity, int coins, string tooltip)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!item)
        {
            HexLog.LogWarning($"[Dvergr Trader] Required Mistlands stock unavailable: {prefabName}.");
            return;
        }

        trader.m_items.Add(new Trader.TradeItem
        {
            m_prefab = item,
            m_stack = quantity,
            m_price = coins,
            m_tooltip = tooltip,
            m_buyPlayerEffects = new()
        });
    }

    private static List<string> AllowedPaymentNames()
    {
        List<string> names = new();
        foreach (string prefabName in PrefabHelper.MistlandsTrophyPrefabs)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // Names are deduplicated so that two prefabs sharing a display name are not counted
            // twice when inventory is summed.
            if (item && !names.Contains(item.m_itemData.m_shared.m_name))
            {
                names.Add(item.m_itemData.m_shared.m_name);
            }
        }

        return names;
    }

    internal static bool CanAffordFallenBrother(Player player)
    {
        if (!player || !ObjectDB.instance)
        {
            return false;
        }

        int allowedTrophies = 0;
        foreach (string name in AllowedPaymentNames())
        {
            allowedTrophies += player.GetInventory().CountItems(name);
        }

        return allowedTrophies >= DvergrPricingConfig.FallenBrotherTrophyCost;
    }

    internal static bool PurchaseFallenBrother(Player player)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab("TrophyDvergr");
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!item || !CanAffordFallenBrother(player))
        {
            return false;
        }

        Inventory inventory = player.GetInventory();
        // The trophy is added before payment is taken, so a full inventory fails without removing
        // anything.
        if (!inventory.CanAddItem(prefab, 1) || !inventory.AddItem(prefab, 1))
        {
            return false;
        }

        // With a cost of 5 and a player holding 3 and 4 of the first two accepted names, 3 are
        // removed from the first, leaving 2; then 2 come from the second and the loop stops.
        int remaining = DvergrPricingConfig.FallenBrotherTrophyCost;
        foreach (string name in AllowedPaymentNames())
        {
            int count = Mathf.Min(remaining, inventory.CountItems(name));
            if (count > 0)
            {
                inventory.RemoveItem(name, count);
                remaining -= count;
            }

            if (remaining == 0)
            {
                break;
            }
        }

        player.ShowPickupMessage(item.m_itemData, 1);
        HexLog.LogInfo($"[Dvergr Trade] Fallen brother trophy purchased for {DvergrPricingConfig.FallenBrotherTrophyCost} allowed enemy trophies.");
        return true;
    }
}
