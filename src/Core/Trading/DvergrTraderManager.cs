/*
 * Turns a Dvergr into a trader by adding the vanilla Trader component and filling its stock by
 * biome. Every trader gets the forge pact first, and starter Dvergr keep only that. Mistlands
 * traders add the coin offers, the fallen brother trophy, the needle and soft tissue, while
 * Ashlands traders add flametal. Non-coin items are listed at 0 coins because their real price is
 * checked and taken through the affordability and purchase paths in this namespace.
 */
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;

namespace HexDvergrAllies.Core.Trading;

internal static partial class DvergrTraderManager
{
    internal const float InteractionDistance = 2f;

    /// <summary>
    /// Attaches the vanilla trader component that powers the biome store menu.
    /// </summary>
    internal static void Initialize(Humanoid dvergr)
    {
        // Skipping a Dvergr that already has a Trader keeps repeated calls from stacking
        // components and duplicating stock.
        if (dvergr.GetComponent<Trader>())
        {
            return;
        }

        Heightmap.Biome biome = Heightmap.FindBiome(dvergr.transform.position);
        // A position with no biome gets no trader at all.
        if (biome == Heightmap.Biome.None)
        {
            return;
        }

        Trader trader = dvergr.gameObject.AddComponent<Trader>();
        trader.m_name = dvergr.m_name;
        // Zero stand, greet and bye ranges and a one-hour talk interval keep the added trader's
        // automatic behaviour from triggering.
        trader.m_standRange = 0f;
        trader.m_greetRange = 0f;
        trader.m_byeRange = 0f;
        trader.m_randomTalkInterval = 3600f;
        trader.m_randomBuy.Add("$hex_dvergr_fine_trade");

        AddForgePact(trader);

        // The starter Dvergr stops after the pact; its stock is trimmed to the pact again when the
        // store opens.
        if (DvergrStarterCharacterState.IsStarter(dvergr))
        {
            return;
        }

        if (biome == Heightmap.Biome.Mistlands)
        {
            AddMistlandsItems(trader);
            return;
        }

        if (biome == Heightmap.Biome.AshLands)
        {
            AddAshlandsItems(trader);
        }
    }

    internal static bool IsAshlandsFlametal(Trader.TradeItem item) =>
        item != null && item.m_prefab && item.m_prefab.gameObject.name == "FlametalNew";

    internal static string GetAshlandsPaymentName()
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab("MoltenCore");
        if (!prefab)
        {
            return null;
        }

        ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
        return itemDrop ? itemDrop.m_itemData.m_shared.m_name : null;
    }

    /// <summary>
    /// Starter characters defer to the server answer. For other characters the pact is refused if
    /// this Dvergr or any of the player's companions is hired, or if the starter state forbids
    /// hiring. It is free when the starter state grants a free pact, and otherwise costs
    /// ForgePactCost of the payment item.
    /// </summary>
    internal static bool CanAffordForgePact(Player player, Character character)
    {
        if (!player || !character)
        {
            return false;
        }

        if (DvergrStarterCharacterState.IsStarter(character))
        {
            return DvergrStarterVendorService.IsAvailable(player, character);
        }

        if (DvergrCompanionState.IsHired(character) ||
            DvergrCompanionManager.HasHiredCompanion(player))
        {
            return false;
        }

        if (!DvergrStarterCharacterState.CanHire(player, character))
        {
            return false;
        }

        // A free pact skips the payment lookup, so it stays affordable even without the payment
        // item.
        if (DvergrStarterCharacterState.HasFreePact(player, character))
        {
            return true;
        }

        string paymentName = GetForgePactPaymentName();
        // Without a payment name, the pact cannot be bought.
        if (string.IsNullOrEmpty(paymentName))
        {
            return false;
        }

        return player.GetInventory().CountItems(paymentName) >= DvergrPricingConfig.ForgePactCost;
    }

    private static void AddForgePact(Trader trader)
    {
        // The pact is listed as one MeadTasty at 0 coins, with a tooltip that differs for starter
        // characters.
        GameObject prefab = ObjectDB.instance.GetItemPrefab("MeadTasty");
        if (!prefab)
        {
            HexLog.LogWarning("[Dvergr Trader] MeadTasty prefab not found.");
            return;
        }

        trader.m_items.Add(new Trader.TradeItem
        {
            m_prefab = prefab.GetComponent<ItemDrop>(),
            m_stack = 1,
            m_price = 0,
            m_tooltip = DvergrStarterVendorService.PactTooltip(trader.GetComponent<Character>()),
            // A null EffectList makes Trader.StartTrade dereference its Effect array.
            m_buyPlayerEffects = new()
        });
    }

    private static void AddMistlandsItems(Trader trader)
    {
        DvergrMistlandsStoreManager.AddOffers(trader);

        // The needle is priced at 0 and matches none of the special checks, so affordability and
        // purchase treat it as an extractor trade.
        GameObject dvergrNeedle = ObjectDB.instance.GetItemPrefab("DvergrNeedle");
        if (dvergrNeedle)
        {
            trader.m_items.Add(new Trader.TradeItem
            {
                m_prefab = dvergrNeedle.GetComponent<ItemDrop>(),
                m_stack = 1,
                m_price = 0,
                // Trader.TradeItem tooltips must be non-null for normal menu rendering.
                m_tooltip = "",
                // A null EffectList makes Trader.StartTrade dereference its Effect array.
                m_buyPlayerEffects = new()
            });
        }
        else
        {
            HexLog.LogWarning("[Dvergr Trader] DvergrNeedle prefab not found.");
        }

        GameObject softTissue = ObjectDB.instance.GetItemPrefab("Softtissue");
        if (softTissue)
        {
            // Soft tissue is the one stack in this method charged in coins, 20 for 2000;
            // IsCoinPurchase matches it, so it goes through the vanilla coin path.
            trader.m_items.Add(new Trader.TradeItem
            {
                m_prefab = softTissue.GetComponent<ItemDrop>(),
                m_stack = 20,
                m_price = 2000,
                // Trader.TradeItem tooltips must be non-null for normal menu rendering.
                m_tooltip = "",
                // A null EffectList makes Trader.StartTrade dereference its Effect array.
                m_buyPlayerEffects = new()
            });
        }
        else
        {
            HexLog.LogWarning("[Dvergr Trader] Softtissue prefab not found.");
        }
    }

    private static void AddAshlandsItems(Trader trader)
    {
        GameObject flametalNew = ObjectDB.instance.GetItemPrefab("FlametalNew");
        if (!flametalNew)
        {
            HexLog.LogWarning("[Dvergr Trader] FlametalNew prefab not found.");
            return;
        }

        ItemDrop flametalNewDrop = flametalNew.GetComponent<ItemDrop>();
        if (!flametalNewDrop)
        {
            HexLog.LogWarning("[Dvergr Trader] FlametalNew ItemDrop component not found.");
            return;
        }

        // Flametal costs 0 coins here. The tooltip shows the MoltenCore cost and quantity from
        // DvergrPricingConfig, and GetAshlandsPaymentName supplies the MoltenCore item name.
        trader.m_items.Add(new Trader.TradeItem
        {
            m_prefab = flametalNewDrop,
            m_stack = DvergrPricingConfig.AshlandsFlametalQuantity,
            m_price = 0,
            m_tooltip = HexLocalizationManager.Localize("$hex_dvergr_flametal_tooltip", DvergrPricingConfig.AshlandsMoltenCoreCost, DvergrPricingConfig.AshlandsFlametalQuantity),
            // A null EffectList makes Trader.StartTrade dereference its Effect array.
            m_buyPlayerEffects = new()
        });

        HexLog.LogInfo($"[Dvergr Trader] Ashlands inventory initialized: FlametalNew={10}, MoltenCore={1}");
    }

}
