/*
 * Tracks one character's starter dvergr through flags on the dvergr's ZDO and a per-character
 * world global key. The starter flag marks the dvergr, a stored character id says whom it was
 * placed for, and a consumed flag marks its free pact as used. Hire checks combine these values
 * with the per-character done key and leave the decision to DvergrStarterEligibility. Accepting
 * the pact sets the consumed flag and routes an RPC with the player and dvergr ids to the server
 * peer.
 */
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.Features.Progression
{
    internal static class DvergrStarterCharacterState
    {
        internal const string StarterKey = "hex_starter_dvergr";
        internal const string CharacterKey = "hex_starter_character";
        internal const string ConsumedKey = "hex_starter_consumed";

        internal static string WorldPrefix(long characterId) => DvergrStarterEligibility.WorldPrefix(characterId);
        /// <summary>
        /// Per-character key that ends the starter flow, built from the same prefix the encounter
        /// uses for its own keys.
        /// </summary>
        internal static string DoneKey(long characterId) => WorldPrefix(characterId) + "done";

        internal static bool HasCompleted(Player player)
        {
            return player && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(DoneKey(player.GetPlayerID()));
        }

        internal static bool HasAcceptedStarter(Player player)
        {
            ZDO starter;
            // Only the player's currently hired companion is checked, and it must carry the
            // starter flag, be hired and be owned by this player.
            if (!player || !DvergrCompanionManager.TryGetHiredCompanionZDO(player, out starter)) return false;
            if (!starter.GetBool(StarterKey, false) || !DvergrCompanionState.IsHired(starter)
                || DvergrCompanionState.GetOwnerPlayerId(starter) != player.GetPlayerID())
            {
                return false;
            }
            // A missing character id reads as 0, which any player passes, so an untagged starter
            // still counts as accepted.
            long characterId = starter.GetLong(CharacterKey, 0L);
            return characterId == 0L || characterId == player.GetPlayerID();
        }

        internal static bool IsStarter(Character character)
        {
            ZNetView view = character ? character.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetBool(StarterKey, false);
        }

        internal static bool IsProtected(Character character)
        {
            // Protected means a starter that is neither hired nor already consumed. Once either
            // happens, the protection ends.
            if (!IsStarter(character)) return false;
            ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
            return !DvergrCompanionState.IsHired(zdo) && !zdo.GetBool(ConsumedKey, false);
        }

        internal static bool CanHire(Player player, Character character)
        {
            // Non-starter characters are never restricted here, so the starter rules only apply to
            // the tagged dvergr.
            if (!IsStarter(character)) return true;
            if (!player) return false;
            ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
            // The owner id is 0 when the key was never written. It is passed on unchanged for the
            // eligibility rules to judge.
            long ownerId = zdo.GetLong(CharacterKey, 0L);
            return DvergrStarterEligibility.CanHire(player.GetPlayerID(), ownerId, HasCompleted(player),
                zdo.GetBool(ConsumedKey, false));
        }

        internal static bool HasFreePact(Player player, Character character)
        {
            return IsStarter(character) && CanHire(player, character)
                && !character.GetComponent<ZNetView>().GetZDO().GetBool(ConsumedKey, false);
        }

        internal static void OnPactAccepted(Player player, Character character)
        {
            if (!IsStarter(character)) return;
            ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
            // The consumed flag is written before the RPC, so HasFreePact turns false locally
            // right away.
            zdo.Set(ConsumedKey, true);
            ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrStarterAccepted", player.GetZDOID(), zdo.m_uid);
        }
    }
}
