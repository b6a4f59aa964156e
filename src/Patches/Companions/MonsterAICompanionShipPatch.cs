/*
 * Postfix on MonsterAI.UpdateAI that stops the movement of companions riding a ship. Only the
 * owning client issues the stop, and characters that are not passengers are left alone.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class MonsterAICompanionShipPatch
{
    private static void Postfix(MonsterAI __instance)
    {
        Character character =
            __instance.GetComponent<Character>();

        if (!character)
        {
            return;
        }

        if (!DvergrCompanionShipManager.IsPassenger(character))
        {
            return;
        }

        ZNetView netView =
            character.GetComponent<ZNetView>();

        if (!netView ||
            !netView.IsValid() ||
            !netView.IsOwner())
        {
            return;
        }

        // Runs after UpdateAI, so it cancels any movement that the update started this tick.
        __instance.StopMoving();
    }
}
