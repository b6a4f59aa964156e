using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Replaces Valheim's vanilla purchase path for Dvergr traders.
///
/// Forge Pact is handled locally and bypasses the trader purchase RPC. Extractors and imported
/// Flametal are requested through the trader purchase RPC.
/// </summary>
[HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
internal static class StoreGuiBuySelectedItemPatch
{
    /// <summary>
    /// Routes Dvergr purchases to Forge Pact, vanilla Coins, or the trader purchase RPC.
    /// </summary>
    /// <param name="__instance">The StoreGui whose vanilla purchase method Harmony is patching.</param>
    /// <param name="___m_trader">
    /// The Trader for the open store window, injected by Harmony from StoreGui's private field.
    /// </param>
    /// <param name="___m_selectedItem">
    /// The TradeItem currently selected in StoreGui, also injected by Harmony.
    /// </param>
    /// <returns>
    /// True for non-Dvergr traders and Coins-priced items so vanilla purchase behavior runs; false
    /// when the Dvergr purchase flow takes control of the purchase.
    /// </returns>
    private static bool Prefix(
        StoreGui __instance,
        Trader ___m_trader,
        Trader.TradeItem ___m_selectedItem)
    {
        // Every other trader returns true here, so the vanilla purchase runs unchanged.
        if (!___m_trader || !DvergrTraderManager.IsDvergrTrader(___m_trader))
        {
            // This patch targets a vanilla Valheim method, but should behave like vanilla for every
            // trader this mod does not own.
            return true;
        }

        if (___m_selectedItem == null)
        {
            // Do not allow a stale vanilla selection through to custom Dvergr purchase code.
            return false;
        }

        if (DvergrTraderManager.IsForgePact(___m_selectedItem))
        {
            // Forge Pact must not call the trader RPC purchase pipeline.
            DvergrForgePactManager.RequestForgePact(
                Player.m_localPlayer,
                ___m_trader.GetComponent<Character>());
            return false;
        }

        // Before handing soft tissue back to vanilla, fill in a missing coin prefab so the vanilla
        // purchase has a currency item to charge.
        if (___m_selectedItem.m_prefab.gameObject.name == "Softtissue")
        {
            // Soft tissue is sold for Coins through the vanilla purchase logic.
            if (!__instance.m_coinPrefab)
            {
                GameObject coinsPrefab = ObjectDB.instance.GetItemPrefab("Coins");
                if (!coinsPrefab)
                {
                    Plugin.Log.LogError(
                        "[Dvergr Trader] Coins prefab not found.");
                    // Without a Coins prefab the click is dropped rather than letting vanilla run
                    // with no currency.
                    return false;
                }

                __instance.m_coinPrefab = coinsPrefab.GetComponent<ItemDrop>();
            }

            return true;
        }

        ZNetView traderView = ___m_trader.GetComponent<ZNetView>();
        // The RPC is keyed by the trader's ZDO id, so a missing or invalid view drops the click.
        if (!traderView || !traderView.IsValid())
        {
            return false;
        }

        // Any item that is not Forge Pact, soft tissue or Flametal is requested as an Extractor.
        DvergrPurchaseType purchaseType =
            DvergrTraderManager.IsAshlandsFlametal(___m_selectedItem)
                ? DvergrPurchaseType.Flametal
                : DvergrPurchaseType.Extractor;

        // Returning false keeps vanilla from charging or granting anything locally; this click
        // only sends the request.
        DvergrTradeRpcManager.RequestPurchase(traderView.GetZDO().m_uid, purchaseType);
        return false;
    }
}
