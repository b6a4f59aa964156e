/*
 * Wraps Character.ApplyDamage. The prefix cancels blocked hits and otherwise lets
 * DvergrCompanionDamageManager record a DamageState, which Harmony hands to the postfix for
 * AfterDamage.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class CharacterCompanionDamagePatch
    {
        private static bool Prefix(
            Character __instance,
            HitData hit,
            out DvergrCompanionDamageManager.DamageState __state)
        {
            // Harmony still runs the postfix when the prefix skips the original, so the state must
            // be set even for blocked hits.
            __state = default(DvergrCompanionDamageManager.DamageState);

            if (DvergrFriendlyFireRules.ShouldBlockDamage(__instance, hit) ||
                DvergrStarterCharacterState.IsProtected(__instance))
            {
                // Hits blocked by friendly-fire rules and hits on protected starter characters
                // deal no damage at all.
                return false;
            }

            DvergrCompanionDamageManager.BeforeDamage(
                __instance,
                hit,
                out __state);

            return true;
        }

        private static void Postfix(
            Character __instance,
            DvergrCompanionDamageManager.DamageState __state)
        {
            DvergrCompanionDamageManager.AfterDamage(
                __instance,
                __state);
        }
    }
}
