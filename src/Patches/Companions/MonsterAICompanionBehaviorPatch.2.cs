using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class MonsterAICompanionBehaviorPatch
{
    /// <summary>
    /// A prefix, so behaviour is updated before UpdateAI runs this tick.
    /// </summary>
    private static void Prefix(MonsterAI __instance)
    {
        DvergrCompanionBehaviorManager.UpdateBehavior(__instance);
    }
}
