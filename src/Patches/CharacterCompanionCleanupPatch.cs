/*
 * Before any Character is destroyed, removes it from each companion tracker so their per-character
 * entries do not outlive it. Spawner targeting is keyed by MonsterAI, so it is cleared only when
 * that component exists.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
internal static class CharacterCompanionCleanupPatch
{
    private static void Prefix(Character __instance)
    {
        DvergrCompanionBehaviorManager.RemoveCharacter(__instance);
        DvergrCompanionShipManager.RemoveCharacter(__instance);
        DvergrCompanionDungeonTargeting.RemoveCharacter(__instance);
        DvergrCompanionDungeonFollowManager.RemoveCharacter(__instance);

        DvergrCompanionFollowManager.RemoveCharacter(__instance);
        CharacterCompanionCollisionPatch.RemoveCharacter(__instance);

        MonsterAI monsterAI =
            __instance.GetComponent<MonsterAI>();

        if (monsterAI != null)
        {
            DvergrCompanionSpawnerTargeting.RemoveCharacter(monsterAI);
        }
    }
}
