/*
 * Keeps per-character companion state and adjusts two combat values on it. It restores an
 * animation speed captured earlier and divides the monster AI's minimum attack interval by a
 * configured multiplier. Each adjustment records the multiplier it applied in
 * CompanionBehaviorState. A repeat call with an unchanged value then returns early.
 * RemoveCharacter drops a character's entry from that state table.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionBehaviorManager
    {
        private const float CompanionCombatLeashDistance = 15f;

        /// <summary>
        /// Bound once, when the type initializes, to BaseAI.SetAlerted(bool), so later calls skip
        /// the reflection lookup.
        /// </summary>
        private static readonly System.Action<BaseAI, bool> SetAlertedMethod =
            AccessTools.MethodDelegate<System.Action<BaseAI, bool>>(
                AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) }));

        internal static void RemoveCharacter(Character character)
        {
            CompanionStates.Remove(character);
        }

        private static void RestoreAttackAnimation(Character character, CompanionBehaviorState state)
        {
            // Nothing to undo if no original speed was captured or the applied multiplier is
            // effectively 1.
            if (!state.AnimationSpeedCaptured
                || Mathf.Approximately(state.AppliedAnimationMultiplier, 1f))
            {
                return;
            }

            ZNetView nview = character.GetComponent<ZNetView>();
            // Only the owning peer writes the synced animation speed. Other peers return with
            // AppliedAnimationMultiplier unchanged, so a later call can still restore it.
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
            // Marking the state restored makes further calls return at the first check.
            state.AppliedAnimationMultiplier = 1f;
        }

        private static void ApplyAttackSpeed(MonsterAI monsterAI, CompanionBehaviorState state)
        {
            float multiplier = HexDvergrAlliesConfiguration.CompanionAttackSpeedMultiplier.Value;
            // Zero or negative multipliers are rejected, which keeps the division below from going
            // by zero or turning negative.
            if (multiplier <= 0f || state.AppliedAttackSpeedMultiplier == multiplier)
            {
                return;
            }

            // Dividing the stored original, not the current interval, keeps repeated applications
            // from compounding: original 2.0 with multiplier 1.5 gives about 1.33.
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
    }
}
