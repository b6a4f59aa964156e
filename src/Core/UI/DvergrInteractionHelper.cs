/*
 * Checks whether a character is within the trader interaction distance of the player, measured as
 * straight-line distance between their transforms, with the boundary counted as in range.
 */
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    internal static class DvergrInteractionHelper
    {
        internal static bool IsWithinRange(Player player, Character character)
        {
            return Vector3.Distance(player.transform.position, character.transform.position) <= DvergrTraderManager.InteractionDistance;
        }
    }
}
