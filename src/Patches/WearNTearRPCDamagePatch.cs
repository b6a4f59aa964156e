using HarmonyLib;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(
        typeof(WearNTear),
        nameof(WearNTear.RPC_Damage))]
    internal static class
        WearNTearRPCDamagePatch
    {
        /// <summary>
        /// With immunity on, player damage to any structure inside a Dvergr area is dropped
        /// entirely. Other attackers and locations are unchanged.
        /// </summary>
        private static bool Prefix(
            WearNTear __instance,
            HitData hit)
        {
            if (!HexDvergrAlliesConfiguration
                .EnablePlayerDamageImmunity.Value)
            {
                return true;
            }

            Character attacker = hit.GetAttacker();

            if (attacker == null ||
                !attacker.IsPlayer())
            {
                return true;
            }

            return !PrivateArea.InsideFactionArea(
                __instance.transform.position,
                Character.Faction.Dverger);
        }
    }
}
