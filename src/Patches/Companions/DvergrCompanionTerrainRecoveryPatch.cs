/*
 * Harmony postfix on MonsterAI.UpdateAI that teleports hired Dvergr companions back to the target
 * they follow. On each tick it first applies any pending recall stored in the ZDO. Then, on the
 * owning client only, it recovers a following companion that is neither a passenger nor in sentry
 * mode. Recovery happens at 30 or more units away, or at 12 or more units with no target and no
 * progress for 3 seconds.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class DvergrCompanionTerrainRecoveryPatch
    {
        /// <summary>
        /// Progress tracking for one companion. LastDistance is the distance at the previous check,
        /// and LastProgressTime is the last check that closed at least MinimumProgress.
        /// </summary>
        private sealed class RecoveryState
        {
            internal float NextCheckTime;

            internal float LastDistance;

            internal float LastProgressTime;

            internal GameObject? FollowTarget;
        }

        private const float CheckInterval = 0.5f;

        private const float RecoveryDistance = 12f;

        private const float ImmediateRecoveryDistance = 30f;

        private const float StuckDuration = 3f;

        private const float MinimumProgress = 1f;

        private const float RecoveryOffset = 2f;

        /// <summary>
        /// Keyed by AI instance. An entry is dropped whenever the companion stops qualifying, so
        /// tracking restarts from scratch the next time.
        /// </summary>
        private static readonly Dictionary<MonsterAI, RecoveryState> States = new Dictionary<MonsterAI, RecoveryState>();

        [HarmonyPostfix]

        private static void Postfix(MonsterAI __instance)
        {
            Character? character = __instance.GetComponent<Character>();

            if (character == null || !DvergrCompanionState.IsHired(character))
            {
                States.Remove(__instance);

                return;
            }

            // Runs before the passenger, sentry and ownership checks, so recalls also reach
            // passengers and sentries. The method checks ownership itself.
            ProcessPendingRecall(__instance, character);

            if (DvergrCompanionShipManager.IsPassenger(character))
            {
                States.Remove(__instance);

                return;
            }

            if (DvergrCompanionSentryMode.IsActive(character))
            {
                DvergrCompanionDungeonFollowManager.RemoveCharacter(character);

                States.Remove(__instance);

                return;
            }

            ZNetView? characterView = character.GetComponent<ZNetView>();

            if (characterView == null || !characterView.IsValid() || !characterView.IsOwner())
            {
                States.Remove(__instance);

                return;
            }

            GameObject? followTarget = __instance.GetFollowTarget();

            if (followTarget == null)
            {
                States.Remove(__instance);

                return;
            }

            float currentDistance = Vector3.Distance(
                character.transform.position,
                followTarget.transform.position);

            // When the dungeon follow manager reports that it handled this tick, the rest is
            // skipped and any existing tracking state is kept.
            if (DvergrCompanionDungeonFollowManager.Update(__instance))
            {
                return;
            }

            if (currentDistance >= ImmediateRecoveryDistance)
            {
                Recover(character, followTarget, currentDistance, "Distance limit");

                States.Remove(__instance);

                return;
            }

            if (__instance.GetTargetCreature() != null || __instance.GetStaticTarget() != null)
            {
                States.Remove(__instance);

                return;
            }

            if (currentDistance < RecoveryDistance)
            {
                States.Remove(__instance);

                return;
            }

            // The first far, idle tick only records a baseline; the first progress check comes one
            // interval later.
            if (!States.TryGetValue(__instance, out RecoveryState? state))
            {
                state = new RecoveryState
                {
                    NextCheckTime = Time.time + CheckInterval,
                    LastDistance = currentDistance,
                    LastProgressTime = Time.time,
                    FollowTarget = followTarget
                };

                States.Add(__instance, state);

                return;
            }

            if (state.FollowTarget != followTarget)
            {
                States.Remove(__instance);

                return;
            }

            if (Time.time < state.NextCheckTime)
            {
                return;
            }

            state.NextCheckTime = Time.time + CheckInterval;

            // Progress is measured between consecutive checks. Going from 20 to 19.5 units closes
            // only 0.5, so it does not count, and a companion closing that slowly for 3 seconds is
            // recovered even though it is moving.
            if (state.LastDistance - currentDistance >= MinimumProgress)
            {
                state.LastProgressTime = Time.time;
            }

            state.LastDistance = currentDistance;

            // With checks every 0.5 s and no progress since the baseline, the check 3 s after the
            // baseline is the first to recover.
            if (Time.time - state.LastProgressTime < StuckDuration)
            {
                return;
            }

            Recover(character, followTarget, currentDistance, "No progress");

            States.Remove(__instance);
        }

        private static void Recover(
            Character character,
            GameObject followTarget,
            float distance,
            string reason)
        {
            // Places the companion 2 units along the target's right axis, beside the target and
            // not at its exact position.
            Vector3 recoveryPosition =
                followTarget.transform.position +
                followTarget.transform.right * RecoveryOffset;

            HexLog.LogInfo(
                $"[Dvergr Terrain Recovery] Dvergr={character.name}, " +
                $"Reason={reason}, Distance={distance:F1}, " +
                $"From={character.transform.position}, To={recoveryPosition}");

            character.transform.position = recoveryPosition;
        }

        private static void ProcessPendingRecall(MonsterAI monsterAI, Character character)
        {
            ZNetView? characterView = character.GetComponent<ZNetView>();

            if (!characterView || !characterView.IsValid() || !characterView.IsOwner())
            {
                return;
            }

            ZDO zdo = characterView.GetZDO();

            // The flag is cleared after the move, so each pending recall is applied once.
            if (!zdo.GetBool("HexDvergr_PendingModeTeleport"))
            {
                return;
            }

            // Falls back to the current position when no recall position is stored, which leaves
            // the companion where it is.
            Vector3 recallPosition = zdo.GetVec3(
                "HexDvergr_RecallPosition",
                character.transform.position);

            Rigidbody rigidbody = character.GetComponent<Rigidbody>();

            // Velocities are zeroed and the rigidbody is moved too, so leftover motion does not
            // carry the companion away from the recall point.
            if (rigidbody)
            {
                rigidbody.linearVelocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
                rigidbody.position = recallPosition;
            }

            character.transform.position = recallPosition;

            zdo.SetPosition(recallPosition);
            zdo.Set("HexDvergr_PendingModeTeleport", false);

            monsterAI.ResetPatrolPoint();
        }
    }
}
