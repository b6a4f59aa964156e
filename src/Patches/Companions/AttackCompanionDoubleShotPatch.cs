/*
 * Makes hired Dverger-faction companions fire two projectiles per burst from the CrossbowArbalest.
 * The prefix saves the attack's projectile count in Harmony state before raising it, and the
 * postfix restores it afterwards.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    internal static partial class AttackCompanionDoubleShotPatch
    {
        private static void Prefix(Attack __instance, out int __state)
        {
            __state = __instance.m_projectiles;

            Humanoid human = CharacterField.Invoke(__instance);

            ItemDrop.ItemData weapon = WeaponField.Invoke(__instance);

            if (!human ||
                !DvergrCompanionState.IsHired(human) ||
                human.GetFaction() != Character.Faction.Dverger ||
                weapon == null ||
                weapon.m_dropPrefab.name != "CrossbowArbalest")
            {
                return;
            }

            __instance.m_projectiles = 2;
        }

        private static void Postfix(Attack __instance, int __state)
        {
            // This runs whether or not the prefix changed anything, and restoring the count keeps
            // the shared Attack from staying at 2 for later bursts.
            __instance.m_projectiles = __state;
        }
    }
}
