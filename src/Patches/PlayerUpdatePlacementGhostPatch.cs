/*
 * Applies the homestead rule to placement. The transpiler swaps each PrivateArea.CheckAccess call
 * in Player.UpdatePlacementGhost for CheckPlacementAccess. That method keeps vanilla access, and
 * otherwise allows an allowed homestead prefab inside a Dverger faction area while the temporary
 * homestead option is on.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class PlayerUpdatePlacementGhostPatch
    {
        /// <summary>
        /// Field reference to the player's private build piece table, read to learn which prefab is
        /// selected.
        /// </summary>
        private static readonly AccessTools.FieldRef<
            Player,
            PieceTable>
            BuildPieces =
            AccessTools.FieldRefAccess<Player, PieceTable>(
                "m_buildPieces");

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(
                typeof(PrivateArea),
                nameof(PrivateArea.CheckAccess),
                null,
                null);
            MethodInfo replacement = AccessTools.Method(
                typeof(PlayerUpdatePlacementGhostPatch),
                nameof(CheckPlacementAccess),
                null,
                null);

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    // The replacement takes the same four arguments, so no extra loads are needed
                    // and the stack stays as vanilla left it.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        private static bool CheckPlacementAccess(
            Vector3 point,
            float radius,
            bool flash,
            bool wardCheck)
        {
            if (PrivateArea.CheckAccess(
                point,
                radius,
                flash,
                wardCheck))
            {
                return true;
            }

            // The option is checked before the build table is touched, so with it off nothing else
            // is read.
            if (!HexDvergrAlliesConfiguration
                .AllowTemporaryHomestead
                .Value)
            {
                return false;
            }

            // The selected prefab comes from the local player's build table, because the
            // CheckAccess arguments carry only a point and flags.
            GameObject selectedPiece =
                BuildPieces(Player.m_localPlayer)
                    .GetSelectedPrefab();
            if (!PrefabHelper.AllowedHomesteadPieces
                .Contains(selectedPiece.name))
            {
                return false;
            }

            return PrivateArea.InsideFactionArea(
                point,
                Character.Faction.Dverger);
        }
    }
}
