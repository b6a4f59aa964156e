/*
 * Gives companion code three shared helpers: a reflection-bound call for the server's peer id, a
 * lookup of the world record for a player's hired companion, and setup of the companion component
 * on a character.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Monoscripts;
using HexDvergrAllies.Core.Networking;
using HexDvergrAllies.Core.Features.Progression;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionManager
    {
        /// <summary>
        /// Bound once through reflection as an open delegate, so callers pass the ZRoutedRpc
        /// instance as its argument.
        /// </summary>
        internal static readonly Func<ZRoutedRpc, long> GetServerPeerID =
            (Func<ZRoutedRpc, long>)Delegate.CreateDelegate(
                typeof(Func<ZRoutedRpc, long>),
                AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));

        /// <summary>
        /// Gives false with a null record both when the player has no hired companion id and when
        /// that id resolves to no record in ZDOMan.
        /// </summary>
        internal static bool TryGetHiredCompanionZDO(Player player, out ZDO companionZdo)
        {
            companionZdo = null;

            if (!TryGetHiredCompanionId(player, out ZDOID companionId))
            {
                return false;
            }

            companionZdo = ZDOMan.instance.GetZDO(companionId);

            return companionZdo != null;
        }

        internal static void InitializeCompanion(Character character)
        {
            DvergrCompanionComponent component = character.GetComponent<DvergrCompanionComponent>();

            // An existing component is reused rather than duplicated, and Initialize runs either
            // way, so calling this again on the same character is harmless.
            if (!component)
            {
                component = character.gameObject.AddComponent<DvergrCompanionComponent>();
            }

            component.Initialize(character);
        }

    }
}
