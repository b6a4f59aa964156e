/*
 * Transpiler for MonsterAI.UpdateTarget. Where the method resets m_updateTargetTimer to the
 * literal 2, it inserts the AI instance and a call to
 * DvergrCompanionBehaviorManager.GetTargetScanInterval just before the store, so that the call's
 * result is the value stored.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    internal static class MonsterAICompanionTargetScanPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            FieldInfo updateTargetTimer = AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer");

            MethodInfo getScanInterval = AccessTools.Method(
                typeof(DvergrCompanionBehaviorManager),
                nameof(DvergrCompanionBehaviorManager.GetTargetScanInterval));

            int replacements = 0;

            // Starts at 1 because each match looks back at the preceding instruction.
            for (int index = 1; index < code.Count; index++)
            {
                if (code[index].opcode != OpCodes.Stfld ||
                    !Equals(code[index].operand, updateTargetTimer))
                {
                    continue;
                }

                if (code[index - 1].opcode != OpCodes.Ldc_R4 ||
                    (float)code[index - 1].operand != 2f)
                {
                    continue;
                }

                CodeInstruction loadInstance = new CodeInstruction(OpCodes.Ldarg_0);

                // The labels move to the first inserted instruction, so branches that jumped to
                // the store now also run the call.
                loadInstance.labels.AddRange(code[index].labels);

                code[index].labels.Clear();

                // The stack goes from instance, 2 to instance, 2, instance. The call takes the
                // values above the first instance, and its result is what the store writes.
                code.InsertRange(index, new[]
                {
                    loadInstance,
                    new CodeInstruction(OpCodes.Call, getScanInterval)
                });

                index += 2;

                replacements++;
            }

            // Any count other than exactly one match throws, so the patch fails instead of
            // silently doing nothing.
            if (replacements != 1)
            {
                throw new System.InvalidOperationException(
                    "MonsterAICompanionTargetScanPatch: Expected one normal target scan timer reset.");
            }

            return code;
        }
    }
}
