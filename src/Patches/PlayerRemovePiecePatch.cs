/*
 * Lets players remove allowed homestead pieces inside Dverger faction areas. The transpiler
 * reroutes Player.RemovePiece's ward check to CheckRemovalAccess, which takes the piece as a fifth
 * argument and uses the faction rule only when vanilla access fails.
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
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class PlayerRemovePiecePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(
                typeof(PrivateArea),
                nameof(PrivateArea.CheckAccess),
                null,
                null);
            MethodInfo replacement = AccessTools.Method(
                typeof(PlayerRemovePiecePatch),
                nameof(CheckRemovalAccess),
                null,
                null);

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original)) {
                    yield return new CodeInstruction(
                        OpCodes.Ldloc_1);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// The parameter order must match CheckAccess exactly, with piece last, or the rewritten
        /// call would read the wrong stack slots.
        /// </summary>
        private static bool CheckRemovalAccess(
            Vector3 point,
            float radius,
            bool flash,
            bool wardCheck,
            Piece piece)
        {
            if (PrivateArea.CheckAccess(point, radius, flash, wardCheck)) {
                return true;
            }

            // With the temporary homestead option off, only vanilla ward access counts.
            if (!HexDvergrAlliesConfiguration
                .AllowTemporaryHomestead
                .Value) {
                return false;
            }

            // AllowedHomesteadPieces is checked against the piece's prefab name, not its instance
            // name.
            string prefabName = Utils.GetPrefabName(piece.gameObject);
            if (!PrefabHelper.AllowedHomesteadPieces
                .Contains(prefabName)) {
                return false;
            }

            return PrivateArea.InsideFactionArea(
                point,
                Character.Faction.Dverger);
        }
    }
}
