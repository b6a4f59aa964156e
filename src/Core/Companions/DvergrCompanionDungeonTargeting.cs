/*
 * Replaces the target choice of a hired companion in an interior with a filtered one. It accepts
 * only enemies the companion can sense and can either hit from where it stands or reach by path.
 * SelectTarget receives the vanilla choice and returns the target to use. A per-character
 * TargetState caches the decision for half a second and records when the target was last
 * actionable, so an enemy that briefly becomes unreachable is kept for three seconds. IsValidEnemy
 * and IsActionable supply the tests; non-public BaseAI and Character members are reached through
 * reflection delegates and field refs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static class DvergrCompanionDungeonTargeting
{
    private const float EvaluationInterval = 0.5f;
    /// <summary>
    /// How long a target that stops being actionable is still pursued.
    /// </summary>
    private const float PursuitGracePeriod = 3f;

    private sealed class TargetState
    {
        internal Character Target;
        internal float NextEvaluation;
        internal float LastActionableTime;
    }

    private static readonly Dictionary<Character, TargetState> States = new();
    private static readonly Func<BaseAI, Character, bool> CanSense = AccessTools.MethodDelegate<Func<BaseAI, Character, bool>>(
        AccessTools.Method(typeof(BaseAI), "CanSenseTarget", [typeof(Character)]));
    private static readonly Func<BaseAI, Character, bool> CanSee = AccessTools.MethodDelegate<Func<BaseAI, Character, bool>>(
        AccessTools.Method(typeof(BaseAI), "CanSeeTarget", [typeof(Character)]));
    private static readonly Func<BaseAI, Vector3, bool> HavePath = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(
        AccessTools.Method(typeof(BaseAI), "HavePath"));
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetField =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<Character, bool> SkipTarget =
        AccessTools.FieldRefAccess<Character, bool>("m_aiSkipTarget");
    private static readonly AccessTools.FieldRef<BaseAI, float> ViewRange =
        AccessTools.FieldRefAccess<BaseAI, float>("m_viewRange");

    internal static Character SelectTarget(MonsterAI ai, Character vanillaTarget)
    {
        Character character = ai.GetComponent<Character>();
        ZNetView view = character ? character.GetComponent<ZNetView>() : null;
        // Outside interiors, on non-owners, for unhired characters, or with filtering off, the
        // vanilla target passes through unchanged and any cached state is dropped.
        if (!character || !character.InInterior() || !DvergrCompanionState.IsHired(character) ||
            !view || !view.IsValid() || !view.IsOwner() ||
            !HexDvergrAlliesConfiguration.CompanionEnableDungeonTargetFiltering.Value)
        {
            if (character) States.Remove(character);
            return vanillaTarget;
        }

        if (!States.TryGetValue(character, out TargetState state))
        {
            state = new TargetState();
            States.Add(character, state);
        }

        Character current = ai.GetTargetCreature();
        // Between evaluations the cached choice is reused while the AI's current target is still
        // that same one and still valid. A cached null is reused as well.
        if (current == state.Target && Time.time < state.NextEvaluation &&
            (!state.Target || IsValidEnemy(ai, character, state.Target)))
        {
            return state.Target;
        }

        state.NextEvaluation = Time.time + EvaluationInterval;
        if (IsValidEnemy(ai, character, current))
        {
            // The current target is kept while an attack is under way, or when it can be sensed
            // and is actionable; either case refreshes the grace timer.
            if (character.InAttack() ||
                (CanSense(ai, current) && IsActionable(ai, character, current)))
            {
                state.Target = current;
                state.LastActionableTime = Time.time;
                return current;
            }

            // Failing that, the same target is kept within the grace period. If it was last
            // actionable at 10.0 s, it is kept until 13.0 s.
            if (state.Target == current && Time.time - state.LastActionableTime < PursuitGracePeriod)
            {
                return current;
            }
        }

        // Clearing the AI's field drops the rejected target before the search. From here on the
        // vanilla argument is not used.
        if (current) TargetField(ai) = null;
        state.Target = null;

        // The search radius is the view range, but never less than 12 m. It shrinks to each
        // accepted candidate's distance, so the closest sensed, actionable enemy wins; the result
        // is null if none qualifies.
        float closest = Mathf.Max(ViewRange(ai), 12f);
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (!IsValidEnemy(ai, character, candidate) || !CanSense(ai, candidate)) continue;
            float distance = Vector3.Distance(character.transform.position, candidate.transform.position);
            if (distance >= closest || !IsActionable(ai, character, candidate)) continue;

            closest = distance;
            state.Target = candidate;
            state.LastActionableTime = Time.time;
        }

        return state.Target;
    }

    private static bool IsValidEnemy(MonsterAI ai, Character character, Character target)
    {
        // Rejects missing, self, dead, AI-skipped, outdoor and non-hostile characters, and
        // sleeping ones below.
        if (!target || target == character || target.IsDead() || SkipTarget(target) ||
            !target.InInterior() || !BaseAI.IsEnemy(character, target)) return false;

        BaseAI targetAI = target.GetBaseAI();
        if (targetAI && targetAI.IsSleeping()) return false;

        // In sentry mode the target must also lie within the sentry combat radius.
        return !DvergrCompanionSentryMode.IsActive(character) ||
            DvergrCompanionSentryMode.IsWithinCombatRadius(character, target);
    }

    private static bool IsActionable(MonsterAI ai, Character character, Character target)
    {
        // Distance is measured to the target's surface by subtracting its radius.
        float distance = Vector3.Distance(character.transform.position, target.transform.position) -
            target.GetRadius();
        // When the target is visible, it is actionable if any inventory item aimed at enemies has
        // a range window containing that distance. A window of 0.5–2.5 accepts 2.0 but not 3.0.
        if (character is Humanoid humanoid && CanSee(ai, target))
        {
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy &&
                    distance < item.m_shared.m_aiAttackRange &&
                    distance >= item.m_shared.m_aiAttackRangeMin)
                {
                    return true;
                }
            }
        }

        // Otherwise the target is actionable only when a path to its position exists.
        return HavePath(ai, target.transform.position);
    }

    internal static void RemoveCharacter(Character character)
    {
        States.Remove(character);
    }
}
