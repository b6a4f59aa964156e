/*
 * Points hired Ashlands Dvergr at the nearest charred stone spawner within 20 units, replacing any
 * creature target. Update is called per MonsterAI. It skips characters that are not hired, whose
 * name does not start with DvergerAshlands, or whose network object this client does not own. The
 * scan is limited to once per second per AI through NextScanTimes. The search centres on the
 * sentry anchor when sentry mode is active and on the character otherwise; RemoveCharacter drops
 * the AI's timer entry.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

/// <summary>
/// Applies nearby charred spawner targeting to hired Ashlands Dvergr.
/// </summary>
internal static partial class DvergrCompanionSpawnerTargeting
{
    private const float DetectionRadius = 20.0f;
    private const float ScanInterval = 1.0f;

    /// <summary>
    /// These are reflection handles onto MonsterAI's private target fields, which are written
    /// directly at the end of Update.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget>
        StaticTargetField =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>(
                "m_targetStatic");

    private static readonly AccessTools.FieldRef<MonsterAI, Character>
        CombatTargetField =
            AccessTools.FieldRefAccess<MonsterAI, Character>(
                "m_targetCreature");

    private static readonly Dictionary<MonsterAI, float>
        NextScanTimes =
            new Dictionary<MonsterAI, float>();

    internal static void Update(MonsterAI monsterAI)
    {
        Character character = monsterAI.GetComponent<Character>();

        if (!character
            || !DvergrCompanionState.IsHired(character)
            || !character.name.StartsWith("DvergerAshlands"))
        {
            return;
        }

        ZNetView nview =
            character.GetComponent<ZNetView>();

        if (!nview
            || !nview.IsValid()
            || !nview.IsOwner())
        {
            return;
        }

        if (NextScanTimes.TryGetValue(
                monsterAI,
                out float nextScan)
            && Time.time < nextScan)
        {
            return;
        }

        // The next scan time is set before searching, so a scan that finds nothing still waits a
        // full interval before the next try.
        NextScanTimes[monsterAI] = Time.time + ScanInterval;

        Vector3 detectionCenter =
            DvergrCompanionSentryMode.IsActive(character)
                ? DvergrCompanionSentryMode.GetAnchor(character)
                : character.transform.position;

        StaticTarget nearestSpawner = null;
        float nearestDistanceSqr =
            DetectionRadius * DetectionRadius;

        foreach (SpawnArea spawner
                 in Object.FindObjectsByType<SpawnArea>(
                     FindObjectsSortMode.None))
        {
            if (!spawner.name.StartsWith("Spawner_CharredStone"))
            {
                continue;
            }

            Vector3 offset =
                spawner.transform.position
                - detectionCenter;

            // Height is ignored, so an offset of (3, 10, 4) counts as 5 units away and is within
            // range.
            offset.y = 0.0f;

            float distanceSqr = offset.sqrMagnitude;

            if (distanceSqr >= nearestDistanceSqr)
            {
                continue;
            }

            StaticTarget target =
                spawner.GetComponent<StaticTarget>();

            // A spawner without a StaticTarget gets one added. This happens for each closer
            // candidate met during the scan, not only the final nearest one.
            if (!target)
            {
                target = spawner.gameObject
                    .AddComponent<StaticTarget>();
            }

            nearestSpawner = target;
            nearestDistanceSqr = distanceSqr;
        }

        if (!nearestSpawner)
        {
            return;
        }

        // Clearing the creature target leaves the spawner as the AI's target. When no spawner is
        // in range, the method returns earlier and existing targets are untouched.
        CombatTargetField(monsterAI) = null;
        StaticTargetField(monsterAI) = nearestSpawner;
    }

    internal static void RemoveCharacter(MonsterAI monsterAI)
    {
        NextScanTimes.Remove(monsterAI);
    }
}
