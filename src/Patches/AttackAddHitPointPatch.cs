/*
 * Stops a player's attack from registering a hit on any Dverger-faction character while damage
 * immunity is on; returning false skips AddHitPoint, and every other case lets it run.
 */
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(Attack), "AddHitPoint")]
    internal static class AttackAddHitPointPatch
    {
        /// <summary>
        /// Harmony fills the triple-underscore parameter with the attack's private m_character
        /// field.
        /// </summary>
        private static bool Prefix(Humanoid ___m_character, GameObject go)
        {
            if (!HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity.Value)
            {
                return true;
            }

            if (!___m_character.IsPlayer())
            {
                return true;
            }

            var target = go.GetComponent<Character>();

            if (target == null)
            {
                return true;
            }

            if (target.GetFaction() == Character.Faction.Dverger)
            {
                return false;
            }

            return true;
        }
    }
}
