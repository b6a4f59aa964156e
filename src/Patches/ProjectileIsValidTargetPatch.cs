/*
 * Makes Dverger characters invalid targets for player-owned projectiles while player damage
 * immunity is on. It does this by setting the result to false and skipping vanilla IsValidTarget;
 * every other case falls through to vanilla.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(
        typeof(Projectile),
        nameof(Projectile.IsValidTarget))]
    internal static class
        ProjectileIsValidTargetPatch
    {
        private static bool Prefix(
            IDestructible destr,
            Character ___m_owner,
            ref bool __result)
        {
            if (!HexDvergrAlliesConfiguration
                .EnablePlayerDamageImmunity
                .Value)
            {
                return true;
            }

            if (___m_owner == null ||
                !___m_owner.IsPlayer())
            {
                return true;
            }

            // Destructibles that are not characters fail this cast and stay valid.
            Character target =
                destr as Character;

            if (target == null ||
                target.GetFaction() !=
                Character.Faction.Dverger)
            {
                return true;
            }

            __result = false;

            return false;
        }
    }
}
