/*
 * Calls DvergrCompanionShipManager.Update from Player.Update once per frame, and only for the
 * local player.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class ShipCompanionBoardingPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            DvergrCompanionShipManager.Update();
        }
    }
}
