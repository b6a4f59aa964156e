using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

/// <summary>
/// Prevents only Dvergr player companions from entering vanilla low-health flee.
/// </summary>
[HarmonyPatch(typeof(BaseAI), "Flee")]
internal static class BaseAICompanionFleePatch
{
    private static bool Prefix(BaseAI __instance)
    {
        // Only MonsterAI can carry a companion, so any other BaseAI flees as usual.
        if (__instance is not MonsterAI monsterAI)
        {
            return true;
        }

        Character character = monsterAI.GetComponent<Character>();
        if (!character || !DvergrCompanionState.IsHired(character))
        {
            return true;
        }

        ZNetView view = character.GetComponent<ZNetView>();
        // Non-owner copies keep vanilla Flee; suppression applies only where the AI is owned.
        if (!view || !view.IsValid() || !view.IsOwner())
        {
            return true;
        }

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
        {
            Character target = monsterAI.GetTargetCreature();
            string targetName = target ? target.name : "None";
            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Flee suppressed: Dvergr={character.name}, Health={character.GetHealth():F1}, MaxHealth={character.GetMaxHealth():F1}, Target={targetName}");
        }

        // Returning false skips vanilla Flee for the whole call, whatever the health.
        return false;
    }
}
