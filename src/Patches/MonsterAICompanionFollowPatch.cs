/*
 * Before each UpdateAI, updates following and the combat leash for creatures that have a Character
 * and are not ship passengers. After UpdateAI, updates spawner targeting and sentry mode for every
 * MonsterAI. Passengers skip only the prefix work, so the postfix still runs for them.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(MonsterAI),
    nameof(MonsterAI.UpdateAI))]
internal static class MonsterAICompanionFollowPatch
{
    private static void Prefix(
        MonsterAI __instance
    )
    {
        Character character =
            __instance.GetComponent<Character>();

        if (!character)
        {
            return;
        }

        if (DvergrCompanionShipManager.IsPassenger(
                character))
        {
            return;
        }

        DvergrCompanionFollowManager.UpdateFollow(
            __instance
        );
        DvergrCompanionBehaviorManager.UpdateCombatLeash(
            monsterAI: __instance
        );
    }

    private static void Postfix(MonsterAI __instance)
    {
        DvergrCompanionSpawnerTargeting.Update(__instance);
        DvergrCompanionSentryMode.Update(__instance);
    }
}
