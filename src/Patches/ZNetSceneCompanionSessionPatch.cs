/*
 * Clears companion session state before each ZNetScene.Awake, so every new scene starts from a
 * reset state.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(ZNetScene),
    nameof(ZNetScene.Awake))]
internal static class ZNetSceneCompanionSessionPatch
{
    private static void Prefix()
    {
        DvergrCompanionManager.ResetSessionState();
    }
}
