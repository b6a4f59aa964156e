/*
 * Runs a server-side handshake for hiring a Dvergr, followed by an index of hire records across
 * the world. A client's Request reaches the server's OnRequest, which validates it, stores a Grant
 * keyed by the hiring character's id and sends a commit to whichever peer owns the companion's
 * record. That peer's OnCommit performs or confirms the hire and acknowledges, and the server's
 * OnAcknowledge records it and sends the result to the requester. Update retires expired grants,
 * probes owners that haven't answered and detects hires that landed without an acknowledge.
 * DvergrPersistentOwnership scans ZDOMan's full record dictionary to answer who owns which
 * companion, rebuilding its caches whenever the world instance changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HexDvergrAllies.Core.Features.Progression;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Server-authoritative hiring transaction for a character's single Dvergr companion.
    /// </summary>
    internal static class DvergrPactAuthority
    {
        /// <summary>
        /// The four routed RPC names: client to server request, server to record owner commit,
        /// owner to server acknowledge, server to client result.
        /// </summary>
        internal const string RequestRpc = "HexDvergrPactRequest";
        internal const string CommitRpc = "HexDvergrPactCommit";
        internal const string AcknowledgeRpc = "HexDvergrPactAcknowledge";
        internal const string ResultRpc = "HexDvergrPactResult";

        /// <summary>
        /// Keyed by the character id from the player record's s_playerID value, so a character
        /// holds at most one grant at a time.
        /// </summary>
        private static readonly Dictionary<long, Grant> Grants = new Dictionary<long, Grant>();

        /// <summary>
        /// Request is the client's request id, Peer the requesting peer, Owner the companion
        /// record's owner when the grant was made, Expires a ZNet time in ticks, and LastProbe the
        /// Time.time of the last commit resend.
        /// </summary>
        private sealed class Grant
        {
            internal long CharacterId;
            internal bool Starter;
            internal ZDOID Player;
            internal ZDOID Companion;
            internal long Request;
            internal long Peer;
            internal long Owner;
            internal long Expires;
            internal bool Accepted;
            internal float LastProbe;
        }

        private static ZDOMan _world;

        /// <summary>
        /// Any change of ZDOMan.instance drops every grant, so grants never carry over into another
        /// world session.
        /// </summary>
        private static void ResetIfNeeded()
        {
            if (_world == ZDOMan.instance)
            {
                return;
            }

            _world = ZDOMan.instance;
            Grants.Clear();
        }

        /// <summary>
        /// Server only, and it acts solely on grants whose Expires has already passed; unexpired
        /// grants are left to the handshake.
        /// </summary>
        internal static void Update()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            ResetIfNeeded();
            if (Grants.Count == 0)
            {
                return;
            }

            // Expired pairs are copied out first because the loop below removes from Grants, which
            // can't be done while enumerating it.
            var expired = new List<KeyValuePair<long, Grant>>();
            foreach (var pair in Grants)
            {
                if (pair.Value.Expires < ZNet.instance.GetTime().Ticks)
                {
                    expired.Add(pair);
                }
            }

            foreach (var pair in expired)
            {
                Grant grant = pair.Value;
                // An accepted grant past its extended expiry has nothing left to guard and is
                // simply dropped.
                if (grant.Accepted)
                {
                    Grants.Remove(pair.Key);
                    continue;
                }

                // A pending grant whose companion already names this character as hired owner
                // means the commit took effect without its acknowledge being handled, so it is
                // finalized as accepted.
                ZDO companionZdo = ZDOMan.instance.GetZDO(grant.Companion);
                if (companionZdo != null && DvergrCompanionState.IsHired(companionZdo) &&
                    DvergrCompanionState.GetOwnerPlayerId(companionZdo) == pair.Key)
                {
                    RecordAccepted(grant);
                    Reply(grant.Peer, grant.Player, grant.Companion, grant.Request, true);
                    Grants.Remove(pair.Key);
                    continue;
                }

                // The owner counts as gone only when it isn't the server itself and ZNet knows no
                // peer with that id; the hire is then reported as failed.
                bool ownerGone = grant.Owner != DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance) &&
                                 ZNet.instance.GetPeer(grant.Owner) == null;
                if (ownerGone)
                {
                    Reply(grant.Peer, grant.Player, grant.Companion, grant.Request, false);
                    Grants.Remove(pair.Key);
                }
                else if (Time.time - grant.LastProbe >= 2f)
                {
                    // Otherwise the commit is resent at most every 2 seconds; since Expires has
                    // passed, OnCommit will only report whether the hire is already in place and
                    // won't perform it.
                    grant.LastProbe = Time.time;
                    ZRoutedRpc.instance.InvokeRoutedRPC(grant.Owner, CommitRpc,
                        grant.Player, grant.Companion, grant.Request, grant.Expires);
                }
            }
        }

        /// <summary>
        /// Returns the player record's character id, or 0 when the record is missing, the sender
        /// doesn't own it, or neither a ready peer nor the local player has that ZDOID as its
        /// character. A peer sending another player's ZDOID fails the owner check and gets 0.
        /// </summary>
        internal static long AuthenticatePlayer(long sender, ZDOID playerId)
        {
            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
            bool peerOwnsCharacter = Player.m_localPlayer != null &&
                                     Player.m_localPlayer.GetZDOID() == playerId;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                peerOwnsCharacter |= peer.IsReady() && peer.m_characterID == playerId;
            }

            if (!peerOwnsCharacter || playerZdo == null || playerZdo.GetOwner() != sender)
            {
                return 0L;
            }

            return playerZdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// <summary>
        /// True for any pending grant, even an expired one, and for an accepted grant until its
        /// expiry; an accepted grant past expiry is removed and the answer falls to the persistent
        /// index.
        /// </summary>
        internal static bool HasCompanionOrPendingPact(long characterId)
        {
            ResetIfNeeded();
            if (Grants.TryGetValue(characterId, out Grant grant))
            {
                if (!grant.Accepted || grant.Expires >= ZNet.instance.GetTime().Ticks)
                {
                    return true;
                }
                Grants.Remove(characterId);
            }

            return DvergrPersistentOwnership.HasCompanion(characterId);
        }

        /// <summary>
        /// The request id is chosen by the caller; resending the same id lets the server treat it
        /// as a repeat instead of a new pact.
        /// </summary>
        internal static void Request(Player player, Character companion, long requestId)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance), RequestRpc,
                player.GetZDOID(), companion.GetComponent<ZNetView>().GetZDO().m_uid, requestId);
        }

        internal static void OnRequest(long sender, ZDOID playerId, ZDOID companionId, long requestId)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            ResetIfNeeded();
            long characterId = AuthenticatePlayer(sender, playerId);
            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
            ZDO companionZdo = ZDOMan.instance.GetZDO(companionId);
            // The prefab is looked up from the record, so the faction check works without a live
            // instance on the server.
            GameObject prefab = companionZdo != null ? ZNetScene.instance.GetPrefab(companionZdo.GetPrefab()) : null;
            var character = prefab ? prefab.GetComponent<Character>() : null;

            // An exact repeat of a stored request is deduplicated: an accepted one gets its
            // success resent, and a pending one is ignored so no second commit goes out.
            if (characterId != 0L && Grants.TryGetValue(characterId, out Grant existing) &&
                existing.Peer == sender && existing.Player == playerId &&
                existing.Request == requestId && existing.Companion == companionId)
            {
                if (existing.Accepted)
                {
                    Reply(sender, playerId, companionId, requestId, true);
                }
                return;
            }

            // Refused when authentication failed, the record or prefab is missing, the faction
            // isn't Dverger, no peer owns the record, it is already hired, or the player record is
            // more than 4 units away. characterId is checked first, so playerZdo is non-null when
            // Distance runs.
            if (characterId == 0L || companionZdo == null || !character ||
                character.GetFaction() != Character.Faction.Dverger ||
                companionZdo.GetOwner() == 0L || DvergrCompanionState.IsHired(companionZdo) ||
                Vector3.Distance(playerZdo.GetPosition(), companionZdo.GetPosition()) > 4f)
            {
                Reply(sender, playerId, companionId, requestId, false);
                return;
            }
            try
            {
                // Since && binds tighter than ||, this refuses a character that already has a
                // companion or live grant, or a starter Dvergr for which CanHire fails given its
                // bound character, the character's done global key and its consumed flag.
                if (HasCompanionOrPendingPact(characterId) ||
                    companionZdo.GetBool("hex_starter_dvergr", false) &&
                    !DvergrStarterEligibility.CanHire(
                        characterId,
                        companionZdo.GetLong("hex_starter_character", 0L),
                        ZoneSystem.instance.GetGlobalKey(DvergrStarterCharacterState.DoneKey(characterId)),
                        companionZdo.GetBool("hex_starter_consumed", false)))
                {
                    Reply(sender, playerId, companionId, requestId, false);
                    return;
                }
            }
            catch (Exception exception)
            {
                // The ownership index throws InvalidOperationException when world records are
                // unavailable; the request is then refused rather than granted unchecked.
                HexLog.LogError($"[Dvergr Pact] Persistent ownership validation failed: {exception}");
                Reply(sender, playerId, companionId, requestId, false);
                return;
            }

            // Owner is captured now so only that peer's acknowledge is matched later, and the
            // grant lives 15 seconds of network time.
            var grant = new Grant
            {
                CharacterId = characterId,
                Starter = companionZdo.GetBool("hex_starter_dvergr", false),
                Player = playerId,
                Companion = companionId,
                Request = requestId,
                Peer = sender,
                Owner = companionZdo.GetOwner(),
                Expires = ZNet.instance.GetTime().AddSeconds(15.0).Ticks
            };
            // HasCompanionOrPendingPact was false, so no live grant for this character is being
            // replaced.
            Grants[characterId] = grant;
            // The commit goes to the record's owner because OnCommit acts only where the view
            // reports IsOwner.
            ZRoutedRpc.instance.InvokeRoutedRPC(grant.Owner, CommitRpc,
                playerId, companionId, requestId, grant.Expires);
        }

        /// <summary>
        /// Runs on the companion's owner and answers only the server. A missing instance or a view
        /// that isn't valid or owned acknowledges false.
        /// </summary>
        internal static void OnCommit(long sender, ZDOID playerId, ZDOID companionId, long requestId,
            long expires)
        {
            if (sender != DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance))
            {
                return;
            }

            GameObject instance = ZNetScene.instance.FindInstance(companionId);
            var character = instance ? instance.GetComponent<Character>() : null;
            var view = character ? character.GetComponent<ZNetView>() : null;
            bool success = false;
            if (view && view.IsValid() && view.IsOwner())
            {
                ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
                ZDO characterZdo = view.GetZDO();
                long committedCharacter = playerZdo != null
                    ? playerZdo.GetLong(ZDOVars.s_playerID, 0L)
                    : 0L;
                // Checking for an existing hire first lets a resent commit for the same pact
                // report success without hiring again.
                success = committedCharacter != 0L &&
                          DvergrCompanionState.IsHired(characterZdo) &&
                          DvergrCompanionState.GetOwnerPlayerId(characterZdo) == committedCharacter;
                // The hire itself is attempted only before the server-set expiry, so late commits
                // after Update's probing can only confirm.
                if (!success && expires >= ZNet.instance.GetTime().Ticks)
                {
                    success = DvergrForgePactManager.CommitApproved(character, playerId);
                }
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AcknowledgeRpc,
                playerId, companionId, requestId, success);
        }

        /// <summary>
        /// Server only; the grant is found by the acknowledging peer matching its recorded Owner
        /// together with request, companion and player ids.
        /// </summary>
        internal static void OnAcknowledge(long sender, ZDOID playerId, ZDOID companionId,
            long requestId, bool success)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            Grant grant = null;
            foreach (Grant value in Grants.Values)
            {
                if (value.Owner == sender && value.Request == requestId &&
                    value.Companion == companionId && value.Player == playerId)
                {
                    grant = value;
                    break;
                }
            }
            // Repeated acknowledges for an accepted grant are dropped, so RecordAccepted and the
            // reply run once per pact.
            if (grant == null || grant.Accepted)
            {
                return;
            }

            long characterId = grant.CharacterId;
            if (success)
            {
                grant.Accepted = true;
                // Keeps the accepted grant for 15 more seconds, during which repeat requests get
                // success resent and HasCompanionOrPendingPact reports true.
                grant.Expires = ZNet.instance.GetTime().AddSeconds(15.0).Ticks;
                RecordAccepted(grant);
            }
            else
            {
                // A failed commit frees the character to request again at once.
                Grants.Remove(characterId);
            }
            Reply(grant.Peer, playerId, companionId, requestId, success);
        }

        /// <summary>
        /// Adds the companion to the hire index and, for a starter Dvergr, records the character's
        /// starter completion.
        /// </summary>
        private static void RecordAccepted(Grant grant)
        {
            DvergrPersistentOwnership.Track(grant.CharacterId, grant.Companion);
            if (grant.Starter)
            {
                DvergrStarterEncounterManager.RecordCompletion(grant.CharacterId);
            }
        }

        private static void Reply(long peer, ZDOID playerId, ZDOID companionId, long requestId, bool success)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ResultRpc, playerId, companionId, requestId, success);
        }
    }

    /// <summary>
    /// Server index of persistent hire records.  It includes unloaded companions.
    /// </summary>
    internal static class DvergrPersistentOwnership
    {
        /// <summary>
        /// ZDOMan's dictionary of every world record by id, reached through reflection.
        /// </summary>
        private static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        /// <summary>
        /// Stable hash codes of Dverger-faction prefabs, compared with record prefab hashes;
        /// rebuilt in GetRecords when ZNetScene.instance changes.
        /// </summary>
        private static readonly HashSet<int> DvergrPrefabs = new HashSet<int>();
        /// <summary>
        /// Starter record ids per bound character id; ids can go stale and are pruned by
        /// GetStarters.
        /// </summary>
        private static readonly Dictionary<long, List<ZDOID>> StartersByCharacter =
            new Dictionary<long, List<ZDOID>>();
        /// <summary>
        /// Hired companion ids per owning character id; stale ids stay and are re-checked on every
        /// read.
        /// </summary>
        private static readonly Dictionary<long, List<ZDOID>> HiresByCharacter =
            new Dictionary<long, List<ZDOID>>();
        /// <summary>
        /// The scene and world instances each cache was built for; a different instance forces a
        /// rebuild.
        /// </summary>
        private static ZNetScene _scene;
        private static ZDOMan _indexedWorld;
        private static ZDOMan _starterWorld;

        /// <summary>
        /// Server only; throws instead of returning nothing, so callers can't mistake missing data
        /// for no companions. It also refreshes DvergrPrefabs, which the index scans filter on,
        /// before yielding any record.
        /// </summary>
        private static IEnumerable<ZDO> GetRecords()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null || ObjectsField == null)
            {
                throw new InvalidOperationException("Persistent companion ownership requires the server's world records.");
            }

            if (_scene != ZNetScene.instance)
            {
                _scene = ZNetScene.instance;
                DvergrPrefabs.Clear();
                foreach (GameObject prefab in _scene.m_prefabs)
                {
                    var character = prefab ? prefab.GetComponent<Character>() : null;
                    if (character && character.GetFaction() == Character.Faction.Dverger)
                    {
                        DvergrPrefabs.Add(prefab.name.GetStableHashCode());
                    }
                }
            }

            var records = ObjectsField.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (records == null)
            {
                throw new InvalidOperationException("Valheim world record dictionary is unavailable.");
            }
            return records.Values;
        }

        /// <summary>
        /// Scans all records once per ZDOMan instance for Dvergr prefabs flagged as starters.
        /// </summary>
        private static void EnsureStarterIndex()
        {
            if (_starterWorld == ZDOMan.instance)
            {
                return;
            }

            StartersByCharacter.Clear();
            foreach (ZDO zdo in GetRecords())
            {
                if (zdo.IsValid() && DvergrPrefabs.Contains(zdo.GetPrefab()) &&
                    zdo.GetBool("hex_starter_dvergr", false))
                {
                    AddStarter(zdo);
                }
            }
            // Marked as built only after a full scan, so a throw from GetRecords leaves the build
            // to be retried next call.
            _starterWorld = ZDOMan.instance;
        }

        /// <summary>
        /// Files the record under its hex_starter_character value, 0 when unset, ignoring an id
        /// already listed.
        /// </summary>
        private static void AddStarter(ZDO zdo)
        {
            long characterId = zdo.GetLong("hex_starter_character", 0L);
            if (!StartersByCharacter.TryGetValue(characterId, out List<ZDOID> ids))
            {
                ids = new List<ZDOID>();
                StartersByCharacter.Add(characterId, ids);
            }
            if (!ids.Contains(zdo.m_uid))
            {
                ids.Add(zdo.m_uid);
            }
        }

        /// <summary>
        /// Building the index first keeps the add from being wiped by a later first scan; if the
        /// scan already found this record, the add is a no-op.
        /// </summary>
        internal static void TrackStarter(ZDO zdo)
        {
            EnsureStarterIndex();
            AddStarter(zdo);
        }

        /// <summary>
        /// Returns the character's starter records that still exist, are valid, flagged and bound
        /// to it, pruning the rest. Walking backwards keeps RemoveAt from skipping entries, so
        /// results come out in reverse insertion order.
        /// </summary>
        internal static List<ZDO> GetStarters(long characterId)
        {
            EnsureStarterIndex();
            var results = new List<ZDO>();
            if (!StartersByCharacter.TryGetValue(characterId, out List<ZDOID> ids))
            {
                return results;
            }
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(ids[i]);
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool("hex_starter_dvergr", false) ||
                    zdo.GetLong("hex_starter_character", 0L) != characterId)
                {
                    ids.RemoveAt(i);
                    continue;
                }
                results.Add(zdo);
            }
            return results;
        }

        /// <summary>
        /// Not indexed: every call scans all records, and no prefab filter applies.
        /// </summary>
        internal static List<ZDO> GetStarterTombstones(long characterId)
        {
            var results = new List<ZDO>();
            foreach (ZDO zdo in GetRecords())
            {
                if (zdo.IsValid() && zdo.GetBool("hex_starter_tombstone", false) &&
                    zdo.GetLong("hex_starter_character", 0L) == characterId)
                {
                    results.Add(zdo);
                }
            }
            return results;
        }

        /// <summary>
        /// Builds the hire index for the current world on first use, then requires a tracked id
        /// that still resolves to a record hired by this character. With ids [A, B], where A has
        /// been unhired since indexing and B is still hired by it, the answer is true.
        /// </summary>
        internal static bool HasCompanion(long characterId)
        {
            if (_indexedWorld != ZDOMan.instance)
            {
                HiresByCharacter.Clear();
                foreach (ZDO zdo in GetRecords())
                {
                    if (zdo.IsValid() && DvergrPrefabs.Contains(zdo.GetPrefab()) &&
                        DvergrCompanionState.IsHired(zdo))
                    {
                        Track(DvergrCompanionState.GetOwnerPlayerId(zdo), zdo.m_uid);
                    }
                }
                _indexedWorld = ZDOMan.instance;
            }

            if (!HiresByCharacter.TryGetValue(characterId, out List<ZDOID> ids))
            {
                return false;
            }

            foreach (ZDOID id in ids)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && DvergrCompanionState.IsHired(zdo) &&
                    DvergrCompanionState.GetOwnerPlayerId(zdo) == characterId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called only to build the index; its boolean result isn't needed here.
        /// </summary>
        internal static List<ZDO> GetHiredCompanions(long characterId)
        {
            HasCompanion(characterId);
            var owned = new List<ZDO>();
            if (HiresByCharacter.TryGetValue(characterId, out List<ZDOID> ids))
            {
                foreach (ZDOID id in ids)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo != null && DvergrCompanionState.IsHired(zdo) &&
                        DvergrCompanionState.GetOwnerPlayerId(zdo) == characterId)
                    {
                        owned.Add(zdo);
                    }
                }
            }
            return owned;
        }

        /// <summary>
        /// Appends an id without a duplicate; it doesn't check the record or build the index.
        /// </summary>
        internal static void Track(long characterId, ZDOID companionId)
        {
            if (!HiresByCharacter.TryGetValue(characterId, out List<ZDOID> ids))
            {
                ids = new List<ZDOID>();
                HiresByCharacter.Add(characterId, ids);
            }
            if (!ids.Contains(companionId))
            {
                ids.Add(companionId);
            }
        }

        /// <summary>
        /// A starter with no stored health reads as alive through the default 1; only a stored
        /// value of 0 or less counts as dead.
        /// </summary>
        internal static bool HasLivingStarter(long characterId)
        {
            foreach (ZDO starter in GetStarters(characterId))
            {
                if (starter.GetFloat(ZDOVars.s_health, 1f) > 0f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
