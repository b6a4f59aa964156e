using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Init returns false when it set the hover text itself, and true to let default hover text
    /// run.
    /// </summary>
    internal static class DvergrHoverTextManager
    {
        internal static bool Init(Character character, out string hoverText)
        {
            // Hired companions get empty hover text and no prompt.
            if (DvergrCompanionState.IsHired(character))
            {
                hoverText = "";
                return false;
            }

            if (ShowTraderText(character, out hoverText))
            {
                return false;
            }

            hoverText = null;
            return true;
        }

        private static bool ShowTraderText(Character character, out string hoverText)
        {
            hoverText = null;

            Trader trader = character.GetComponent<Trader>();
            if (!trader || !DvergrTraderManager.IsDvergrTrader(trader))
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            // Beyond range, a trader shows empty text, but still returns true to suppress the
            // default.
            if (!player || !DvergrInteractionHelper.IsWithinRange(player, character))
            {
                hoverText = "";
                return true;
            }

            hoverText = Localization.instance.Localize(
                trader.m_name +
                "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

            return true;
        }
    }

    internal static class DvergrInteractionHelper
    {
        internal static bool IsWithinRange(Player player, Character character)
        {
            // Straight-line distance including height. The limit is 2 units.
            return Vector3.Distance(player.transform.position, character.transform.position) <= 2f;
        }
    }
}
