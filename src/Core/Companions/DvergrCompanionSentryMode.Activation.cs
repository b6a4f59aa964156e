/*
 * Defines Sentry mode for hired Dvergr: where the Dvergr is anchored, and how far from that anchor
 * it will fight.
 */
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionSentryMode
    {
        /// <summary>
        /// RPC_RemoteSetMode writes the same ZDO key when switching to Sentry.
        /// </summary>
        internal const string SentryPositionKey = "HexDvergr_SentryPosition";
        internal const float CombatRadius = 20f;
        internal const float ReturnTolerance = 2f;

        internal static bool IsActive(Character character)
        {
            return DvergrCompanionState.IsHired(character) &&
                   DvergrCompanionModeManager.GetMode(character) == DvergrCompanionMode.Sentry;
        }
        internal static void Activate(Character character, Vector3 position)
        {
            character.GetComponent<ZNetView>().GetZDO().Set(SentryPositionKey, position);
        }
        /// <summary>
        /// Tests only horizontal distance against the squared radius. A target 12 units east and 16
        /// north of the anchor is 20 away, and 400 ≤ 400, so it counts as inside whatever its
        /// height.
        /// </summary>
        internal static bool IsWithinCombatRadius(Character character, Character target)
        {
            Vector3 delta = target.transform.position - GetAnchor(character);
            delta.y = 0f;

            return delta.sqrMagnitude <= CombatRadius * CombatRadius;
        }
    }
}
