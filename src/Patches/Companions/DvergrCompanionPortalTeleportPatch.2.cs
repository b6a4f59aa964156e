using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions;

/// <summary>
/// Patches Player.TeleportTo and UpdateTeleport. It records the local player's hired companions
/// when a teleport starts and moves them to the arrival point once it ends.
/// </summary>
[HarmonyPatch]
internal static class DvergrCompanionPortalTeleportPatch
{
    private const float CompanionRange = 30f;
    private const float ArrivalOffset = 2f;
    private const float MinimumTravelDistance = 30f;

    /// <summary>
    /// Keyed by player. An entry lives from a successful TeleportTo until the UpdateTeleport call
    /// that sees teleporting stop. A second TeleportTo before then replaces it.
    /// </summary>
    private static readonly Dictionary<Player, TeleportState> States =
        new Dictionary<Player, TeleportState>();

    private sealed class CompanionState
    {
        internal ZDOID ZdoId;
        internal Vector3 SourcePosition;
    }

    private sealed class TeleportState
    {
        internal Vector3 DeparturePosition;

        internal readonly List<CompanionState> Companions =
            new List<CompanionState>();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    [HarmonyPostfix]
    private static void TeleportToPostfix(Player __instance, bool __result)
    {
        // Only successful teleports of the local player are tracked. Companions of other players
        // are never captured here.
        if (!__result || __instance != Player.m_localPlayer)
        {
            return;
        }

        TeleportState state =
            new TeleportState
            {
                DeparturePosition =
                    __instance.transform.position
            };

        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character ||
                !DvergrCompanionState.IsHired(character))
            {
                continue;
            }

            ZNetView netView = character.GetComponent<ZNetView>();
            if (!netView || !netView.IsValid())
            {
                continue;
            }

            ZDO zdo = netView.GetZDO();
            // A companion hired by a different player is skipped, even when in range.
            if (zdo.GetLong(
                    "HexDvergr_HiredBy",
                    0L) !=
                __instance.GetPlayerID())
            {
                continue;
            }

            Vector3 sourcePosition =
                character.transform.position;

            // Only companions within 30 units of the departure point follow. Those further away
            // stay behind.
            if (Vector3.Distance(
                sourcePosition,
                state.DeparturePosition) >
                CompanionRange)
            {
                continue;
            }

            // The ZDOID is stored rather than the object, so the companion can still be found, or
            // relocated through the server, if its object is unloaded by arrival time.
            state.Companions.Add(
                new CompanionState
                {
                    ZdoId = zdo.m_uid,
                    SourcePosition =
                        sourcePosition
                });

            Plugin.Log.LogInfo(
                $"[Dvergr Portal] Captured: " +
                $"Dvergr={character.name}, " +
                $"ZDO={zdo.m_uid}, " +
                $"Source={sourcePosition}, " +
                $"NetworkOwner=" +
                $"{netView.IsOwner()}");
        }

        States[__instance] = state;

        Plugin.Log.LogInfo(
            $"[Dvergr Portal] Teleport started: " +
            $"Companions=" +
            $"{state.Companions.Count}, " +
            $"From={state.DeparturePosition}");
    }

    [HarmonyPatch(
        typeof(Player),
        "UpdateTeleport")]
    [HarmonyPrefix]
    private static void UpdateTeleportPrefix(
        Player __instance,
        out bool __state)
    {
        // Captures whether a teleport was in progress before this update, so the postfix can
        // detect the tick where it ends.
        __state = __instance.IsTeleporting();
    }

    [HarmonyPatch(
        typeof(Player),
        "UpdateTeleport")]
    [HarmonyPostfix]
    private static void UpdateTeleportPostfix(
        Player __instance,
        bool __state)
    {
        // Acts only on the change from teleporting to not teleporting.
        if (!__state || __instance.IsTeleporting())
        {
            return;
        }

        if (!States.TryGetValue(
            __instance,
            out TeleportState state))
        {
            return;
        }

        // Removed before any other check, so a captured state is used at most once, even when the
        // move is skipped.
        States.Remove(__instance);

        Vector3 destination =
            __instance.transform.position;

        // If the player ends up within 30 units of the start, companions are left where they are.
        if (Vector3.Distance(
            state.DeparturePosition,
            destination) <
            MinimumTravelDistance)
        {
            Plugin.Log.LogInfo(
                "[Dvergr Portal] Teleport completed " +
                "without significant movement. " +
                "Skipping companions.");
            return;
        }

        foreach (CompanionState companion in state.Companions)
        {
            GameObject companionObject =
                ZNetScene.instance.FindInstance(
                    companion.ZdoId);

            // There is no local object for this ZDO, so the move goes through the relocation
            // manager with the recorded source position.
            if (!companionObject)
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Portal] Companion unloaded. " +
                    $"Requesting server relocation: " +
                    $"ZDO={companion.ZdoId}");

                DvergrCompanionPortalRelocationManager
                    .RequestRelocation(
                        __instance,
                        companion.ZdoId,
                        companion.SourcePosition);

                continue;
            }

            ZNetView netView =
                companionObject.GetComponent<ZNetView>();

            Character character =
                companionObject.GetComponent<Character>();

            // Only the owning client writes the position here. In every other case relocation is
            // requested instead.
            if (!netView ||
                !netView.IsValid() ||
                !netView.IsOwner() ||
                !character ||
                !DvergrCompanionState.IsHired(character))
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Portal] Companion not " +
                    $"locally owned. Requesting server " +
                    $"relocation: ZDO=" +
                    $"{companion.ZdoId}");

                DvergrCompanionPortalRelocationManager
                    .RequestRelocation(
                        __instance,
                        companion.ZdoId,
                        companion.SourcePosition);

                continue;
            }

            ZDO zdo = netView.GetZDO();

            // The hire is checked again because it can change between capture and arrival.
            if (zdo.GetLong(
                    "HexDvergr_HiredBy",
                    0L) !=
                __instance.GetPlayerID())
            {
                continue;
            }

            // Placed 2 units to the player's right so the companion does not land on the player.
            Vector3 companionDestination =
                destination + __instance.transform.right *
                ArrivalOffset;

            // Forced to Follow so a companion captured in another mode keeps following after
            // arrival.
            zdo.Set(
                "HexDvergr_Mode",
                (int)DvergrCompanionMode.Follow);

            character.transform.position =
                companionDestination;
            // Both the transform and the ZDO are set so the local object and the synced position
            // agree.
            zdo.SetPosition(companionDestination);

            Plugin.Log.LogInfo(
                $"[Dvergr Portal] Companion relocated locally: " +
                $"ZDO={companion.ZdoId}, " +
                $"Destination={companionDestination}");
        }
    }
}
