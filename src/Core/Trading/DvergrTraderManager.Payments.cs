/*
 * These helpers decide whether a trader is a Dvergr and whether a player can pay for its special
 * offers. Payment items are looked up by prefab name in ObjectDB and turned into their shared item
 * name (m_shared.m_name), since the inventory counts below go by that name.
 */
using BepInEx.Bootstrap;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.Trading;

internal static partial class DvergrTraderManager
{
    /// <summary>
    /// True only if the trader has a Humanoid of the Dverger faction, so a null or destroyed trader
    /// and a non-Dvergr trader both give false.
    /// </summary>
    internal static bool IsDvergrTrader(Trader trader)
    {
        if (!trader)
        {
            return false;
        }

        Humanoid dvergr =
            trader.GetComponent<Humanoid>();

        return dvergr != null &&
               dvergr.GetFaction() == Character.Faction.Dverger;
    }

    /// <summary>
    /// Recognises the forge pact offer by the object name of its prefab, so a null item or an item
    /// with no prefab gives false.
    /// </summary>
    internal static bool IsForgePact(
        Trader.TradeItem item)
    {
        return item != null &&
               item.m_prefab &&
               item.m_prefab.gameObject.name ==
               "MeadTasty";
    }

    /// <summary>
    /// Gives null when the prefab is not in ObjectDB or has no ItemDrop, so callers must handle a
    /// missing name.
    /// </summary>
    internal static string GetForgePactPaymentName()
    {
        GameObject prefab =
            ObjectDB.instance
                .GetItemPrefab(
                    PrefabHelper.MeadTasty);

        if (!prefab)
        {
            return null;
        }

        ItemDrop itemDrop =
            prefab.GetComponent<ItemDrop>();

        return !itemDrop
            ? null
            : itemDrop.m_itemData.m_shared.m_name;
    }

    /// <summary>
    /// The player needs at least AshlandsMoltenCoreCost of the payment item: with a cost of 3,
    /// holding 2 gives false and holding 3 gives true. A missing player or an empty payment name
    /// also gives false.
    /// </summary>
    internal static bool CanAffordAshlandsFlametal(
        Player player)
    {
        if (!player)
        {
            return false;
        }

        string paymentName =
            GetAshlandsPaymentName();

        if (string.IsNullOrEmpty(paymentName))
        {
            return false;
        }

        int required = DvergrPricingConfig.AshlandsMoltenCoreCost;

        return player.GetInventory()
            .CountItems(paymentName) >= required;
    }

    /// <summary>
    /// Goes through the trophies in list order and skips prefabs that ObjectDB lacks. Returns the
    /// first trophy with a count above zero, or null if none is held.
    /// </summary>
    internal static string GetPaymentTrophy(
        Inventory inventory)
    {
        foreach (string prefabName in
                 PrefabHelper.MistlandsTrophyPrefabs)
        {
            GameObject prefab =
                ObjectDB.instance
                    .GetItemPrefab(prefabName);

            if (!prefab)
            {
                continue;
            }

            string itemName =
                prefab.GetComponent<ItemDrop>()
                    .m_itemData.m_shared.m_name;

            if (inventory.CountItems(itemName) > 0)
            {
                return itemName;
            }
        }

        return null;
    }
}
