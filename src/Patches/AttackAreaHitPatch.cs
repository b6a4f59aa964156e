/*
 * Rewrites the area attack's hit-checking IL so that, once each candidate target is found, a
 * player's area attack skips Dverger-faction characters while damage immunity is on.
 * IsProtectedDvergr makes that decision at run time for each target.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
	// Area attacks collect and damage targets inside a nested function. The
	// ordinary AddHitPoint guard only affects individual Attack.Damage calls, so
	// explicitly remove protected Dvergr from Projectile.FindHitObject results.
	[HarmonyPatch]
	internal static class AttackAreaHitPatch
	{
		private static readonly FieldInfo CharacterField =
			AccessTools.Field(typeof(Attack), "m_character");

		/// <summary>
		/// Harmony patches the method returned here, which is looked up by its exact internal name,
		/// so the patch depends on that name matching the game's.
		/// </summary>
		private static MethodBase TargetMethod()
		{
			return AccessTools.Method(
				typeof(Attack),
				"<DoAreaAttack>g__checkHits|27_0");
		}

		private static IEnumerable<CodeInstruction> Transpiler(
			IEnumerable<CodeInstruction> instructions,
			ILGenerator generator)
		{
			var result = new List<CodeInstruction>(instructions);

			MethodInfo findHitObject = AccessTools.Method(
				typeof(Projectile),
				nameof(Projectile.FindHitObject));
			MethodInfo isProtected = AccessTools.Method(
				typeof(AttackAreaHitPatch),
				nameof(IsProtectedDvergr));
			Label skipTarget = generator.DefineLabel();
			bool insertedLabel = false;
			bool insertedFilter = false;

			// Finds the first load, add one, store sequence on local 0 and labels it, so a branch
			// there skips the rest of the body for the current target and moves on to the next;
			// the Count - 3 bound keeps i + 3 in range.
			for (int i = 0; i < result.Count - 3; i++)
			{
				if (result[i].opcode == OpCodes.Ldloc_0
					&& result[i + 1].opcode == OpCodes.Ldc_I4_1
					&& result[i + 2].opcode == OpCodes.Add
					&& result[i + 3].opcode == OpCodes.Stloc_0)
				{
					result[i].labels.Add(skipTarget);
					insertedLabel = true;
					break;
				}
			}
			// Throwing makes the patch fail outright instead of emitting IL that branches to a
			// label that was never placed.
			if (!insertedLabel)
			{
				throw new InvalidOperationException(
					"AttackAreaHitPatch: Could not find area attack loop continuation.");
			}

			// The label was placed before this insertion; labels stay attached to their
			// instruction objects, so shifting indices here does not move it.
			for (int i = 0; i < result.Count - 1; i++)
			{
				if (!result[i].Calls(findHitObject)
					|| result[i + 1].opcode != OpCodes.Stloc_2)
				{
					continue;
				}

				// Inserted after the store so local 2 already holds the found object: argument 0
				// and local 2 are passed to IsProtectedDvergr, and a true result branches to the
				// label.
				result.InsertRange(
					i + 2,
					new[]
					{
						new CodeInstruction(OpCodes.Ldarg_0),
						new CodeInstruction(OpCodes.Ldloc_2),
						new CodeInstruction(OpCodes.Call, isProtected),
						new CodeInstruction(OpCodes.Brtrue, skipTarget)
					});
				insertedFilter = true;
				break;
			}
			if (!insertedFilter)
			{
				throw new InvalidOperationException(
					"AttackAreaHitPatch: Could not find area attack target registration.");
			}

			return result;
		}

		/// <summary>
		/// Returns false when immunity is off or the attacker is not a player, and true only for a
		/// target that has a Character component in the Dverger faction.
		/// </summary>
		private static bool IsProtectedDvergr(Attack attack, GameObject target)
		{
			if (!HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity.Value)
			{
				return false;
			}

			var owner = CharacterField.GetValue(attack) as Humanoid;

			if (!owner.IsPlayer())
			{
				return false;
			}

			var character = target.GetComponent<Character>();

			return character != null
				&& character.GetFaction() == Character.Faction.Dverger;
		}
	}
}
