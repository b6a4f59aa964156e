using BepInEx.Bootstrap;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.Trading;

/// <summary>
/// Adds Trader components to Dvergr NPCs and checks their trades. Goods depend on the biome at the
/// NPC's position when Initialize runs.
/// </summary>
internal static class DvergrTraderManager
{
    internal const float InteractionDistance = 2.0f;

    internal static void Initialize(Humanoid dvergr)
    {
        // An existing Trader means nothing is added, so repeated calls do not duplicate items.
        if (dvergr.GetComponent<Trader>())
        {
            return;
        }

        Heightmap.Biome biome =
            Heightmap.FindBiome(dvergr.transform.position);

        // Without a biome, no trader is added at all.
        if (biome == Heightmap.Biome.None)
        {
            return;
        }

        Trader trader =
            dvergr.gameObject.AddComponent<Trader>();

        trader.m_name = dvergr.m_name;
        trader.m_standRange = 0f;
        trader.m_greetRange = 0f;
        trader.m_byeRange = 0f;
        trader.m_randomTalkInterval = 3600f;

        trader.m_randomBuy.Add("$hex_dvergr_fine_trade");

        // The Forge Pact is offered in every biome. Mistlands and Ashlands add extra goods, and
        // other biomes get only the pact.
        AddForgePact(trader);

        if (biome == Heightmap.Biome.Mistlands)
        {
            AddMistlandsItems(trader);
        }
        else if (biome == Heightmap.Biome.AshLands)
        {
            AddAshlandsItems(trader);
        }
    }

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
    /// The pact entry is found by prefab name. It is listed at price 0, and the actual payment is
    /// checked by CanAffordForgePact.
    /// </summary>
    internal static bool IsForgePact(
        Trader.TradeItem item)
    {
        // This literal has to stay equal to PrefabHelper.MeadTasty, which AddForgePact uses to
        // build the entry.
        return item != null &&
               item.m_prefab &&
               item.m_prefab.gameObject.name ==
               "MeadTasty";
    }

    internal static bool IsAshlandsFlametal(
        Trader.TradeItem item)
    {
        return item != null &&
               item.m_prefab &&
               item.m_prefab.gameObject.name ==
               "FlametalNew";
    }

    /// <summary>
    /// Returns the shared item name that Inventory.CountItems matches on. It is null if the prefab
    /// or its ItemDrop is missing.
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

    internal static string GetAshlandsPaymentName()
    {
        GameObject prefab =
            ObjectDB.instance
                .GetItemPrefab(
                    PrefabHelper.MoltenCore);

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
    /// Returns false for an already hired character, or for a player who already has a companion.
    /// This keeps one companion per player.
    /// </summary>
    internal static bool CanAffordForgePact(
        Player player,
        Character character)
    {
        if (!player || !character)
        {
            return false;
        }

        if (DvergrCompanionState.IsHired(character))
        {
            return false;
        }

        if (DvergrCompanionManager
            .HasHiredCompanion(player))
        {
            return false;
        }

        string paymentName =
            GetForgePactPaymentName();

        if (string.IsNullOrEmpty(paymentName))
        {
            return false;
        }

        // Must match the 2 Tasty Mead stated in the pact tooltip.
        int required = 2;

        return player.GetInventory()
            .CountItems(paymentName) >= required;
    }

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

        // One Molten Core buys the stack of 10 Flametal, matching the tooltip.
        int required = 1;

        return player.GetInventory()
            .CountItems(paymentName) >= required;
    }

    /// <summary>
    /// Returns the name of the first listed trophy held, or null if none is held. Prefabs missing
    /// from ObjectDB are skipped.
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

    private static void AddForgePact(
        Trader trader)
    {
        GameObject prefab =
            ObjectDB.instance
                .GetItemPrefab(
                    PrefabHelper.MeadTasty);

        if (!prefab)
        {
            Plugin.Log.LogWarning(
                "[Dvergr Trader] MeadTasty prefab " +
                "not found.");
            return;
        }

        trader.m_items.Add(
            new Trader.TradeItem
            {
                m_prefab = prefab.GetComponent<ItemDrop>(),
                m_stack = 1,
                m_price = 0,
                m_tooltip =
                    "Forge Pact: Hire this Dvergr " +
                    "for 2 Tasty Mead.",
                m_buyPlayerEffects = new EffectList()
            });
    }

    private static void AddMistlandsItems(
        Trader trader)
    {
        GameObject needle =
            ObjectDB.instance
                .GetItemPrefab(
                    PrefabHelper.DvergrNeedle);

        if (needle)
        {
            trader.m_items.Add(
                new Trader.TradeItem
                {
                    m_prefab = needle.GetComponent<ItemDrop>(),
                    m_stack = 1,
                    m_price = 0,
                    m_tooltip = "",
                    m_buyPlayerEffects = new EffectList()
                });
        }
        else
        {
            Plugin.Log.LogWarning(
                "[Dvergr Trader] DvergrNeedle " +
                "prefab not found.");
        }

        GameObject softTissue =
            ObjectDB.instance
                .GetItemPrefab(
                    PrefabHelper.Softtissue);

        if (softTissue)
        {
            // A stack of 20 at price 2000, which is 100 per unit.
            trader.m_items.Add(
                new Trader.TradeItem
                {
                    m_prefab =
                        softTissue.GetComponent<ItemDrop>(),
                    m_stack = 20,
                    m_price = 2000,
                    m_tooltip = "",
                    m_buyPlayerEffects = new EffectList()
                });
        }
        else
        {
            Plugin.Log.LogWarning(
                "[Dvergr Trader] Softtissue prefab " +
                "not found.");
        }
    }

    private static void AddAshlandsItems(
        Trader trader)
    {
        GameObject flametalPrefab =
            ObjectDB.instance
                .GetItemPrefab(
                    PrefabHelper.FlametalNew);

        if (!flametalPrefab)
        {
            Plugin.Log.LogWarning(
                "[Dvergr Trader] FlametalNew prefab " +
                "not found.");
            return;
        }

        ItemDrop itemDrop =
            flametalPrefab.GetComponent<ItemDrop>();

        if (!itemDrop)
        {
            Plugin.Log.LogWarning(
                "[Dvergr Trader] FlametalNew " +
                "ItemDrop component not found.");
            return;
        }

        // Price 0 because the cost is the Molten Core checked by CanAffordAshlandsFlametal.
        trader.m_items.Add(
            new Trader.TradeItem
            {
                m_prefab = itemDrop,
                m_stack = 10,
                m_price = 0,
                m_tooltip =
                    $"Trade {1} Molten Core " +
                    $"for {10} Flametal.",
                m_buyPlayerEffects = new EffectList()
            });

        Plugin.Log.LogInfo(
            $"[Dvergr Trader] Ashlands inventory " +
            $"initialized: FlametalNew={10}, " +
            $"MoltenCore={1}");
    }
}
