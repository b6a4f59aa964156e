/*
 * Scales the attack interval that MonsterAI.UpdateAI reads from the weapon's shared data, for
 * hired companions. The transpiler inserts a call right after the single load of
 * m_aiAttackInterval. The loaded value then passes through AdjustAttackInterval, together with the
 * MonsterAI instance, before the original code uses it. Non-companions and non-positive
 * multipliers keep the original interval.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(MonsterAI),
    nameof(MonsterAI.UpdateAI))]
internal static class MonsterAIAttackSpeedPatch
{
    private static readonly FieldInfo AttackIntervalField =
        AccessTools.Field(
            typeof(ItemDrop.ItemData.SharedData),
            "m_aiAttackInterval");

    private static readonly MethodInfo AdjustAttackIntervalMethod =
        AccessTools.Method(
            typeof(MonsterAIAttackSpeedPatch),
            nameof(AdjustAttackInterval));

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code =
            new(instructions);

        int replacements = 0;

        // Failing here when a reflected member did not resolve prevents emitting a call to a null
        // method.
        if (AttackIntervalField == null
            || AdjustAttackIntervalMethod == null)
        {
            throw new InvalidOperationException(
                "Unable to resolve MonsterAI attack-speed patch members.");
        }

        for (int index = 0; index < code.Count; index++)
        {
            if (code[index].opcode != OpCodes.Ldfld)
            {
                continue;
            }

            if (!Equals(
                    code[index].operand,
                    AttackIntervalField))
            {
                continue;
            }

            // After ldfld the stack holds the float. Pushing this and calling the static method
            // consumes both and leaves the adjusted float, which matches the (float, MonsterAI)
            // parameter order.
            code.Insert(
                index + 1,
                new CodeInstruction(OpCodes.Ldarg_0));

            code.Insert(
                index + 2,
                new CodeInstruction(
                    OpCodes.Call,
                    AdjustAttackIntervalMethod));
            replacements++;
            // Steps past the two inserted instructions so the scan resumes after them.
            index += 2;
        }

        // Exactly one read is expected; none or several throw, so an unexpected method body is not
        // patched.
        if (replacements != 1)
        {
            throw new InvalidOperationException(
                "Expected one MonsterAI weapon attack interval read, "
                + $"found {replacements}.");
        }

        return code;
    }

    private static float AdjustAttackInterval(
        float originalInterval,
        MonsterAI monsterAI
    )
    {
        Character character =
            monsterAI.GetComponent<Character>();

        if (character == null
            || !DvergrCompanionState.IsHired(character))
        {
            return originalInterval;
        }

        float multiplier =
            HexDvergrAlliesConfiguration
                .CompanionAttackSpeedMultiplier
                .Value;

        // Guards against division by zero or a negative interval; such a setting leaves attack
        // speed unchanged.
        if (multiplier <= 0f)
        {
            return originalInterval;
        }

        // The interval shrinks as the multiplier grows. For example, 2 s with a multiplier of 1.5
        // becomes about 1.33 s, so attacks come 1.5 times as often.
        return originalInterval / multiplier;
    }
}
