using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches
{
    // Lets hired companions treat bosses as enemies. This postfix is
    // deliberately limited to hired companions and never changes Player targets.
    [HarmonyPatch(typeof(BaseAI),
        nameof(BaseAI.IsEnemy),
        new[] { typeof(Character), typeof(Character) })]
    internal static class BaseAICompanionBossTargetPatch
    {
        // Only turns false into true. It does so only when a is a hired Dvergr and b is a living
        // Boss-faction target without m_aiSkipTarget. A Player never passes the Dvergr check, so
        // player targeting is unchanged.
        private static void Postfix(
            Character a,
            Character b,
            ref bool __result)
        {
            if (__result || a == null || b == null || a == b || a.GetFaction() != Character.Faction.Dverger || b.GetFaction() != Character.Faction.Boss || !DvergrCompanionState.IsHired(a) || b.IsDead() || b.m_aiSkipTarget)
            {
                return;
            }

            __result = true;
        }
    }
}
