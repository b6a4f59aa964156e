/*
 * Takes over Player.Interact for Dvergr traders. A plain press opens a trade session unless the
 * trader is a hired companion, and the configured shortcut offers the hiring player a pact break.
 * Every other case for such a trader is consumed without running vanilla interaction.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using HexDvergrAllies.Core.UI;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    internal static class PlayerInteractPatch
    {
        internal static void HandleCompanionInteraction(Player player, Character character)
        {
            if (!player || !character) {
                return;
            }

            // Only the player who hired this companion may break the pact; anyone else gets
            // nothing.
            if (!DvergrCompanionManager.IsHiredByPlayer(character, player)) {
                return;
            }

            DvergrPactDialogController.ShowBreakPactConfirmation(player, character);
        }

        private static bool Prefix(
            Player __instance,
            GameObject go,
            bool hold,
            bool alt)
        {
            // Held interactions and null targets keep vanilla behaviour.
            if (hold || !go)
            {
                return true;
            }

            Trader trader = go.GetComponentInParent<Trader>();

            if (!trader || !DvergrTraderManager.IsDvergrTrader(trader))
            {
                return true;
            }

            // From here on every path returns false, so vanilla interaction never runs for a
            // Dvergr trader.
            Character character = trader.GetComponent<Character>();

            if (!character)
            {
                return false;
            }

            float distance = Vector3.Distance(
                __instance.transform.position,
                trader.transform.position);

            // Range is measured to the trader's own transform, not to the hovered object.
            if (distance > DvergrTraderManager.InteractionDistance)
            {
                return false;
            }

            if (
                HexDvergrAlliesConfiguration
                    .CompanionInteractionShortcut
                    .Value
                    .IsPressed())
            {
                HandleCompanionInteraction(__instance, character);
                return false;
            }

            // This is checked after the shortcut, so the shortcut wins even when alt is set.
            if (alt)
            {
                return false;
            }

            if (
                DvergrCompanionState.IsHired(
                    character))
            {
                return false;
            }

            DvergrTradeSessionManager.RequestOpen(
                trader);

            return false;
        }
    }
}
