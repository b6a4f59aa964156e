/*
 * When a player takes damage from a living non-player attacker, turns some hired companions on
 * that attacker and alerts them. A companion is chosen only if it follows that player, is owned by
 * this client, stands within 30 units and has no living target. The private MonsterAI.SetTarget
 * and BaseAI.SetAlerted methods are bound once as delegates. Because this is a postfix on
 * RPC_Damage, it acts on whichever client runs that RPC for the player, and it changes only
 * companions that client owns.
 */
using System;
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(Character),
    nameof(Character.RPC_Damage))]
internal static class CharacterCompanionOwnerDefensePatch
{
    private const float MaximumDefenseDistance = 30f;

    /// <summary>
    /// Delegates to private methods, created once when the class initialises so each call avoids
    /// reflection.
    /// </summary>
    private static readonly Action<BaseAI, bool> SetAlertedMethod =
        AccessTools.MethodDelegate<
            Action<BaseAI, bool>
        >(
            AccessTools.Method(
                typeof(BaseAI),
                "SetAlerted",
                new[] { typeof(bool) }));

    private static readonly Action<MonsterAI, Character> SetTargetMethod =
        AccessTools.MethodDelegate<
            Action<MonsterAI, Character>
        >(
            AccessTools.Method(
                typeof(MonsterAI),
                "SetTarget",
                new[] { typeof(Character) }));

    private static void Postfix(
        Character __instance,
        HitData hit
    )
    {
        if (__instance == null
            || !__instance.IsPlayer()
            || hit == null)
        {
            return;
        }

        Character attacker =
            hit.GetAttacker();

        // Self-damage, dead attackers and other players are ignored, so player-versus-player hits
        // never redirect companions.
        if (attacker == null
            || attacker == __instance
            || attacker.IsDead()
            || attacker.IsPlayer())
        {
            return;
        }

        // Scans every active MonsterAI in the scene on each qualifying hit; inactive objects are
        // excluded.
        foreach (MonsterAI monsterAI
                 in UnityEngine.Object.FindObjectsByType<
                     MonsterAI
                 >(
                     FindObjectsInactive.Exclude,
                     FindObjectsSortMode.None))
        {
            if (monsterAI == null)
            {
                continue;
            }

            Character companion =
                monsterAI.GetComponent<Character>();

            if (companion == null
                || !DvergrCompanionState.IsHired(companion)
                || companion.IsDead())
            {
                continue;
            }

            ZNetView znetView =
                companion.GetComponent<ZNetView>();

            if (znetView == null
                || !znetView.IsValid()
                || !znetView.IsOwner())
            {
                continue;
            }

            if (monsterAI.GetFollowTarget() == null)
            {
                continue;
            }

            // A companion following a different player is not defending this one.
            if (monsterAI.GetFollowTarget()
                != __instance.gameObject)
            {
                continue;
            }

            float ownerDistance =
                Vector3.Distance(
                    companion.transform.position,
                    __instance.transform.position);

            if (ownerDistance > MaximumDefenseDistance)
            {
                continue;
            }

            Character currentTarget =
                monsterAI.GetTargetCreature();

            // A companion already fighting a living target keeps it; a dead or missing target is
            // replaced.
            if (currentTarget != null
                && !currentTarget.IsDead())
            {
                continue;
            }

            SetTargetMethod(
                monsterAI,
                attacker);

            SetAlertedMethod(
                monsterAI,
                true);

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo(
                    "[Dvergr Companion] Owner defense triggered: "
                    + $"Dvergr={companion.name}, "
                    + $"Owner={__instance.name}, "
                    + $"Attacker={attacker.name}, "
                    + $"Distance={ownerDistance:F1}, "
                    + $"CombatTarget={monsterAI.GetTargetCreature()?.name ?? "None"}");
            }
        }
    }
}
