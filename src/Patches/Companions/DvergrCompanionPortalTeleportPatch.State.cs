/*
 * Keeps state per player for taking companions through a portal: where the player left from, and
 * the ZDOID and starting position of each companion.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions;

internal static partial class DvergrCompanionPortalTeleportPatch
{
    private const float CompanionRange = 30f;
    private const float ArrivalOffset = 2f;
    private const float MinimumTravelDistance = 30f;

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

    /// <summary>
    /// Records whether the player was already teleporting before the original UpdateTeleport runs.
    /// Harmony keeps __state so a postfix in this class can read it.
    /// </summary>
    [HarmonyPatch(
        typeof(Player),
        "UpdateTeleport")]
    [HarmonyPrefix]
    private static void UpdateTeleportPrefix(
        Player __instance,
        out bool __state)
    {
        __state = __instance.IsTeleporting();
    }
}
