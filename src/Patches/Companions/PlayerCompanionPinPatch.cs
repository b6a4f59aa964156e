/*
 * Adds a DvergrCompanionPinManager to the player when it becomes the local player, and skips this
 * if one is already attached.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
    internal static class PlayerCompanionPinPatch
    {
        private static void Postfix(Player __instance)
        {
            if (!__instance.TryGetComponent(out DvergrCompanionPinManager _))
            {
                __instance.gameObject.AddComponent<DvergrCompanionPinManager>();
            }
        }
    }
}
