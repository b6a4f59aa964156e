/*
 * Scales hired Dvergr companions' stats on each AI update and puts them back once they stop being
 * hired. UpdateBehavior drives the flow. CaptureState first records the character's unmodified
 * speeds, attack and circling intervals and max health in a per-character entry in
 * CompanionStates, then the Apply methods rewrite the live fields from those originals using
 * configured multipliers. ResetBehavior writes the originals back and drops the entry. Max health
 * and auto-healing run only on the network owner, and the original max health is also kept in the
 * character's ZDO so it outlives the in-memory cache. UpdateAttackAnimation separately speeds up
 * the animator while an attack is playing.
 */
using HexDvergrAllies.Core.Features.Progression;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionBehaviorManager
    {
        /// <summary>
        /// Snapshot of a companion's values before any change, plus the multipliers last written;
        /// the Applied fields start at 1, so on a fresh capture a multiplier of 1 needs no write.
        /// </summary>
        private sealed class CompanionBehaviorState
        {
            internal float OriginalSpeed;
            internal float OriginalWalkSpeed;
            internal float OriginalRunSpeed;
            internal float OriginalMinAttackInterval;
            internal float OriginalCircleTargetInterval;
            internal float OriginalMaxHealth;
            internal float OriginalAnimationSpeed;
            /// <summary>
            /// Compared against Time.time; it starts at 0, so the first auto-heal can happen at
            /// once.
            /// </summary>
            internal float NextAutoHealTime;
            /// <summary>
            /// Set once by UpdateAttackAnimation so OriginalAnimationSpeed is read before this code
            /// ever changes the animator speed.
            /// </summary>
            internal bool AnimationSpeedCaptured;
            internal float AppliedMovementMultiplier = 1f;
            internal float AppliedAttackSpeedMultiplier = 1f;
            internal float AppliedAnimationMultiplier = 1f;
        }

        /// <summary>
        /// An entry lives from CaptureState until ResetBehavior, and its presence is how the other
        /// methods know a character is being managed.
        /// </summary>
        private static readonly Dictionary<Character, CompanionBehaviorState>
            CompanionStates = new Dictionary<Character, CompanionBehaviorState>();

        /// <summary>
        /// Direct read/write access to a private MonsterAI field; ResetBehavior and
        /// ApplyCombatCircling zero it after changing intervals.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, float>
            PauseTimerField = AccessTools.FieldRefAccess<MonsterAI, float>("m_pauseTimer");

        private static readonly AccessTools.FieldRef<
                Character,
                UnityEngine.Animator>
            AnimatorField = AccessTools
                .FieldRefAccess<Character, UnityEngine.Animator>("m_animator");

        /// <summary>
        /// Reads MonsterAI's current combat target; UpdateCombatLeash only acts while it is
        /// non-null.
        /// </summary>
        private static readonly AccessTools.FieldRef<
                MonsterAI,
                Character>
            CombatTargetField = AccessTools
                .FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        private const string OriginalMaxHealthKey =
            "HexDvergr_OriginalMaxHealth";

        /// <summary>
        /// Flag stored beside the value, because GetFloat alone cannot tell a stored value from its
        /// default.
        /// </summary>
        private const string OriginalMaxHealthSavedKey =
            "HexDvergr_OriginalMaxHealthSaved";

        private const HitData.HitType AshlandsFireHitType =
            (HitData.HitType)21;

        private const HitData.HitType AshlandsOceanHitType =
            (HitData.HitType)22;

        /// <summary>
        /// Replaces MonsterAI's target scan interval: a missing or destroyed Character (Unity's
        /// bool conversion) or a non-hired one keeps the vanilla value, and hired companions use
        /// the configured interval.
        /// </summary>
        internal static float GetTargetScanInterval(
            float vanillaInterval,
            MonsterAI monsterAI)
        {
            Character character = monsterAI
                .GetComponent<Character>();

            if (!character || !DvergrCompanionState.IsHired(character))
                return vanillaInterval;

            return HexDvergrAlliesConfiguration
                .CompanionTargetScanInterval
                .Value;
        }

        /// <summary>
        /// Records from the live fields, so it must run before any Apply method changes them;
        /// UpdateBehavior calls it first on every tick and the ContainsKey check makes repeat calls
        /// no-ops.
        /// </summary>
        internal static void CaptureState(
            Character character,
            MonsterAI monsterAI)
        {
            if (CompanionStates.ContainsKey(character))
            {
                return;
            }

            CompanionBehaviorState state = new CompanionBehaviorState
            {
                OriginalSpeed = character.m_speed,
                OriginalWalkSpeed = character.m_walkSpeed,
                OriginalRunSpeed = character.m_runSpeed,
                OriginalMinAttackInterval = monsterAI.m_minAttackInterval,
                OriginalCircleTargetInterval =
                    monsterAI.m_circleTargetInterval,
                OriginalMaxHealth = character.GetMaxHealth()
            };

            CompanionStates.Add(character, state);

            ZNetView nview = character
                .GetComponent<ZNetView>();

            // Only the owner writes, and only while the flag is unset, so the first recorded max
            // health is kept even if a later capture reads an already scaled value;
            // GetOriginalMaxHealth prefers this stored value.
            if (nview != null &&
                nview.IsValid() &&
                nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();

                if (!zdo.GetBool(
                    OriginalMaxHealthSavedKey,
                    false))
                {
                    zdo.Set(
                        OriginalMaxHealthKey,
                        state.OriginalMaxHealth);

                    zdo.Set(
                        OriginalMaxHealthSavedKey,
                        true);
                }
            }

            HexLog.LogInfo(
                "[Dvergr Companion] Original stats cached: " +
                $"Dvergr={character.name}, " +
                $"Speed={state.OriginalSpeed}, " +
                $"WalkSpeed={state.OriginalWalkSpeed}, " +
                $"RunSpeed={state.OriginalRunSpeed}, " +
                $"AttackInterval={state.OriginalMinAttackInterval}, " +
                $"MaxHealth={state.OriginalMaxHealth}");
        }

        /// <summary>
        /// Acts only for a hired companion on the owner that has both a follow target and a combat
        /// target; beyond CompanionCombatLeashDistance it writes a debug log when enabled and
        /// changes nothing else.
        /// </summary>
        internal static void UpdateCombatLeash(MonsterAI monsterAI)
        {
            if (monsterAI == null)
                return;

            Character companion = monsterAI.GetComponent<Character>();

            if (companion == null)
                return;

            if (!DvergrCompanionState.IsHired(companion))
                return;

            ZNetView nview = companion.GetComponent<ZNetView>();

            if (nview == null)
                return;

            if (!nview.IsValid())
                return;

            if (!nview.IsOwner())
                return;

            GameObject followTarget = monsterAI.GetFollowTarget();

            if (followTarget == null)
                return;

            Character target = CombatTargetField.Invoke(monsterAI);

            if (target == null)
                return;

            // The distance is measured between the companion and its follow target, not its combat
            // target.
            float followDistance = Vector3.Distance(
                followTarget.transform.position,
               companion.transform.position);

            if (followDistance <= CompanionCombatLeashDistance)
                return;

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo(
                    "[Dvergr Companion] Combat leash exceeded: " +
                    $"Dvergr={companion.name}, " +
                    $"Target={target.name}, " +
                    $"CompanionDistanceFromOwner={followDistance:F1}, " +
                    $"LeashDistance={CompanionCombatLeashDistance:F1}");
            }
        }

        internal static void UpdateBehavior(MonsterAI monsterAI)
        {
            if (monsterAI == null)
            {
                return;
            }

            Character character = monsterAI
                .GetComponent<Character>();

            if (character == null)
            {
                return;
            }

            // Runs for every character with a MonsterAI, before the hire check.
            Features.Progression
                .DvergrStarterBalanceService.Update(character);

            if (!DvergrCompanionState.IsHired(character))
            {
                // The reset happens once after a hire ends, because ResetBehavior removes the
                // entry this check looks for.
                if (CompanionStates.ContainsKey(character))
                {
                    ResetBehavior(character, monsterAI);
                }

                return;
            }

            CaptureState(character, monsterAI);

            CompanionBehaviorState state =
                CompanionStates[character];

            // Movement, attack and circling fields are set on every client, since each client runs
            // its own copy of these components.
            ApplyMovementSpeed(character, state);
            ApplyAttackSpeed(monsterAI, state);
            ApplyCombatCircling(monsterAI, state);

            ZNetView nview = character
                .GetComponent<ZNetView>();

            // Health changes are synced character state, so only the owner writes them.
            if (nview != null &&
                nview.IsValid() &&
                nview.IsOwner())
            {
                ApplyMaximumHealth(character, state);
                ApplyAutoHealing(character, state);
            }
        }

        /// <summary>
        /// Only characters already in CompanionStates are handled, so this depends on
        /// UpdateBehavior having captured them.
        /// </summary>
        internal static void UpdateAttackAnimation(
            Humanoid humanoid)
        {
            if (humanoid == null)
            {
                return;
            }

            Character character = humanoid;

            if (!CompanionStates.TryGetValue(
                    character,
                    out CompanionBehaviorState state))
            {
                return;
            }

            ZNetView nview = character
                .GetComponent<ZNetView>();

            if (nview == null ||
                !nview.IsValid() ||
                !nview.IsOwner())
            {
                return;
            }

            UnityEngine.Animator animator = AnimatorField.Invoke(character);

            // A tracked character that is no longer hired gets its animation speed restored
            // instead of scaled.
            if (!DvergrCompanionState.IsHired(character))
            {
                RestoreAttackAnimation(character, state);
                return;
            }

            var syncAnimation = character
                .GetComponent<ZSyncAnimation>();

            if (syncAnimation == null || animator == null)
            {
                return;
            }

            if (!state.AnimationSpeedCaptured)
            {
                state.OriginalAnimationSpeed = animator.speed;
                state.AnimationSpeedCaptured = true;

                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo(
                        "[Dvergr Companion] Animation initialized: " +
                        $"Dvergr={character.name}, " +
                        $"OriginalSpeed={state.OriginalAnimationSpeed:F2}");
                }
            }

            float multiplier =
                HexDvergrAlliesConfiguration
                    .CompanionAttackSpeedMultiplier
                    .Value;

            // A zero or negative configured multiplier is treated as 1, which leaves the animation
            // unscaled.
            if (multiplier <= 0f)
                multiplier = 1f;

            bool inAttack =
                humanoid.InAttack();

            // With an original speed of 1.0 and a multiplier of 1.5, the target is 1.5 during an
            // attack and 1.0 otherwise.
            float targetMultiplier =
                inAttack ? multiplier : 1f;

            // Because of this check, SetSpeed is called only when the attack state flips, not
            // every frame.
            if (Mathf.Approximately(
                    state.AppliedAnimationMultiplier,
                    targetMultiplier))
            {
                return;
            }

            float previousSpeed = animator.speed;

            float targetSpeed =
                state.OriginalAnimationSpeed *
                targetMultiplier;

            syncAnimation.SetSpeed(targetSpeed);

            state.AppliedAnimationMultiplier =
                targetMultiplier;

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo(
                    "[Dvergr Companion] " +
                    "Animation speed changed: " +
                    $"Dvergr={character.name}, " +
                    $"InAttack={inAttack}, " +
                    $"Multiplier={targetMultiplier:F2}, " +
                    $"OriginalSpeed={state.OriginalAnimationSpeed:F2}, " +
                    $"PreviousSpeed={previousSpeed:F2}, " +
                    $"TargetSpeed={targetSpeed:F2}, " +
                    $"ActualSpeed={animator.speed:F2}");
            }
        }

        /// <summary>
        /// Safe to call when no entry exists: the field restore is skipped, and the ZDO max-health
        /// restore still runs for the owner.
        /// </summary>
        internal static void ResetBehavior(
            Character character,
            MonsterAI monsterAI)
        {
            if (CompanionStates.TryGetValue(
                    character,
                    out CompanionBehaviorState state))
            {
                RestoreAttackAnimation(character, state);

                character.m_speed =
                    state.OriginalSpeed;

                character.m_walkSpeed =
                    state.OriginalWalkSpeed;

                character.m_runSpeed =
                    state.OriginalRunSpeed;

                if (monsterAI != null)
                {
                    monsterAI.m_minAttackInterval =
                        state.OriginalMinAttackInterval;

                    monsterAI.m_circleTargetInterval =
                        state.OriginalCircleTargetInterval;

                    // Cleared along with the restored intervals, as ApplyCombatCircling does when
                    // it changes the interval.
                    PauseTimerField.Invoke(monsterAI) = 0f;
                }

                CompanionStates.Remove(character);
            }

            ZNetView nview = character
                .GetComponent<ZNetView>();

            if (nview == null ||
                !nview.IsValid() ||
                !nview.IsOwner())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();

            if (!zdo.GetBool(
                    OriginalMaxHealthSavedKey,
                    false))
            {
                return;
            }

            // Falls back to the current max health, so a missing value leaves health unchanged.
            float originalMaxHealth = zdo.GetFloat(
                OriginalMaxHealthKey,
                character.GetMaxHealth());

            SetMaximumHealthPreservingPercentage(
                character,
                originalMaxHealth);

            // Clearing the flag lets the next hire store a fresh original through CaptureState.
            zdo.Set(
                OriginalMaxHealthSavedKey,
                false);

            HexLog.LogInfo(
                "[Dvergr Companion] Original stats restored: " +
                $"Dvergr={character.name}, " +
                $"MaxHealth={originalMaxHealth}");
        }

        /// <summary>
        /// Returns true only for a hired character whose object name starts with the given prefix
        /// and only for the two listed hit types; every other case takes damage normally.
        /// </summary>
        internal static bool IsImmuneToDamage(
            Character character,
            HitData hit)
        {
            if (!DvergrCompanionState.IsHired(character))
            {
                return false;
            }

            if (!character.name.StartsWith(
                    "DvergerAshlands"))
            {
                return false;
            }

            return hit.m_hitType ==
                   AshlandsFireHitType ||
                   hit.m_hitType ==
                   AshlandsOceanHitType;
        }

        /// <summary>
        /// Recomputes all three speeds from the originals rather than the current values, so
        /// repeated changes never compound; for example a run speed of 7 at a multiplier of 1.2
        /// gives 8.4. The exact-equality check skips work while the config is unchanged.
        /// </summary>
        private static void ApplyMovementSpeed(
            Character character,
            CompanionBehaviorState state)
        {
            float multiplier =
                HexDvergrAlliesConfiguration
                    .CompanionMovementSpeedMultiplier
                    .Value;

            if (state.AppliedMovementMultiplier == multiplier)
            {
                return;
            }

            character.m_speed =
                state.OriginalSpeed * multiplier;

            character.m_walkSpeed =
                state.OriginalWalkSpeed * multiplier;

            character.m_runSpeed =
                state.OriginalRunSpeed * multiplier;

            state.AppliedMovementMultiplier = multiplier;

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo(
                    "[Dvergr Companion] " +
                    "Movement speed applied: " +
                    $"Dvergr={character.name}, " +
                    $"Multiplier={multiplier:F2}, " +
                    $"OriginalSpeed={state.OriginalSpeed:F2}, " +
                    $"AppliedSpeed={character.m_speed:F2}, " +
                    $"OriginalWalkSpeed={state.OriginalWalkSpeed:F2}, " +
                    $"AppliedWalkSpeed={character.m_walkSpeed:F2}, " +
                    $"OriginalRunSpeed={state.OriginalRunSpeed:F2}, " +
                    $"AppliedRunSpeed={character.m_runSpeed:F2}");
            }
        }

        /// <summary>
        /// Target max health is the stored original times the configured multiplier times the
        /// progression multiplier read from the ZDO, for example 500 × 1.5 × 1.2 = 900. Characters
        /// for which IsStarter is true are left alone entirely.
        /// </summary>
        private static void ApplyMaximumHealth(
            Character character,
            CompanionBehaviorState state)
        {
            float multiplier =
                HexDvergrAlliesConfiguration
                    .CompanionHealthMultiplier
                    .Value;

            if (Features.Progression.DvergrStarterCharacterState.IsStarter(character)) return;
                // GetZDO is reached only from UpdateBehavior's owner branch, where the ZNetView
                // was already checked as valid.
                float targetMaxHealth =
      GetOriginalMaxHealth(character, state) * multiplier
      * Features.Progression.DvergrStarterProgressionService.HealthMultiplier(
          character.GetComponent<ZNetView>().GetZDO());

            if (Mathf.Approximately(
                    character.GetMaxHealth(),
                    targetMaxHealth))
            {
                return;
            }

            SetMaximumHealthPreservingPercentage(
                character,
                targetMaxHealth);
        }

        private static void ApplyCombatCircling(
            MonsterAI monsterAI,
            CompanionBehaviorState state)
        {
            // When enabled, the captured original interval is used; when disabled, the interval is
            // 0.
            float targetInterval =
                HexDvergrAlliesConfiguration
                    .CompanionEnableCombatCircling
                    .Value
                ? state.OriginalCircleTargetInterval
                : 0f;

            if (Mathf.Approximately(
                    monsterAI.m_circleTargetInterval,
                    targetInterval))
            {
                return;
            }

            monsterAI.m_circleTargetInterval =
                targetInterval;

            // The pause timer is zeroed only when the interval actually changes.
            PauseTimerField.Invoke(monsterAI) = 0f;
        }

        /// <summary>
        /// Returns -1 for an untracked character, 0 when a heal is ready, and otherwise the seconds
        /// left.
        /// </summary>
        internal static float GetAutoHealCooldownRemaining(
            Character character)
        {
            if (!CompanionStates.TryGetValue(
                    character,
                    out CompanionBehaviorState state))
            {
                return -1f;
            }

            return Mathf.Max(
                0f,
                state.NextAutoHealTime - Time.time);
        }

        /// <summary>
        /// Owner-only. For example, with max health 200, health 50 and a threshold of 0.3, the
        /// ratio is 0.25, so health is set to 200 and the next heal waits until Time.time plus the
        /// cooldown.
        /// </summary>
        private static void ApplyAutoHealing(
            Character character,
            CompanionBehaviorState state)
        {
            if (!HexDvergrAlliesConfiguration
                    .CompanionEnableAutoHealing
                    .Value)
            {
                return;
            }

            float maxHealth = character.GetMaxHealth();

            if (maxHealth <= 0f)
            {
                return;
            }

            float currentHealth = character.GetHealth();

            // Dead or zero-health companions are never revived by this path.
            if (currentHealth <= 0f)
            {
                return;
            }

            float threshold =
                HexDvergrAlliesConfiguration
                    .CompanionAutoHealThreshold
                    .Value;

            // Only a ratio strictly above the threshold skips the heal; a ratio equal to it heals.
            if ((currentHealth / maxHealth) > threshold)
            {
                return;
            }

            if (Time.time < state.NextAutoHealTime)
            {
                return;
            }

            // Restore health
            character.SetHealth(
                maxHealth);

            // Start cooldown
            float cooldown =
                HexDvergrAlliesConfiguration
                    .CompanionAutoHealCooldown
                    .Value;

            // The cooldown lives only in the in-memory state, so it starts over when the entry is
            // recreated.
            state.NextAutoHealTime =
                Time.time + cooldown;

            HexLog.LogInfo(
                "[Dvergr Companion] Auto-healed: " +
                $"Dvergr={character.name}, " +
                $"PreviousHealth={currentHealth:F1}, " +
                $"MaxHealth={maxHealth:F1}, " +
                $"Cooldown={cooldown:F1}s");
        }

        /// <summary>
        /// Prefers the ZDO copy, which survives the cache being rebuilt, and falls back to the
        /// value captured this session.
        /// </summary>
        private static float GetOriginalMaxHealth(
            Character character,
            CompanionBehaviorState state)
        {
            ZNetView nview =
                character.GetComponent<ZNetView>();

            if (nview != null && nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();

                if (zdo.GetBool(
                        OriginalMaxHealthSavedKey,
                        false))
                {
                    return zdo.GetFloat(
                        OriginalMaxHealthKey,
                        state.OriginalMaxHealth);
                }
            }

            return state.OriginalMaxHealth;
        }

        /// <summary>
        /// Keeps the same fraction of health: at 60 of 100, a new max of 150 gives 90. If the
        /// current max is 0 or less, the fraction is 1 and health is set to the new max.
        /// </summary>
        private static void SetMaximumHealthPreservingPercentage(
            Character character,
            float targetMaxHealth)
        {
            float currentMaxHealth =
                character.GetMaxHealth();

            if (Mathf.Approximately(
                    currentMaxHealth,
                    targetMaxHealth))
            {
                return;
            }

            float healthPercentage =
                currentMaxHealth > 0f
                    ? (character.GetHealth() / currentMaxHealth)
                    : 1f;

            character.SetMaxHealth(
                targetMaxHealth);

            // The clamp caps health at the new max when health had exceeded the old max and the
            // ratio is above 1.
            float clampedHealth = Mathf.Clamp(
    targetMaxHealth * healthPercentage,
    0f,
    targetMaxHealth);

            character.SetHealth(clampedHealth);
        }
    }
}
