using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Adds Forge Pact gating on top of Valheim's vanilla StoreGui buy button logic.
///
/// This postfix only acts when the selected store item of a Dvergr trader is the Forge Pact,
/// so other trader purchases keep the vanilla button state.
/// </summary>
[HarmonyPatch(typeof(StoreGui), "UpdateBuyButton")]
internal static class StoreGuiForgePactBuyButtonPatch
{
    /// <summary>
    /// Applies Forge Pact-specific buy button state after StoreGui has finished vanilla button setup.
    /// </summary>
    /// <param name="__instance">
    /// Active StoreGui instance provided automatically by Harmony.
    /// </param>
    /// <param name="___m_trader">
    /// Trader currently connected to the store window.
    /// </param>
    /// <param name="___m_selectedItem">
    /// Store item currently selected by Valheim.
    /// </param>
    private static void Postfix(
        StoreGui __instance,
        Trader ___m_trader,
        Trader.TradeItem ___m_selectedItem)
    {
        // Any other selection keeps vanilla's button state.
        if (!___m_trader
            || !DvergrTraderManager.IsDvergrTrader(___m_trader)
            || ___m_selectedItem == null
            || !DvergrTraderManager.IsForgePact(___m_selectedItem))
        {
            return;
        }

        Player player = Player.m_localPlayer;
        Character trader = ___m_trader.GetComponent<Character>();
        // This flag only selects the tooltip; whether the button is interactable depends on
        // CanAffordForgePact alone.
        bool alreadyHasCompanion = DvergrCompanionManager.HasHiredCompanion(player);

        bool canAfford =
            DvergrTraderManager.CanAffordForgePact(
                player,
                trader);

        __instance.m_buyButton.interactable = canAfford;

        // Tooltip precedence: the one-companion message first, then the missing-requirement text,
        // and empty when the item is buyable. The button must carry a UITooltip.
        __instance.m_buyButton.GetComponent<UITooltip>().m_text =
            alreadyHasCompanion
                ? "You can only have one Dvergr companion at a time."
                : canAfford ? "" : Localization.instance.Localize("$msg_missingrequirement");
    }
}
