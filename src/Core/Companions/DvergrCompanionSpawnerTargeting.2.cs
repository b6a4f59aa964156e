using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Points hired Ashlands companions at the nearest charred-stone spawner by writing MonsterAI's
    /// private target fields.
    /// </summary>
    internal static class DvergrCompanionSpawnerTargeting
    {
        private const float DetectionRadius = 20f;
        private const float ScanInterval = 1f;

        /// <summary>
        /// These strings must match MonsterAI's private field names. They are resolved when this
        /// class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTargetField =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

        private static readonly AccessTools.FieldRef<MonsterAI, Character> CombatTargetField =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        private static readonly Dictionary<MonsterAI, float> NextScanTimes =
            new Dictionary<MonsterAI, float>();

        /// <summary>
        /// Runs only on the network owner, and at most once per second per AI.
        /// </summary>
        internal static void Update(MonsterAI monsterAI)
        {
            Character character = monsterAI.GetComponent<Character>();
            if (!character ||
                !DvergrCompanionState.IsHired(character) ||
                !character.name.StartsWith("DvergerAshlands"))
            {
                return;
            }

            ZNetView netView = character.GetComponent<ZNetView>();
            if (!netView || !netView.IsValid() || !netView.IsOwner())
            {
                return;
            }

            if (NextScanTimes.TryGetValue(monsterAI, out float nextScanTime) &&
                Time.time < nextScanTime)
            {
                return;
            }

            NextScanTimes[monsterAI] = Time.time + ScanInterval;

            // Sentries measure from their anchor, so they only go after spawners near their post.
            Vector3 detectionOrigin = DvergrCompanionSentryMode.IsActive(character)
                ? DvergrCompanionSentryMode.GetAnchor(character)
                : character.transform.position;

            StaticTarget nearestTarget = null;
            // Only horizontal distance counts, and it must be strictly under 20 m (400 squared).
            float nearestDistanceSqr = DetectionRadius * DetectionRadius;

            foreach (SpawnArea spawnArea in Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
            {
                if (!spawnArea.name.StartsWith("Spawner_CharredStone"))
                {
                    continue;
                }

                Vector3 delta = spawnArea.transform.position - detectionOrigin;
                delta.y = 0f;

                float distanceSqr = delta.sqrMagnitude;
                if (distanceSqr >= nearestDistanceSqr)
                {
                    continue;
                }

                StaticTarget staticTarget = spawnArea.GetComponent<StaticTarget>();
                if (!staticTarget)
                {
                    // A spawner without a StaticTarget gets one added, and it stays on the
                    // spawner.
                    staticTarget = spawnArea.gameObject.AddComponent<StaticTarget>();
                }

                nearestTarget = staticTarget;
                nearestDistanceSqr = distanceSqr;
            }

            if (!nearestTarget)
            {
                return;
            }

            // The creature target is cleared so that the spawner is the only target set here.
            CombatTargetField(monsterAI) = null;
            StaticTargetField(monsterAI) = nearestTarget;
        }

        internal static void RemoveCharacter(MonsterAI monsterAI)
        {
            // Call this when the AI goes away; otherwise its entry stays in the map.
            NextScanTimes.Remove(monsterAI);
        }
    }
}
