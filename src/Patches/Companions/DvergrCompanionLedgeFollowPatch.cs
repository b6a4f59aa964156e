/*
 * Helps a hired companion get down from a ledge above its follow target. After vanilla UpdateAI,
 * the patch checks that the companion is locally owned, not in dungeon-follow mode and has no
 * creature or static target. It also needs the companion to stand at least 3 units higher than the
 * target, at a horizontal distance of 2 to 12. When all of this holds, the companion runs straight
 * toward the target along the ground plane.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(
        typeof(MonsterAI),
        nameof(MonsterAI.UpdateAI))]
    internal static class
        DvergrCompanionLedgeFollowPatch
    {
        /// <summary>
        /// The height difference is the companion's height minus the target's, so a companion below
        /// its target never triggers this.
        /// </summary>
        private const float
            MinimumHeightDifference = 3.0f;

        private const float
            MinimumHorizontalDistance = 2.0f;

        private const float
            MaximumHorizontalDistance = 12.0f;

        [HarmonyPostfix]
        private static void Postfix(
            MonsterAI __instance)
        {
            if (DvergrCompanionDungeonFollowManager
                .IsDungeonFollow(__instance))
            {
                return;
            }

            Character character =
                __instance
                    .GetComponent<Character>();

            if (!character ||
                !DvergrCompanionState
                    .IsHired(character))
            {
                return;
            }

            ZNetView nview =
                character.GetComponent<ZNetView>();

            if (!nview ||
                !nview.IsValid() ||
                !nview.IsOwner())
            {
                return;
            }

            GameObject followTarget =
                __instance.GetFollowTarget();

            if (!followTarget)
            {
                return;
            }

            if (__instance
                    .GetTargetCreature() != null ||
                __instance
                    .GetStaticTarget() != null)
            {
                return;
            }

            Vector3 companionPosition =
                character.transform.position;

            Vector3 playerPosition =
                followTarget
                    .transform.position;

            float heightDifference =
                companionPosition.y -
                playerPosition.y;

            if (heightDifference <
                MinimumHeightDifference)
            {
                return;
            }

            Vector3 horizontalDelta =
                playerPosition -
                companionPosition;

            // Flattening keeps the push horizontal. For example, a companion at (0,10,0) and a
            // target at (6,6,8) give a delta of (6,0,8), which is 10 away and 4 lower, so the
            // companion runs along (0.6,0,0.8).
            horizontalDelta.y = 0.0f;

            float horizontalDistance =
                horizontalDelta.magnitude;

            if (horizontalDistance <
                    MinimumHorizontalDistance ||
                horizontalDistance >
                    MaximumHorizontalDistance)
            {
                return;
            }

            // Because this is a postfix, it replaces the move direction that vanilla set in the
            // same update.
            character.SetMoveDir(
                horizontalDelta.normalized);

            character.SetRun(true);
        }
    }
}
