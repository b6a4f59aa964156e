/*
 * Copies a local player's shield staff cast onto that player's hired Dvergr companion. After an
 * Aoe finishes initiating, it checks that the effect is the shield staff's area prefab, then
 * applies the shield status effect to the companion with the Aoe's level and the caster's skill
 * level.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
	[HarmonyPatch(typeof(Aoe), "Initiate")]
	internal static class AoeCompanionShieldPatch
	{
		private static readonly int ShieldHash =
			"Staff_shield".GetStableHashCode();

		private static readonly AccessTools.FieldRef<Aoe, Character> OwnerField =
			AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
		private static readonly AccessTools.FieldRef<Aoe, int> LevelField =
			AccessTools.FieldRefAccess<Aoe, int>("m_level");

		private static void Postfix(Aoe __instance)
		{
			// Spawned objects carry a "(Clone)" suffix, so it is removed before comparing against
			// the prefab name.
			string prefabName = __instance.gameObject.name
				.Replace("(Clone)", "")
				.Trim();
			if (prefabName != "staff_shield_aoe")
			{
				return;
			}

			var owner = OwnerField(__instance) as Player;
			// Only the casting player's own client continues past this point.
			if (!owner || owner != Player.m_localPlayer)
			{
				return;
			}
			if (!DvergrCompanionManager.TryGetHiredCompanionId(
				owner,
				out ZDOID id))
			{
				return;
			}

			// Returns when the companion's object is not currently loaded on this client.
			GameObject instance = ZNetScene.instance.FindInstance(id);
			if (!instance)
			{
				return;
			}
			var companion = instance.GetComponent<Character>();
			if (!DvergrCompanionManager.IsHiredByPlayer(companion, owner)
				|| companion.IsDead())
			{
				return;
			}

			int level = LevelField(__instance);
			float skill =
				owner.GetSkillLevel(__instance.m_skill);
			companion.GetSEMan().AddStatusEffect(
				ShieldHash,
				resetTime: true,
				itemLevel: level,
				skillLevel: skill,
				itemIndex: -1);
		}
	}
}
