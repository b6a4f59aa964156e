using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]

    internal static partial class MonsterAICompanionShipPatch
    {
        /// <summary>
        /// As a postfix, StopMoving overrides any movement UpdateAI chose this tick, which keeps
        /// passengers still. Only the owner issues it.
        /// </summary>
        private static void Postfix(MonsterAI __instance)
        {
            Character? character = __instance.GetComponent<Character>();

            if (!character)
            {
                return;
            }

            if (!DvergrCompanionShipManager.IsPassenger(character))
            {
                return;
            }

            ZNetView? characterView = character.GetComponent<ZNetView>();

            if (!characterView || !characterView.IsValid() || !characterView.IsOwner())
            {
                return;
            }

            __instance.StopMoving();
        }
    }


}
