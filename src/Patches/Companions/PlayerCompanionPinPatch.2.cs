using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

[HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
internal static class PlayerCompanionPinPatch
{
    private static void Postfix(Player __instance)
    {
        // The guard keeps a single pin manager when SetLocalPlayer runs again for the same player.
        if (!__instance.TryGetComponent(out DvergrCompanionPinManager _))
        {
            __instance.gameObject.AddComponent<DvergrCompanionPinManager>();
        }
    }
}
