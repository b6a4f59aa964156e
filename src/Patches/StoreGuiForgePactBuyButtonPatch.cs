/*
 * Runs after StoreGui.UpdateBuyButton and, only for a Dvergr trader with the Forge Pact row
 * selected, overrides the buy button's enabled state and tooltip. Harmony fills the
 * triple-underscore parameters from StoreGui's private m_trader and m_selectedItem fields. Other
 * traders and rows keep vanilla's result.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(
        typeof(StoreGui),
        nameof(StoreGui.UpdateBuyButton))]
    internal static class
        StoreGuiForgePactBuyButtonPatch
    {
        private static void Postfix(
            StoreGui __instance,
            Trader ___m_trader,
            Trader.TradeItem ___m_selectedItem)
        {
            // Returning here leaves vanilla's button state unchanged for non-Dvergr traders.
            if (!___m_trader ||
                !DvergrTraderManager.IsDvergrTrader(
                    ___m_trader))
            {
                return;
            }

            if (___m_selectedItem == null ||
                !DvergrTraderManager
                    .IsForgePact(___m_selectedItem))
            {
                return;
            }

            Player player = Player.m_localPlayer;

            Character trader =
                ___m_trader.GetComponent<Character>();

            bool alreadyHasCompanion =
                DvergrCompanionManager
                    .HasHiredCompanion(player);

            bool canAfford =
                DvergrTraderManager
                    .CanAffordForgePact(
                        player,
                        trader);

            // Interactability follows only the Forge Pact affordability check, overwriting what
            // vanilla set.
            __instance.m_buyButton.interactable = canAfford;

            // The one-companion message wins over affordability, so it shows even when canAfford
            // is true; an affordable pact gets an empty tooltip.
            __instance.m_buyButton
                .GetComponent<UITooltip>()
                .m_text = alreadyHasCompanion
                    ? Localization.instance
                        .Localize(
                            "$hex_dvergr_one_companion_only")
                    : canAfford
                        ? ""
                        : Localization.instance
                            .Localize(
                                "$msg_missingrequirement");
        }
    }
}
