/*
 * Harmony postfix that passes every humanoid to
 * DvergrCompanionBehaviorManager.UpdateAttackAnimation after the game's CustomFixedUpdate has run.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate))]
internal static class HumanoidCompanionAttackAnimationPatch
{
    [HarmonyPostfix]
    private static void Postfix(Humanoid __instance)
    {
        DvergrCompanionBehaviorManager.UpdateAttackAnimation(__instance);
    }
}
