/*
 * Makes IsEnemy(a, b) return false for pairs the friendly fire rules call allies, and for any
 * Dverger-faction character paired with a player in either order. All other pairs fall through to
 * the original check.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(BaseAI),
    nameof(BaseAI.IsEnemy),
    new System.Type[] { typeof(Character), typeof(Character) })]
internal static class BaseAIIsEnemyPatch
{
    private static bool Prefix(
        Character a,
        Character b,
        ref bool __result
    )
    {
        // The ally check runs before the null guard, so AreAllies receives the raw arguments.
        if (DvergrFriendlyFireRules.AreAllies(a, b))
        {
            __result = false;
            return false;
        }

        if (a == null || b == null)
        {
            return true;
        }

        // && binds tighter than ||, so this reads as (a is Dverger and b is a player) or (b is
        // Dverger and a is a player).
        bool dvergrVersusPlayer =
            a.GetFaction() == Character.Faction.Dverger
            && b.IsPlayer()
            || b.GetFaction() == Character.Faction.Dverger
            && a.IsPlayer();

        if (!dvergrVersusPlayer)
        {
            return true;
        }

        __result = false;
        return false;
    }
}
