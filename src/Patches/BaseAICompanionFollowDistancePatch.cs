/*
 * Replaces the fixed stopping distance of 3 in BaseAI.Follow with a per-creature value. Hired
 * companions use the configured follow distance, and all other creatures keep 3.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(
    typeof(BaseAI),
    nameof(BaseAI.Follow))]
internal static class BaseAICompanionFollowDistancePatch
{
    /// <summary>
    /// Each ldc.r4 3 is rewritten in place into ldarg.0 followed by a call, so the stack holds
    /// GetFollowDistance(this) where the constant was. Reusing the instruction object keeps any
    /// labels or blocks attached to it.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        int replacements = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldc_R4
                && (float)instruction.operand == 3f)
            {
                replacements++;

                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;

                yield return new CodeInstruction(
                    OpCodes.Call,
                    AccessTools.Method(
                        typeof(
                            BaseAICompanionFollowDistancePatch
                        ),
                        nameof(GetFollowDistance)));

                continue;
            }

            yield return instruction;
        }

        // This check runs only after every instruction has been yielded, so the exception surfaces
        // when Harmony finishes enumerating. Zero or several matches abort the patch rather than
        // change an unexpected constant.
        if (replacements != 1)
        {
            throw new System.InvalidOperationException(
                "BaseAICompanionFollowDistancePatch: " +
                "Expected one vanilla follow stopping distance.");
        }
    }

    private static float GetFollowDistance(
        BaseAI baseAI
    )
    {
        Character character =
            baseAI.GetComponent<Character>();

        // Non-companions get the original 3, which keeps vanilla following.
        if (character == null
            || !DvergrCompanionState.IsHired(character))
        {
            return 3f;
        }

        return
            HexDvergrAlliesConfiguration
                .CompanionFollowDistance
                .Value;
    }
}
