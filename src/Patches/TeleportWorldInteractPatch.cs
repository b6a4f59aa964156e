/*
 * When the temporary homestead option is on, a tap on an allowed portal piece inside a Dverger
 * faction area opens the portal tag input for a player without normal access there. A held
 * interaction, or any failed condition, falls back to the vanilla Interact.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
internal static class TeleportWorldInteractPatch
{
    private const int PortalTagLimit = 10;

    [HarmonyPrefix]
    private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, ref bool __result)
    {
        if (hold || !HexDvergrAlliesConfiguration.AllowTemporaryHomestead.Value)
        {
            return true;
        }

        Vector3 position = __instance.transform.position;
        // If access is already granted, the vanilla interaction handles it.
        if (PrivateArea.CheckAccess(position, 0f, false, false))
        {
            return true;
        }

        if (!PrivateArea.InsideFactionArea(position, Character.Faction.Dverger))
        {
            return true;
        }

        string prefabName = Utils.GetPrefabName(__instance.gameObject);
        if (!PrefabHelper.AllowedHomesteadPieces.Contains(prefabName))
        {
            return true;
        }

        if (!TextInput.instance)
        {
            return true;
        }

        // The portal is the receiver of the entered text, which is limited to 10 characters.
        TextInput.instance.RequestText(__instance, "$piece_portal_tag", PortalTagLimit);
        __result = true;

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
        {
            HexLog.LogInfo($"[Dvergr Homestead] Portal interaction allowed: Portal={prefabName}, Position={position}");
        }

        // __result true reports the interaction as handled, while returning false skips the
        // vanilla method.
        return false;
    }
}
