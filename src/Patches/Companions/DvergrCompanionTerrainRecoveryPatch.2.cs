using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions;

/// <summary>
/// A hired companion is teleported beside its follow target in two cases. It is pulled back at 30
/// or more units away. At 12 or more units it is pulled back once it has gone 3 seconds without
/// closing in.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class DvergrCompanionTerrainRecoveryPatch
{
    private const float CheckInterval = 0.5f;
    private const float RecoveryDistance = 12f;
    private const float ImmediateRecoveryDistance = 30f;
    private const float StuckDuration = 3f;
    private const float MinimumProgress = 1f;
    private const float RecoveryOffset = 2f;

    private sealed class RecoveryState
    {
        internal float NextCheckTime;
        internal float LastDistance;
        internal float LastProgressTime;
        internal GameObject FollowTarget;
    }

    /// <summary>
    /// One entry per watched companion. Each early exit removes it, so the stuck timer restarts
    /// from zero next time.
    /// </summary>
    private static readonly Dictionary<MonsterAI, RecoveryState> States = new Dictionary<MonsterAI, RecoveryState>();

    [HarmonyPostfix]
    private static void Postfix(MonsterAI __instance)
    {
        Character character = __instance.GetComponent<Character>();

        if (character == null || !DvergrCompanionState.IsHired(character))
        {
            States.Remove(__instance);
            return;
        }

        // Runs before the passenger and sentry checks, so a pending recall is applied in every
        // mode.
        ProcessPendingRecall(__instance, character);

        if (DvergrCompanionShipManager.IsPassenger(character))
        {
            States.Remove(__instance);
            return;
        }

        if (DvergrCompanionSentryMode.IsActive(character))
        {
            States.Remove(__instance);
            return;
        }

        ZNetView netView = character.GetComponent<ZNetView>();

        if (netView == null || !netView.IsValid() || !netView.IsOwner())
        {
            States.Remove(__instance);
            return;
        }

        GameObject followTarget = __instance.GetFollowTarget();

        if (followTarget == null)
        {
            States.Remove(__instance);
            return;
        }

        float distance =
            Vector3.Distance(
                character.transform.position,
                followTarget.transform.position);

        // Checked before the target checks, so a companion 30 or more units away is pulled back
        // even while fighting.
        if (distance >= ImmediateRecoveryDistance)
        {
            Recover(
                character,
                followTarget,
                distance,
                "Distance limit");
            States.Remove(__instance);
            return;
        }

        if (__instance.GetTargetCreature() != null ||
            __instance.GetStaticTarget() != null)
        {
            States.Remove(__instance);
            return;
        }

        if (distance < RecoveryDistance)
        {
            States.Remove(__instance);
            return;
        }

        if (!States.TryGetValue(
            __instance,
            out RecoveryState state))
        {
            // The first tick beyond 12 units only starts tracking. Nothing is judged until the
            // next check.
            state = new RecoveryState
            {
                NextCheckTime = Time.time + CheckInterval,
                LastDistance = distance,
                LastProgressTime = Time.time,
                FollowTarget = followTarget
            };

            States.Add(__instance, state);
            return;
        }

        // A new follow target drops the tracking. The next tick starts it fresh.
        if (state.FollowTarget != followTarget)
        {
            States.Remove(__instance);
            return;
        }

        if (Time.time < state.NextCheckTime)
        {
            return;
        }

        state.NextCheckTime =
            Time.time + CheckInterval;

        // Progress means closing by at least 1 unit since the previous check, taken 0.5 s earlier,
        // so at least 2 units per second. For example, 20.0 to 18.8 counts, but 20.0 to 19.5 does
        // not. Three seconds of such checks trigger recovery.
        if (state.LastDistance - distance >=
            MinimumProgress)
        {
            state.LastProgressTime = Time.time;
        }

        state.LastDistance = distance;

        if (Time.time - state.LastProgressTime <
            StuckDuration)
        {
            return;
        }

        Recover(
            character,
            followTarget,
            distance,
            "No progress");
        States.Remove(__instance);
    }

    private static void Recover(
        Character character,
        GameObject followTarget,
        float distance,
        string reason)
    {
        // Back near the follow target, but to the side
        // so the companion does not stack on top of it
        Vector3 destination =
            followTarget.transform.position +
            followTarget.transform.right * RecoveryOffset;

        Plugin.Log.LogInfo(
            $"[Dvergr Terrain Recovery] " +
            $"Dvergr={character.name}, " +
            $"Reason={reason}, " +
            $"Distance={distance:F1}, " +
            $"From={character.transform.position}, " +
            $"To={destination}");

        character.transform.position = destination;
    }

    /// <summary>
    /// Applies a recall flagged on the ZDO, and only on the owning client. The flag is cleared
    /// afterwards so the recall runs once.
    /// </summary>
    private static void ProcessPendingRecall(
        MonsterAI monsterAI,
        Character character)
    {
        ZNetView netView =
            character.GetComponent<ZNetView>();

        if (!netView ||
            !netView.IsValid() ||
            !netView.IsOwner())
        {
            return;
        }

        ZDO zdo = netView.GetZDO();

        if (!zdo.GetBool(
                "HexDvergr_PendingModeTeleport",
                false))
        {
            return;
        }

        // With no stored recall position, the companion stays in place and only the flag is
        // cleared.
        Vector3 destination =
            zdo.GetVec3(
                "HexDvergr_RecallPosition",
                character.transform.position);

        Rigidbody rigidbody =
            character.GetComponent<Rigidbody>();

        if (rigidbody)
        {
            // Zeroed so leftover momentum does not carry the companion away from the recall point.
            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
            rigidbody.position = destination;
        }

        character.transform.position = destination;
        zdo.SetPosition(destination);
        zdo.Set(
            "HexDvergr_PendingModeTeleport",
            false);

        // Called after the move, so the reset sees the new position.
        monsterAI.ResetPatrolPoint();
    }
}
