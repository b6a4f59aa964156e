using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Applies the configured movement, attack and health multipliers to hired companions. Puts the
    /// original values back once a companion is no longer hired. Originals are cached per Character
    /// in memory, and the base maximum health is also kept in the ZDO.
    /// </summary>
    internal static class DvergrCompanionBehaviorManager
    {
        private const string OriginalMaxHealthKey = "HexDvergr_OriginalMaxHealth";
        private const string OriginalMaxHealthSavedKey = "HexDvergr_OriginalMaxHealthSaved";
        /// <summary>
        /// Distance in world units between owner and companion beyond which UpdateCombatLeash
        /// reports an exceeded leash.
        /// </summary>
        private const float CompanionCombatLeashDistance = 15f;

        /// <summary>
        /// Originals are captured once per hire. The Applied* fields remember the last multiplier
        /// written, so unchanged settings are not reapplied every update.
        /// </summary>
        private class CompanionBehaviorState
        {
            internal float OriginalSpeed;
            internal float OriginalWalkSpeed;
            internal float OriginalRunSpeed;
            internal float OriginalMinAttackInterval;
            internal float OriginalMaxHealth;
            internal float OriginalAnimationSpeed;
            internal float NextAutoHealTime;
            /// <summary>
            /// Starting at 1 means a configured multiplier of exactly 1 counts as already applied
            /// and leaves the originals untouched.
            /// </summary>
            internal float AppliedMovementMultiplier = 1f;
            internal float AppliedAttackSpeedMultiplier = 1f;
            internal float AppliedAnimationMultiplier = 1f;
            internal bool AnimationSpeedCaptured;
        }

        /// <summary>
        /// Keyed by the Character instance. Entries leave only through ResetBehavior or
        /// RemoveCharacter.
        /// </summary>
        private static readonly Dictionary<Character, CompanionBehaviorState> CompanionStates =
            new Dictionary<Character, CompanionBehaviorState>();

        /// <summary>
        /// Private game members reached by name; if the game renames one, these lookups fail when
        /// this class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorField =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> CombatTargetField =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly System.Action<BaseAI, bool> SetAlertedMethod =
            AccessTools.MethodDelegate<System.Action<BaseAI, bool>>(
                AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) }));

        /// <summary>
        /// Only the first call per character records anything. Later calls return early, so values
        /// already changed by the multipliers are never taken as originals.
        /// </summary>
        internal static void CaptureState(Character character, MonsterAI monsterAI)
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
                OriginalMaxHealth = character.GetMaxHealth()
            };

            CompanionStates.Add(character, state);
            ZNetView nview = character.GetComponent<ZNetView>();
            // Only the owner writes the ZDO, and only while the saved flag is unset. The first
            // recorded base therefore survives later captures, including ones taken after the
            // scaled maximum was applied.
            if (nview && nview.IsValid() && nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                if (!zdo.GetBool(OriginalMaxHealthSavedKey, false))
                {
                    zdo.Set(OriginalMaxHealthKey, state.OriginalMaxHealth);
                    zdo.Set(OriginalMaxHealthSavedKey, true);
                }
            }

            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Original stats cached: " +
                $"Dvergr={character.name}, " +
                $"Speed={state.OriginalSpeed}, " +
                $"WalkSpeed={state.OriginalWalkSpeed}, " +
                $"RunSpeed={state.OriginalRunSpeed}, " +
                $"AttackInterval={state.OriginalMinAttackInterval}, " +
                $"MaxHealth={state.OriginalMaxHealth}");
        }

        internal static void UpdateCombatLeash(MonsterAI monsterAI)
        {
            if (monsterAI == null)
            {
                return;
            }

            Character character = monsterAI.GetComponent<Character>();
            if (character == null || !DvergrCompanionState.IsHired(character))
            {
                return;
            }

            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            GameObject owner = monsterAI.GetFollowTarget();
            if (owner == null)
            {
                return;
            }

            Character combatTarget = CombatTargetField.Invoke(monsterAI);
            if (combatTarget == null)
            {
                return;
            }

            float distance = Vector3.Distance(owner.transform.position, character.transform.position);
            if (distance <= CompanionCombatLeashDistance)
            {
                return;
            }

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Combat leash exceeded: " +
                    $"Dvergr={character.name}, " +
                    $"Target={combatTarget.name}, " +
                    $"CompanionDistanceFromOwner={distance:F1}, " +
                    $"LeashDistance={CompanionCombatLeashDistance:F1}");
            }
        }

        internal static void UpdateBehavior(MonsterAI monsterAI)
        {
            if (monsterAI == null)
            {
                return;
            }

            Character character = monsterAI.GetComponent<Character>();
            if (character == null)
            {
                return;
            }

            // A companion that stopped being hired is restored once. ResetBehavior removes the
            // entry, so later updates return here without work.
            if (!DvergrCompanionState.IsHired(character))
            {
                if (CompanionStates.ContainsKey(character))
                {
                    ResetBehavior(character, monsterAI);
                }
                return;
            }

            // Runs every update but records only on the first call after hiring.
            CaptureState(character, monsterAI);
            CompanionBehaviorState state = CompanionStates[character];

            // Speed and attack interval are set on every peer that runs this; health and healing
            // only on the owner.
            ApplyMovementSpeed(character, state);
            ApplyAttackSpeed(monsterAI, state);

            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.IsOwner())
            {
                ApplyMaximumHealth(character, state);
                ApplyAutoHealing(character, state);
            }
        }

        /// <summary>
        /// Scales animation speed only while an attack is in progress and returns it to the base
        /// speed between attacks. Only the owner changes it, through ZSyncAnimation.
        /// </summary>
        internal static void UpdateAttackAnimation(Humanoid humanoid)
        {
            if (humanoid == null)
            {
                return;
            }

            Character character = humanoid;
            if (!CompanionStates.TryGetValue(character, out CompanionBehaviorState state))
            {
                return;
            }

            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            Animator animator = AnimatorField.Invoke(character);
            if (!DvergrCompanionState.IsHired(character))
            {
                RestoreAttackAnimation(character, state);
                return;
            }

            ZSyncAnimation syncAnimation = character.GetComponent<ZSyncAnimation>();
            if (syncAnimation == null || animator == null)
            {
                return;
            }

            // The base animation speed is read on the first update after hiring and kept for the
            // life of the state.
            if (!state.AnimationSpeedCaptured)
            {
                state.OriginalAnimationSpeed = animator.speed;
                state.AnimationSpeedCaptured = true;
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    Plugin.Log.LogInfo(
                        $"[Dvergr Companion] Animation initialized: " +
                        $"Dvergr={character.name}, " +
                        $"OriginalSpeed={state.OriginalAnimationSpeed:F2}");
                }
            }

            float multiplier = HexDvergrAlliesConfiguration.CompanionAttackSpeedMultiplier.Value;
            // A non-positive multiplier falls back to 1 here, whereas ApplyAttackSpeed leaves the
            // interval unchanged for the same value.
            if (multiplier <= 0f)
            {
                multiplier = 1f;
            }

            bool inAttack = humanoid.InAttack();
            float targetMultiplier = inAttack ? multiplier : 1f;
            // SetSpeed is called only when the attack state flips. Example: base 1.0 and
            // multiplier 1.5 give 1.5 during an attack and 1.0 afterwards.
            if (Mathf.Approximately(state.AppliedAnimationMultiplier, targetMultiplier))
            {
                return;
            }

            float previousSpeed = animator.speed;
            float targetSpeed = state.OriginalAnimationSpeed * targetMultiplier;
            syncAnimation.SetSpeed(targetSpeed);
            state.AppliedAnimationMultiplier = targetMultiplier;

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Animation speed changed: " +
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
        /// Animation is restored before the entry is removed because RestoreAttackAnimation needs
        /// the cached state. Speeds are restored on any peer. Maximum health is restored only by
        /// the owner, and only if a base was saved.
        /// </summary>
        internal static void ResetBehavior(Character character, MonsterAI monsterAI)
        {
            if (CompanionStates.TryGetValue(character, out CompanionBehaviorState state))
            {
                RestoreAttackAnimation(character, state);
                character.m_speed = state.OriginalSpeed;
                character.m_walkSpeed = state.OriginalWalkSpeed;
                character.m_runSpeed = state.OriginalRunSpeed;

                if (monsterAI != null)
                {
                    monsterAI.m_minAttackInterval = state.OriginalMinAttackInterval;
                }

                CompanionStates.Remove(character);
            }

            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            if (!zdo.GetBool(OriginalMaxHealthSavedKey, false))
            {
                return;
            }

            // Falls back to the current maximum if the key is absent.
            float restoredMaxHealth = zdo.GetFloat(OriginalMaxHealthKey, character.GetMaxHealth());
            SetMaximumHealthPreservingPercentage(character, restoredMaxHealth);
            // Clearing the flag lets the next hire record a fresh base.
            zdo.Set(OriginalMaxHealthSavedKey, false);

            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Original stats restored: " +
                $"Dvergr={character.name}, " +
                $"MaxHealth={restoredMaxHealth}");
        }

        /// <summary>
        /// Drops the cached state without restoring any value.
        /// </summary>
        internal static void RemoveCharacter(Character character)
        {
            CompanionStates.Remove(character);
        }

        /// <summary>
        /// Hired Ashlands dvergr ignore Ashlands ocean and hot ground damage. StartsWith also
        /// matches instance names that add a suffix to this prefix.
        /// </summary>
        internal static bool IsImmuneToDamage(Character character, HitData hit)
        {
            return DvergrCompanionState.IsHired(character)
                && character.name.StartsWith("DvergerAshlands")
                && (hit.m_hitType == HitData.HitType.AshlandsOcean
                    || hit.m_hitType == HitData.HitType.HotGround);
        }

        private static void RestoreAttackAnimation(Character character, CompanionBehaviorState state)
        {
            // Nothing to undo if the base speed was never read or the multiplier is already back
            // to 1.
            if (!state.AnimationSpeedCaptured
                || Mathf.Approximately(state.AppliedAnimationMultiplier, 1f))
            {
                return;
            }

            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            ZSyncAnimation syncAnimation = character.GetComponent<ZSyncAnimation>();
            if (syncAnimation == null)
            {
                return;
            }

            syncAnimation.SetSpeed(state.OriginalAnimationSpeed);
            state.AppliedAnimationMultiplier = 1f;
        }

        /// <summary>
        /// Always scaled from the originals, so changing the setting never compounds. Example: run
        /// speed 7 with multiplier 1.5 gives 10.5.
        /// </summary>
        private static void ApplyMovementSpeed(Character character, CompanionBehaviorState state)
        {
            float multiplier = HexDvergrAlliesConfiguration.CompanionMovementSpeedMultiplier.Value;
            if (state.AppliedMovementMultiplier == multiplier)
            {
                return;
            }

            character.m_speed = state.OriginalSpeed * multiplier;
            character.m_walkSpeed = state.OriginalWalkSpeed * multiplier;
            character.m_runSpeed = state.OriginalRunSpeed * multiplier;
            state.AppliedMovementMultiplier = multiplier;

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Movement speed applied: " +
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

        private static void ApplyAttackSpeed(MonsterAI monsterAI, CompanionBehaviorState state)
        {
            float multiplier = HexDvergrAlliesConfiguration.CompanionAttackSpeedMultiplier.Value;
            // Non-positive multipliers are skipped, which also keeps the division below from
            // dividing by zero.
            if (multiplier <= 0f || state.AppliedAttackSpeedMultiplier == multiplier)
            {
                return;
            }

            // A higher multiplier shortens the interval: 2 turns 4 s into 2 s.
            monsterAI.m_minAttackInterval = state.OriginalMinAttackInterval / multiplier;
            state.AppliedAttackSpeedMultiplier = multiplier;

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Attack interval applied: " +
                    $"Dvergr={monsterAI.name}, " +
                    $"OriginalInterval={state.OriginalMinAttackInterval:F2}, " +
                    $"Multiplier={multiplier:F2}, " +
                    $"AppliedInterval={monsterAI.m_minAttackInterval:F2}");
            }
        }

        private static void ApplyMaximumHealth(Character character, CompanionBehaviorState state)
        {
            float multiplier = HexDvergrAlliesConfiguration.CompanionHealthMultiplier.Value;
            // Scaled from the saved base rather than the current maximum, so repeated updates do
            // not compound. Example: base 200 and multiplier 1.5 give 300.
            float targetMaxHealth = GetOriginalMaxHealth(character, state) * multiplier;
            if (Mathf.Approximately(character.GetMaxHealth(), targetMaxHealth))
            {
                return;
            }

            SetMaximumHealthPreservingPercentage(character, targetMaxHealth);
        }

        private static void ApplyAutoHealing(Character character, CompanionBehaviorState state)
        {
            if (!HexDvergrAlliesConfiguration.CompanionEnableAutoHealing.Value)
            {
                return;
            }

            float maxHealth = character.GetMaxHealth();
            if (maxHealth <= 0f)
            {
                return;
            }

            float health = character.GetHealth();
            // A dead companion is not revived.
            if (health <= 0f)
            {
                return;
            }

            float threshold = HexDvergrAlliesConfiguration.CompanionAutoHealThreshold.Value;
            // The threshold is a fraction of maximum health. With 0.3 and a maximum of 300,
            // healing starts at 90 or less.
            if (health / maxHealth > threshold)
            {
                return;
            }

            // NextAutoHealTime starts at 0, so the first heal can happen at once. The cooldown is
            // kept only in memory and restarts with a new state.
            if (Time.time < state.NextAutoHealTime)
            {
                return;
            }

            // Heals straight to full, then waits the configured cooldown.
            character.SetHealth(maxHealth);
            float cooldown = HexDvergrAlliesConfiguration.CompanionAutoHealCooldown.Value;
            state.NextAutoHealTime = Time.time + cooldown;
            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Auto-healed: " +
                $"Dvergr={character.name}, " +
                $"PreviousHealth={health:F1}, " +
                $"MaxHealth={maxHealth:F1}, " +
                $"Cooldown={cooldown:F1}s");
        }

        /// <summary>
        /// The ZDO copy wins when one is saved, so a base captured after scaling never feeds back
        /// into the target. Any peer can read it; ownership is not required.
        /// </summary>
        private static float GetOriginalMaxHealth(Character character, CompanionBehaviorState state)
        {
            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();
                if (zdo.GetBool(OriginalMaxHealthSavedKey, false))
                {
                    return zdo.GetFloat(OriginalMaxHealthKey, state.OriginalMaxHealth);
                }
            }

            return state.OriginalMaxHealth;
        }

        /// <summary>
        /// Keeps the health percentage across the change. Example: 150 of 200 becomes 225 of 300. A
        /// current maximum of 0 is treated as full health.
        /// </summary>
        private static void SetMaximumHealthPreservingPercentage(Character character, float targetMaxHealth)
        {
            float currentMaxHealth = character.GetMaxHealth();
            if (Mathf.Approximately(currentMaxHealth, targetMaxHealth))
            {
                return;
            }

            float healthRatio = currentMaxHealth > 0f
                ? character.GetHealth() / currentMaxHealth
                : 1f;
            character.SetMaxHealth(targetMaxHealth);
            character.SetHealth(Mathf.Clamp(targetMaxHealth * healthRatio, 0f, targetMaxHealth));
        }
    }
}
