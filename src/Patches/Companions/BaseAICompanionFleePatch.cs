/*
 * Stops hired Dvergr companions from fleeing by skipping vanilla BaseAI.Flee for them, and can log
 * each suppression with the companion's health and target.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Flee))]
    internal static class BaseAICompanionFleePatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            // Only MonsterAI-driven characters are checked here, so any other AI flees as usual.
            if (!(__instance is MonsterAI monsterAI))
            {
                return true;
            }

            Character character =
                monsterAI.GetComponent<Character>();

            if (!character ||
                !DvergrCompanionState.IsHired(character))
            {
                return true;
            }

            ZNetView nview =
                character.GetComponent<ZNetView>();

            // Only the ZNetView owner drives this character's AI, so other clients and invalid
            // views fall through to vanilla.
            if (!nview ||
                !nview.IsValid() ||
                !nview.IsOwner())
            {
                return true;
            }

            if (HexDvergrAlliesConfiguration
                .EnableDebugLogs.Value)
            {
                Character target =
                    monsterAI.GetTargetCreature();

                string targetName =
                    target
                        ? target.name
                        : "None";

                HexDvergrAllies.Core.HexLog.LogInfo(
                    string.Format(
                        "[Dvergr Companion] Flee suppressed: " +
                        "Dvergr={0}, Health={1:F1}, MaxHealth={2:F1}, Target={3}",
                        character.name,
                        character.GetHealth(),
                        character.GetMaxHealth(),
                        targetName));
            }

            // Skipping the original means the AI takes no flee step on this call, even at low
            // health.
            return false;
        }
    }
}
