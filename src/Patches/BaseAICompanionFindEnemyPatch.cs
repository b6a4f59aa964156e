/*
 * Post-processes the enemy that BaseAI.FindEnemy chooses for MonsterAI creatures.
 * DvergrCompanionDungeonTargeting may replace the result, and in sentry mode a target outside the
 * combat radius is dropped so the sentry does not chase it.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(BaseAI),
    nameof(BaseAI.FindEnemy))]
internal static class BaseAICompanionFindEnemyPatch
{
    private static void Postfix(
        BaseAI __instance,
        ref Character __result
    )
    {
        MonsterAI monsterAI = __instance as MonsterAI;

        if (!monsterAI)
        {
            return;
        }

        Character character =
            monsterAI.GetComponent<Character>();

        // This runs for every MonsterAI, with no hired check in this method.
        __result = DvergrCompanionDungeonTargeting.SelectTarget(
            monsterAI,
            __result
        );

        if (DvergrCompanionSentryMode.IsActive(character))
        {
            if (__result
                && !DvergrCompanionSentryMode.IsWithinCombatRadius(
                    character,
                    __result
                ))
            {
                __result = null;
            }

            return;
        }
    }
}
