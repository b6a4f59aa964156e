using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    /// <summary>
    /// Runs for every Humanoid after its fixed update. UpdateAttackAnimation does any filtering.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate))]

    internal static partial class HumanoidCompanionAttackAnimationPatch
    {
        [HarmonyPostfix]

        private static void Postfix(Humanoid __instance)
        {
            DvergrCompanionBehaviorManager.UpdateAttackAnimation(__instance);
        }
    }


}
