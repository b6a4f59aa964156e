/*
 * Chooses hover text for characters. Hired companions get empty text. A Dvergr trader shows its
 * name and a use prompt only within interaction range, and gets empty text otherwise. Any other
 * character gets null, which leaves the text to the caller.
 */
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;

namespace HexDvergrAllies.Core.UI
{
    internal static partial class DvergrHoverTextManager
    {
        /// <summary>
        /// A false return means hoverText is final; true with null text means the caller should
        /// produce its own text.
        /// </summary>
        internal static bool ResolveHoverText(Character character, out string hoverText)
        {
            if (DvergrCompanionState.IsHired(character))
            {
                hoverText = "";
                return false;
            }

            if (TryGetTraderText(character, out hoverText))
                return false;

            hoverText = null;
            return true;
        }

        private static bool TryGetTraderText(Character character, out string hoverText)
        {
            hoverText = null;
            Trader trader = character.GetComponent<Trader>();
            if (!trader || !DvergrTraderManager.IsDvergrTrader(trader))
                return false;

            Player player = Player.m_localPlayer;
            // Out of range gives an empty string but still counts as handled, so ResolveHoverText
            // returns false with no prompt.
            if (!player || !DvergrInteractionHelper.IsWithinRange(player, character))
            {
                hoverText = "";
                return true;
            }

            hoverText = Localization.instance.Localize(
                $"{trader.m_name}\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
            return true;
        }
    }
}
