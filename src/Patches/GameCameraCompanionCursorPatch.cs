/*
 * While the companion UI is open, replaces the camera's mouse capture with an unlocked, visible
 * cursor so the player can use the panel. Otherwise the vanilla capture runs.
 */
using HarmonyLib;
using HexDvergrAllies.Core.UI;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(GameCamera),
    nameof(GameCamera.UpdateMouseCapture)
)]
internal static class GameCameraCompanionCursorPatch
{
    private static bool Prefix()
    {
        if (!DvergrCompanionUIController.IsVisible)
        {
            return true;
        }

        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        return false;
    }
}
