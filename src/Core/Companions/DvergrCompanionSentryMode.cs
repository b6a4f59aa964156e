/*
 * Keeps a sentry companion near its stored anchor point. Update runs only on the network owner of
 * an active sentry. It drops any combat target outside the combat radius and walks the companion
 * back whenever its horizontal distance from the anchor exceeds ReturnTolerance.
 */
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionSentryMode
    {
        private static readonly AccessTools.FieldRef<MonsterAI, Character> CombatTargetField =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnownTargetPositionField =
            AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAtLastPositionField =
            AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");

        /// <summary>
        /// If no anchor is stored, the current position is returned, so the companion treats the
        /// spot where it stands as its anchor.
        /// </summary>
        internal static Vector3 GetAnchor(Character character)
        {
            return character.GetComponent<ZNetView>().GetZDO().GetVec3(SentryPositionKey, character.transform.position);
        }

        internal static void Update(MonsterAI monsterAI)
        {
            var character = monsterAI.GetComponent<Character>();
            if (!character || !IsActive(character))
            {
                return;
            }

            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            // Drop targets outside the combat radius instead of chasing them.
            var target = monsterAI.GetTargetCreature();
            if (target)
            {
                // Targets inside the radius are left to the normal AI, and this method does
                // nothing more this tick.
                if (IsWithinCombatRadius(character, target))
                {
                    return;
                }

                CombatTargetField(monsterAI) = null;
                // The remembered target position is moved to the anchor and marked as already
                // reached, so the AI does not go to where the dropped target was last seen.
                LastKnownTargetPositionField(monsterAI) = GetAnchor(character);
                BeenAtLastPositionField(monsterAI) = true;
            }

            var toAnchor = GetAnchor(character) - character.transform.position;
            // Height is ignored. Example: an offset of (3,2,4) becomes (3,0,4), which has a
            // magnitude of 5.
            toAnchor.y = 0f;
            if (toAnchor.magnitude <= ReturnTolerance)
            {
                return;
            }

            // The second argument makes the companion run back toward the anchor.
            monsterAI.MoveTowards(toAnchor.normalized, true);
        }
    }
}
