/*
 * Ties companion relocation to player teleports. The TeleportTo postfix passes the teleport result
 * to BeginTeleport, and the UpdateTeleport postfix passes Harmony's __state flag to
 * CompleteTeleport on every call.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch]
    internal static partial class DvergrCompanionPortalTeleportPatch
    {
        [HarmonyPatch(
            typeof(Player),
            nameof(Player.TeleportTo))]
        [HarmonyPostfix]
        private static void TeleportToPostfix(
            Player __instance,
            bool __result)
        {
            // The manager receives the result even when it is false.
            DvergrCompanionPortalRelocationManager
                .BeginTeleport(
                    __instance,
                    __result);
        }

        [HarmonyPatch(
            typeof(Player),
            nameof(Player.UpdateTeleport))]
        [HarmonyPostfix]
        private static void UpdateTeleportPostfix(
            Player __instance,
            bool __state)
        {
            DvergrCompanionPortalRelocationManager
                .CompleteTeleport(
                    __instance,
                    __state);
        }
    }
}
