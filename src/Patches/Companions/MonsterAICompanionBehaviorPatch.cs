/*
 * Calls DvergrCompanionBehaviorManager.UpdateBehavior before every MonsterAI.UpdateAI, so its
 * changes are in place when the game's AI update runs.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]

    internal static class MonsterAICompanionBehaviorPatch
    {
        /// <summary>
        /// Harmony applies this as a prefix because of its name.
        /// </summary>
        private static void Prefix(MonsterAI __instance)
        {
            DvergrCompanionBehaviorManager.UpdateBehavior(__instance);
        }
    }


}
