/*
 * Keeps a per-session map from a player's ID to the ZDOID of the Dvergr that player hired, and
 * runs the per-character setup that fills it. Initialize runs for each character: it registers
 * RPCs, lets the owning client settle pending unhires and reset behavior, and caches companions
 * whose ZDO already marks them hired. Lookups go through TryGetHiredCompanion, which checks the
 * cached entry against the companion's ZDO flags and drops it when they no longer match. Deaths
 * and RemoveHireCache take entries out, and ResetSessionState empties the map together with the
 * follow manager's session state.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Assets;
using HexDvergrAllies.Core.Networking;
using UnityEngine;
using HexDvergrAllies.Core.Monoscripts;
using System;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionManager
    {
        /// <summary>
        /// Maps a player ID to a companion ZDOID, so it holds at most one companion per player. It
        /// is static, so entries survive scene changes until ResetSessionState clears them.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> _hiredCompanions = new Dictionary<long, ZDOID>();

        // =========================[ INITIALIZATION ]=========================
        internal static void Initialize(Character character)
        {
            // Characters of any other faction are left untouched, so callers may pass any
            // Character.
            if (character.GetFaction() != Character.Faction.Dverger) { return; }

            ZNetView zNetView = character.GetComponent<ZNetView>();

            if (!zNetView || !zNetView.IsValid())
            {
                Plugin.Log.LogWarning($"[Dvergr Companion] Initialize failed: Dvergr={character.name}, Reason=Invalid ZNetView");
                return;
            }

            // RPCs are registered on every client that loads this Dvergr, not only the owner, and
            // before any hire state is read.
            DvergrRpcManager.RegisterCharacterRpcs(zNetView, character);

            ZDO zdo = zNetView.GetZDO();

            // Only the client that owns the ZDO settles a pending unhire or resets behavior, so
            // these steps run on one client only.
            if (DvergrCompanionState.IsUnhirePending(zdo) &&
                zNetView.IsOwner())
            {
                DvergrCompanionUnhireManager.ProcessPendingUnhire(character);
            }

            // Hire state is read from the ZDO again here instead of being kept from before the
            // pending-unhire step.
            if (!DvergrCompanionState.IsHired(zdo) &&
                zNetView.IsOwner())
            {
                DvergrCompanionBehaviorManager.ResetBehavior(
                        character,
                        character.GetComponent<MonsterAI>()
                    );
            }

            if (DvergrCompanionState.IsHired(zdo))
            {
                InitializeCompanion(character);

                long ownerPlayerId = DvergrCompanionState.GetOwnerPlayerId(zdo);

                // An owner ID of 0 means no owner is recorded, so nothing is cached.
                if (ownerPlayerId != 0L)
                {
                    // The first hired Dvergr seen for a player wins; a later one with a different
                    // ZDOID is only logged, and the cached entry is kept.
                    if (!_hiredCompanions.TryGetValue(ownerPlayerId, out ZDOID cachedZdo))
                    {
                        _hiredCompanions[ownerPlayerId] = zdo.m_uid;

                        Plugin.Log.LogInfo(
                                $"[Dvergr Companion] Existing hire cached: PlayerID={ownerPlayerId}, DvergrZDO={zdo.m_uid}"
                            );
                    }
                    else if (cachedZdo != zdo.m_uid)
                    {
                        Plugin.Log.LogWarning(
                                $"[Dvergr Companion] Multiple existing hires detected: PlayerID={ownerPlayerId}, Cached={cachedZdo}, Additional={zdo.m_uid}"
                            );
                    }
                }
            }

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                Plugin.Log.LogInfo($"[Dvergr Companion] Initialized: Dvergr={character.name}, ZDO={zdo.m_uid}, IsOwner={zNetView.IsOwner()}, IsHired={DvergrCompanionState.IsHired(zdo)}");
            }
        }
        /// <summary>
        /// Reads the hire from the character's ZDO rather than from the cache, and returns false
        /// for destroyed objects or an invalid ZNetView.
        /// </summary>
        internal static bool IsHiredByPlayer(Character character, Player player)
        {
            if (!character || !player) { return false; }

            ZNetView zNetView = character.GetComponent<ZNetView>();
            if (!zNetView || !zNetView.IsValid()) { return false; }

            ZDO zdo = zNetView.GetZDO();

            return DvergrCompanionState.IsHired(zdo) &&
                   DvergrCompanionState.GetOwnerPlayerId(zdo) == player.GetPlayerID();
        }
        internal static bool HasHiredCompanion(Player player)
        {
            if (!player) { return false; }

            // Goes through the validating lookup, so a stale entry is pruned as a side effect.
            return TryGetHiredCompanion(player.GetPlayerID(), out _);
        }
        internal static bool TryGetHiredCompanionId(Player player, out ZDOID companionId)
        {
            // Set first so the out value is ZDOID.None when player is null and the lookup is
            // skipped.
            companionId = ZDOID.None;

            return player && TryGetHiredCompanion(player.GetPlayerID(), out companionId);
        }

        internal static void ResetSessionState()
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Session state reset: CachedHires={_hiredCompanions.Count}, FollowLogs={DvergrCompanionFollowManager.FollowLogCount}, MissingOwners={DvergrCompanionFollowManager.MissingOwnerCount}");
            }

            // Cleared after the log line so the log reports the count being discarded.
            _hiredCompanions.Clear();

            DvergrCompanionFollowManager.ResetSessionState();
        }

        internal static void OnCompanionDeath(Character character)
        {
            ZNetView zNetView = character.GetComponent<ZNetView>();

            // Only the ZDO owner clears the hire flags, so the writes happen once rather than on
            // each client that sees the death.
            if (!zNetView ||
                !zNetView.IsValid() ||
                !zNetView.IsOwner())
            {
                return;
            }

            ZDO zdo = zNetView.GetZDO();

            if (!zdo.GetBool("HexDvergr_IsHired", false))
            {
                return;
            }

            // The owner ID is read before the flags are zeroed; otherwise the cache removal below
            // would look up player 0.
            long ownerPlayerId =
                zdo.GetLong("HexDvergr_HiredBy", 0L);

            zdo.Set("HexDvergr_IsHired", false);
            zdo.Set("HexDvergr_HiredBy", 0L);

            // Called without logRemoval, so this path writes no removal log line; the death log
            // below covers it.
            RemoveHireCache(
                ownerPlayerId,
                zdo.m_uid);

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Companion died: PlayerID={ownerPlayerId}, DvergrZDO={zdo.m_uid}, Hire released");
            }
        }

        internal static Player ResolvePlayer(ZDOID playerId)
        {
            if (ZNetScene.instance == null) { return null; }

            GameObject playerObject = ZNetScene.instance.FindInstance(playerId);

            // Null when the scene isn't loaded or the player object isn't instantiated on this
            // client.
            return !playerObject ? null : playerObject.GetComponent<Player>();
        }
        // ==========================[ HIRE CACHE ]==========================
        internal static bool TryGetHiredCompanion(long playerId, out ZDOID companionId)
        {
            if (!_hiredCompanions.TryGetValue(playerId, out companionId)) { return false; }

            // Without a ZDO manager or a loaded ZDO, the entry can't be checked and is trusted as
            // it stands.
            if (ZDOMan.instance == null) { return true; }

            ZDO companionZdo = ZDOMan.instance.GetZDO(companionId);

            if (companionZdo == null) { return true; }

            bool isHired =
                companionZdo.GetBool("HexDvergr_IsHired", false);

            long companionOwner =
                companionZdo.GetLong("HexDvergr_HiredBy", 0L);

            // The entry stays valid only while the ZDO still says hired and names this same
            // player. For example, a cached companion whose HexDvergr_HiredBy now reads 0 is
            // dropped, and false is returned.
            if (isHired &&
                companionOwner == playerId)
            {
                return true;
            }

            _hiredCompanions.Remove(playerId);

            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Stale hire cache removed: PlayerID={playerId}, DvergrZDO={companionId}");

            return false;
        }
        internal static void CacheHiredCompanion(
                long ownerPlayerId,
                ZDOID companionId)
        {
            // Overwrites any earlier entry for the player without checks.
            _hiredCompanions[ownerPlayerId] = companionId;
        }
        internal static void RemoveHireCache(
                long ownerPlayerId,
                ZDOID companionId,
                bool logRemoval = false)
        {
            // Removes the entry only when it points at this companion, so releasing an older
            // Dvergr doesn't erase a newer hire for the same player.
            if (_hiredCompanions.TryGetValue(
                    ownerPlayerId,
                    out ZDOID cachedCompanionId)
                &&
                cachedCompanionId == companionId)
            {
                _hiredCompanions.Remove(ownerPlayerId);

                if (logRemoval && HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    Plugin.Log.LogInfo(
                            $"[Dvergr Companion] Hire cache removed: PlayerID={ownerPlayerId}, DvergrZDO={companionId}"
                        );
                }
            }

            // Follow state for the companion is removed whether or not a cache entry matched.
            DvergrCompanionFollowManager.RemoveFollowState(companionId);
        }
    }
}
