/*
 * Keeps hired Dvergr companions within a horizontal radius of a leash origin while they fight or
 * stand sentry. The origin is the follow target in normal mode, with a radius of 15, and the
 * sentry anchor in sentry mode, with a radius of 20. MoveTowardsPrefix removes the outward part of
 * any requested movement once the companion is within half a unit of the edge. UpdateAIPostfix
 * runs after each AI update and steps the companion back toward the origin once it is past the
 * radius. Both act only on this client's owned hired companions, and only when the companion has a
 * target or sentry mode is on.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HexDvergrAllies.Patches;

[HarmonyPatch]
internal static class BaseAICompanionCombatLeashPatch
{
    private const float CompanionLeashDistance = 15f;
    private const float SentryLeashDistance = 20f;
    /// <summary>
    /// The prefix starts blocking 0.5 inside the radius, so with the 15 unit leash it acts from
    /// 14.5, while the postfix only pulls back beyond 15.
    /// </summary>
    private const float BoundaryBuffer = 0.5f;
    private const float LogInterval = 2f;
    /// <summary>
    /// Per-companion time before which another blocked-movement log is suppressed; ShouldLog writes
    /// the next allowed time.
    /// </summary>
    private static readonly Dictionary<MonsterAI, float> NextBlockedLogTimes = new();

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
    [HarmonyPrefix]
    private static void MoveTowardsPrefix(
        BaseAI __instance,
        ref Vector3 dir
    )
    {
        // A caller that is not a MonsterAI becomes null here, and TryGetCompanion rejects it.
        MonsterAI monsterAI = __instance as MonsterAI;
        if (!TryGetCompanion(
                monsterAI,
                out Character character,
                out Transform owner))
        {
            return;
        }

        bool sentryModeActive =
            DvergrCompanionSentryMode.IsActive(character);
        // Outside sentry mode the leash applies only while there is a creature or static target,
        // so ordinary following is left alone.
        if (!sentryModeActive
            && monsterAI.GetTargetCreature() == null
            && monsterAI.GetStaticTarget() == null)
        {
            return;
        }

        float leashDistance = sentryModeActive
            ? SentryLeashDistance
            : CompanionLeashDistance;
        Vector3 leashOrigin = sentryModeActive
            ? DvergrCompanionSentryMode.GetAnchor(character)
            : owner.position;

        Vector3 outward =
            character.transform.position
            - leashOrigin;
        // Height is dropped so only horizontal distance counts, and slopes or ledges do not
        // trigger the leash.
        outward.y = 0f;

        float ownerDistance = outward.magnitude;
        // Example: with leash 15, a companion 14 units away moves freely, while at 14.6 the
        // outward part of its movement is removed.
        if (ownerDistance < leashDistance - BoundaryBuffer)
        {
            return;
        }

        Vector3 outwardDirection = outward.normalized;
        Vector3 requestedDirection = dir;
        Vector3 movementDirection = new(
            dir.x,
            0f,
            dir.z
        );
        // Projecting the flattened direction onto the unit outward vector gives how much of the
        // requested movement points away from the origin.
        float outwardMovement = Vector3.Dot(
            movementDirection,
            outwardDirection
        );

        // Sideways or inward movement is kept unchanged.
        if (outwardMovement <= 0f)
        {
            return;
        }

        // Subtracting the projection leaves only the tangential part. For example, dir (1,0,1)
        // with outward (1,0,0) has outward movement 1 and becomes (0,0,1); the original vertical
        // component is kept.
        movementDirection -= outwardDirection * outwardMovement;
        dir = new Vector3(
            movementDirection.x,
            dir.y,
            movementDirection.z
        );

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value
            && ShouldLog(
                NextBlockedLogTimes,
                monsterAI
            ))
        {
            Character target =
                monsterAI.GetTargetCreature();
            // -1 marks in the log that there is no creature target.
            float targetDistance = target
                ? Vector3.Distance(
                    character.transform.position,
                    target.transform.position
                )
                : -1f;

            HexLog.LogInfo(
                "[Dvergr Companion] Combat leash movement blocked: "
                + $"Dvergr={character.name}, "
                + $"OwnerDistance={ownerDistance:F1}, "
                + $"LeashDistance={leashDistance:F1}, "
                + $"Target={GetTargetName(target)}, "
                + $"TargetDistance={targetDistance:F1}, "
                + $"OutwardMovement={outwardMovement:F2}, "
                + $"OriginalDirection={requestedDirection}, "
                + $"AdjustedDirection={dir}");
        }
    }

    [HarmonyPatch(
        typeof(MonsterAI),
        nameof(MonsterAI.UpdateAI))]
    [HarmonyPostfix]
    private static void UpdateAIPostfix(
        MonsterAI __instance
    )
    {
        if (!TryGetCompanion(
                __instance,
                out Character character,
                out Transform owner
            ))
        {
            return;
        }

        bool sentryModeActive =
            DvergrCompanionSentryMode.IsActive(character);
        if (!sentryModeActive
            && __instance.GetTargetCreature() == null
            && __instance.GetStaticTarget() == null)
        {
            return;
        }

        float leashDistance = sentryModeActive
            ? SentryLeashDistance
            : CompanionLeashDistance;
        Vector3 leashOrigin = sentryModeActive
            ? DvergrCompanionSentryMode.GetAnchor(character)
            : owner.position;

        Vector3 toOwner =
            leashOrigin
            - character.transform.position;
        toOwner.y = 0f;

        // This uses the full radius with no buffer. Inside it the prefix alone limits movement.
        if (toOwner.magnitude <= leashDistance)
        {
            return;
        }

        Vector3 direction = toOwner.normalized;
        // The direction points inward, so when this call passes through MoveTowardsPrefix its dot
        // product is negative and the direction is left as is.
        __instance.MoveTowards(
            direction,
            true
        );
    }

    /// <summary>
    /// Returns true and books the next slot two seconds ahead when no entry exists or that time has
    /// passed; otherwise it returns false and leaves the entry unchanged.
    /// </summary>
    private static bool ShouldLog(
        Dictionary<MonsterAI, float> nextLogTimes,
        MonsterAI monsterAI
    )
    {
        if (nextLogTimes.TryGetValue(
                monsterAI,
                out float nextTime
            )
            && Time.time < nextTime)
        {
            return false;
        }

        nextLogTimes[monsterAI] =
            Time.time + LogInterval;

        return true;
    }

    private static string GetTargetName(
        Character target
    )
    {
        return target
            ? target.name
            : "None";
    }

    /// <summary>
    /// Succeeds only for a hired companion whose ZNetView is valid and owned by this client, so
    /// only one peer moves it.
    /// </summary>
    private static bool TryGetCompanion(
        MonsterAI monsterAI,
        out Character character,
        out Transform owner
    )
    {
        character = null;
        owner = null;

        if (!monsterAI)
        {
            return false;
        }

        character =
            monsterAI.GetComponent<Character>();

        if (!character
            || !DvergrCompanionState.IsHired(character))
        {
            return false;
        }

        ZNetView znetView =
            character.GetComponent<ZNetView>();

        if (!znetView
            || !znetView.IsValid()
            || !znetView.IsOwner())
        {
            return false;
        }

        // In sentry mode owner is the companion's own transform and is not used as the leash
        // origin. Otherwise it is the follow target, and a companion with none fails.
        if (DvergrCompanionSentryMode.IsActive(character))
        {
            owner = character.transform;
            return true;
        }

        GameObject followTarget =
            monsterAI.GetFollowTarget();

        if (!followTarget)
        {
            return false;
        }

        owner = followTarget.transform;

        return true;
    }
}
