using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionSentryMode
    {
        internal const string SentryPositionKey = "HexDvergr_SentryPosition";
        /// <summary>
        /// Both distances are in world units and measured flat, with y ignored, from the sentry
        /// anchor.
        /// </summary>
        internal const float CombatRadius = 20f;
        internal const float ReturnTolerance = 2f;

        /// <summary>
        /// Private MonsterAI fields, written directly to drop a target that has left the radius.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> CombatTargetField = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnownTargetPositionField = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAtLastPositionField = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");

        internal static bool IsActive(Character character)
        {
            return DvergrCompanionState.IsHired(character) &&
                   DvergrCompanionModeManager.GetMode(character) == DvergrCompanionMode.Sentry;
        }
        /// <summary>
        /// Falls back to the current position when no anchor is stored.
        /// </summary>
        internal static Vector3 GetAnchor(Character character)
        {
            return character.GetComponent<ZNetView>().GetZDO().GetVec3(SentryPositionKey, character.transform.position);
        }
        internal static void Activate(Character character, Vector3 position)
        {
            character.GetComponent<ZNetView>().GetZDO().Set(SentryPositionKey, position);
        }
        internal static bool IsWithinCombatRadius(Character character, Character target)
        {
            Vector3 delta = target.transform.position - GetAnchor(character);
            delta.y = 0f;

            // The comparison is squared, so a radius of 20 is 400. A target 12 east and 16 north
            // of the anchor is exactly 20 away and stays in range.
            return delta.sqrMagnitude <= CombatRadius * CombatRadius;
        }

        /// <summary>
        /// Acts only on the ZDO owner of a hired dvergr in Sentry mode.
        /// </summary>
        internal static void Update(MonsterAI monsterAI)
        {
            Character character = monsterAI.GetComponent<Character>();
            if (!character || !IsActive(character)) { return; }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            if (!zNetView ||
                !zNetView.IsValid() ||
                !zNetView.IsOwner())
            {
                return;
            }

            Character currentTarget = monsterAI.GetTargetCreature();

            if (currentTarget)
            {
                if (IsWithinCombatRadius(character, currentTarget))
                {
                    return;
                }

                // Clears the target and points the last known position at the anchor, marked as
                // reached, so the old target is not pursued.
                CombatTargetField(monsterAI) = null;
                LastKnownTargetPositionField(monsterAI) = GetAnchor(character);
                BeenAtLastPositionField(monsterAI) = true;
            }

            Vector3 delta = GetAnchor(character) - character.transform.position;
            delta.y = 0f;

            // Within 2 units of the anchor on the flat plane, it stops walking back.
            if (delta.magnitude <= ReturnTolerance) { return; }

            monsterAI.MoveTowards(delta.normalized, true);
        }
    }
}
