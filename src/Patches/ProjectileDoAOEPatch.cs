/*
 * Keeps a player's area-of-effect projectiles from hitting Dverger characters while player damage
 * immunity is on. The transpiler finds where Projectile.DoAOE stores each hit object. Right after
 * that store it inserts a call to IsProtectedDvergr, which jumps to the loop's counter increment
 * and skips the rest of that iteration.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.DoAOE))]
    internal static class ProjectileDoAOEPatch
    {
        /// <summary>
        /// Private owner field, read by reflection on every check.
        /// </summary>
        private static readonly FieldInfo OwnerField =
            AccessTools.Field(
                typeof(Projectile),
                "m_owner");

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator)
        {
            List<CodeInstruction> code =
                new List<CodeInstruction>(instructions);

            MethodInfo findHitObject = AccessTools.Method(
                typeof(Projectile),
                "FindHitObject");

            MethodInfo isProtected = AccessTools.Method(
                typeof(ProjectileDoAOEPatch),
                nameof(IsProtectedDvergr));

            int targetIndex = -1;
            int continueIndex = -1;

            // The loop stops one short of the end so code[i + 1] stays in range. The first
            // FindHitObject call whose result is stored straight into a local marks the target.
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (!code[i].Calls(findHitObject))
                {
                    continue;
                }

                if (code[i + 1].IsStloc(null))
                {
                    targetIndex = i + 1;
                    break;
                }
            }

            if (targetIndex == -1)
            {
                // Throwing here aborts this patch instead of inserting IL at the wrong place.
                throw new InvalidOperationException(
                    "ProjectileDoAOEPatch: Could not find AOE target.");
            }

            // Searches backward for the last ldloc, ldc.i4.1, add, stloc sequence after the
            // target, which is the shape of an i++ counter step. Starting at Count - 4 keeps
            // code[i + 3] in range.
            for (int i = code.Count - 4; i > targetIndex; i--)
            {
                if (!code[i].IsLdloc(null))
                {
                    continue;
                }

                if (code[i + 1].opcode != OpCodes.Ldc_I4_1)
                {
                    continue;
                }

                if (code[i + 2].opcode != OpCodes.Add)
                {
                    continue;
                }

                if (code[i + 3].IsStloc(null))
                {
                    continueIndex = i;
                    break;
                }
            }

            if (continueIndex == -1)
            {
                throw new InvalidOperationException(
                    "ProjectileDoAOEPatch: Could not find AOE loop continuation.");
            }

            Label continueLabel = generator.DefineLabel();

            // Labelling the increment's first instruction makes the inserted branch act like
            // continue: the counter still advances and the loop test runs next.
            code[continueIndex].labels.Add(
                continueLabel);

            CodeInstruction target = code[targetIndex];

            CodeInstruction loadTarget;

            // The load must read the same local that the store wrote. The short forms stloc.0 to
            // stloc.3 map to their ldloc forms, and any other store, such as stloc.s, reuses its
            // operand with ldloc.
            if (target.opcode ==
                OpCodes.Stloc_0)
            {
                loadTarget =
                    new CodeInstruction(
                        OpCodes.Ldloc_0);
            }
            else if (target.opcode ==
                     OpCodes.Stloc_1)
            {
                loadTarget =
                    new CodeInstruction(
                        OpCodes.Ldloc_1);
            }
            else if (target.opcode ==
                     OpCodes.Stloc_2)
            {
                loadTarget =
                    new CodeInstruction(
                        OpCodes.Ldloc_2);
            }
            else if (target.opcode ==
                     OpCodes.Stloc_3)
            {
                loadTarget =
                    new CodeInstruction(
                        OpCodes.Ldloc_3);
            }
            else
            {
                loadTarget =
                    new CodeInstruction(
                        OpCodes.Ldloc,
                        target.operand);
            }

            // The inserted code sits just after the store. ldarg.0 pushes the projectile, the load
            // pushes the hit object, and brtrue jumps to the increment when the helper returns
            // true.
            code.InsertRange(
                targetIndex + 1,
                new[]
                {
                    new CodeInstruction(
                        OpCodes.Ldarg_0),

                    loadTarget,

                    new CodeInstruction(
                        OpCodes.Call,
                        isProtected),

                    new CodeInstruction(
                        OpCodes.Brtrue,
                        continueLabel)
                });

            return code;
        }

        private static bool IsProtectedDvergr(
            Projectile projectile,
            GameObject target)
        {
            if (!HexDvergrAlliesConfiguration
                .EnablePlayerDamageImmunity
                .Value)
            {
                return false;
            }

            Character owner =
                OwnerField.GetValue(projectile)
                    as Character;

            // Only projectiles owned by a player are filtered, so creature-owned or ownerless AOE
            // hits everything as before.
            if (owner == null ||
                !owner.IsPlayer())
            {
                return false;
            }

            Character targetCharacter =
                target.GetComponent<Character>();

            // A target without a Character component, such as a building piece, is not protected
            // here.
            return targetCharacter != null &&
                   targetCharacter.GetFaction() ==
                   Character.Faction.Dverger;
        }
    }
}
