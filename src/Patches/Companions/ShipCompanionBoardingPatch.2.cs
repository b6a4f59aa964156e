using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

[HarmonyPatch(typeof(Player), "Update")]
internal static class ShipCompanionBoardingPatch
{
    private static void Postfix(Player __instance)
    {
        // Boarding is driven once per frame, and only by the local player's Update.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        DvergrCompanionShipManager.Update();
    }
}
