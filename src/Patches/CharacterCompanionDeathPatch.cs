/*
 * Before OnDeath runs, notifies the starter revival, starter encounter and companion managers, in
 * that order, for every character that dies.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class CharacterCompanionDeathPatch
{
    private static void Prefix(Character __instance)
    {
        DvergrStarterRevivalManager.OnDeath(__instance);
        DvergrStarterEncounterManager.OnCharacterDeath(__instance);
        DvergrCompanionManager.OnCompanionDeath(__instance);
    }
}
