/*
 * Stops idle wandering for a creature whose ZDO is in an active Dvergr trade session, on the
 * client that owns it. In every other case the original IdleMovement runs.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement))]
internal static class BaseAIIdleMovementPatch
{
    private static bool Prefix(BaseAI __instance)
    {
        ZNetView znetView =
            __instance.GetComponent<ZNetView>();

        if (znetView == null)
        {
            return true;
        }

        if (!znetView.IsOwner())
        {
            return true;
        }

        if (!DvergrTradeSessionManager.IsTrading(
                znetView.GetZDO().m_uid
            ))
        {
            return true;
        }

        // Returning false skips the original method, so the creature stays put during the trade.
        __instance.StopMoving();
        return false;
    }
}
