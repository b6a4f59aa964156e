using System;
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Monoscripts;
using HexDvergrAllies.Core.Networking;
using HexDvergrAllies.Core.Features.Progression;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Local, session-scoped cache mapping a player id to one hired companion. It is separate from
    /// the server's persistent index.
    /// </summary>
    internal static class DvergrCompanionManager
    {
        /// <summary>
        /// Binds a non-public instance method once as an open delegate. Callers pass the ZRoutedRpc
        /// instance as the argument.
        /// </summary>
        internal static readonly Func<ZRoutedRpc, long> GetServerPeerID =
            (Func<ZRoutedRpc, long>)Delegate.CreateDelegate(
                typeof(Func<ZRoutedRpc, long>),
                AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
        private static readonly Dictionary<long, ZDOID> _hiredCompanions =
            new Dictionary<long, ZDOID>();

        internal static void Initialize(Character character)
        {
            if (character.GetFaction() != Character.Faction.Dverger)
            {
                return;
            }

            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                HexLog.LogWarning($"[Dvergr Companion] Initialize failed: Dvergr={character.name}, Reason=Invalid ZNetView");
                return;
            }

            DvergrRpcManager.RegisterCharacterRpcs(view, character);

            ZDO zdo = view.GetZDO();
            // Only the owning instance changes companion state. IsHired is read again afterwards,
            // so if the pending unhire cleared the hire, the behavior is also reset in this same
            // call.
            if (DvergrCompanionState.IsUnhirePending(zdo) && view.IsOwner())
            {
                DvergrCompanionUnhireManager.ProcessPendingUnhire(character);
            }

            if (!DvergrCompanionState.IsHired(zdo) && view.IsOwner())
            {
                DvergrCompanionBehaviorManager.ResetBehavior(character,
                    character.GetComponent<MonsterAI>());
            }

            if (DvergrCompanionState.IsHired(zdo))
            {
                InitializeCompanion(character);

                long ownerPlayerId = DvergrCompanionState.GetOwnerPlayerId(zdo);
                if (ownerPlayerId != 0L)
                {
                    // The first companion seen for a player is cached. Any additional hire is only
                    // logged, never cached.
                    if (!_hiredCompanions.TryGetValue(ownerPlayerId, out ZDOID cachedCompanionId))
                    {
                        _hiredCompanions[ownerPlayerId] = zdo.m_uid;
                        HexLog.LogInfo($"[Dvergr Companion] Existing hire cached: PlayerID={ownerPlayerId}, DvergrZDO={zdo.m_uid}");
                    }
                    else if (cachedCompanionId != zdo.m_uid)
                    {
                        HexLog.LogWarning($"[Dvergr Companion] Multiple existing hires detected: PlayerID={ownerPlayerId}, Cached={cachedCompanionId}, Additional={zdo.m_uid}");
                    }
                }
            }

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Initialized: Dvergr={character.name}, ZDO={zdo.m_uid}, IsOwner={view.IsOwner()}, IsHired={DvergrCompanionState.IsHired(zdo)}");
            }
        }
        internal static bool IsHiredByPlayer(Character character, Player player)
        {
            if (!character || !player)
            {
                return false;
            }

            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();

            return DvergrCompanionState.IsHired(zdo) &&
                DvergrCompanionState.GetOwnerPlayerId(zdo) == player.GetPlayerID();
        }

        internal static bool HasHiredCompanion(Player player)
        {
            if (!player)
            {
                return false;
            }

            return TryGetHiredCompanion(player.GetPlayerID(), out _);
        }

        internal static bool TryGetHiredCompanionId(Player player, out ZDOID companionId)
        {
            companionId = ZDOID.None;
            return player && TryGetHiredCompanion(player.GetPlayerID(), out companionId);
        }

        internal static void ResetSessionState()
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Session state reset: CachedHires={_hiredCompanions.Count}, FollowLogs={DvergrCompanionFollowManager.FollowLogCount}, MissingOwners={DvergrCompanionFollowManager.MissingOwnerCount}");
            }

            _hiredCompanions.Clear();
            DvergrCompanionFollowManager.ResetSessionState();
        }
        internal static void OnCompanionDeath(Character character)
        {
            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            // Only the owner releases the hire, so other instances do not race to write the
            // record. The cache removal is done without logging.
            if (!zdo.GetBool("HexDvergr_IsHired", false))
            {
                return;
            }

            long ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy", 0L);

            zdo.Set("HexDvergr_IsHired", false);
            zdo.Set("HexDvergr_HiredBy", 0L);
            RemoveHireCache(ownerPlayerId, zdo.m_uid, false);

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Companion died: PlayerID={ownerPlayerId}, DvergrZDO={zdo.m_uid}, Hire released");
            }
        }


        internal static bool TryGetHiredCompanionZDO(Player player, out ZDO companionZdo)
        {
            companionZdo = null;

            if (!TryGetHiredCompanionId(player, out ZDOID companionId))
            {
                return false;
            }

            // Null when the companion record is not loaded on this instance, even though the cache
            // still holds its id.
            companionZdo = ZDOMan.instance.GetZDO(companionId);

            return companionZdo != null;
        }

        internal static Player ResolvePlayer(ZDOID playerId)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            GameObject playerObject = ZNetScene.instance.FindInstance(playerId);

            return playerObject ? playerObject.GetComponent<Player>() : null;
        }

        internal static bool TryGetHiredCompanion(long playerId, out ZDOID companionId)
        {
            if (!_hiredCompanions.TryGetValue(playerId, out companionId))
            {
                return false;
            }

            // When the record cannot be checked, the cached id is trusted. The entry is dropped
            // only when a loaded record disagrees with it.
            if (ZDOMan.instance == null)
            {
                return true;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(companionId);
            if (zdo == null)
            {
                return true;
            }

            bool stillHired = zdo.GetBool("HexDvergr_IsHired", false);
            long hiredBy = zdo.GetLong("HexDvergr_HiredBy", 0L);
            if (stillHired && hiredBy == playerId)
            {
                return true;
            }

            _hiredCompanions.Remove(playerId);

            HexLog.LogInfo($"[Dvergr Companion] Stale hire cache removed: PlayerID={playerId}, DvergrZDO={companionId}");

            return false;
        }
        internal static void InitializeCompanion(Character character)
        {
            DvergrCompanionComponent component = character.GetComponent<DvergrCompanionComponent>();

            // The component is added at most once. Initialize runs on every call.
            if (!component)
            {
                component = character.gameObject.AddComponent<DvergrCompanionComponent>();
            }

            component.Initialize(character);
        }

        internal static void CacheHiredCompanion(long ownerPlayerId, ZDOID companionId)
        {
            _hiredCompanions[ownerPlayerId] = companionId;
        }
        internal static void RemoveHireCache(long ownerPlayerId, ZDOID companionId, bool logRemoval = false)
        {
            // The entry is removed only if it still points to this companion, so a newer hire for
            // the same player is kept. Follow state is cleared either way.
            if (_hiredCompanions.TryGetValue(ownerPlayerId, out ZDOID cachedCompanionId) && cachedCompanionId == companionId)
            {
                _hiredCompanions.Remove(ownerPlayerId);
                if (logRemoval && HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo($"[Dvergr Companion] Hire cache removed: PlayerID={ownerPlayerId}, DvergrZDO={companionId}");
                }
            }

            DvergrCompanionFollowManager.RemoveFollowState(companionId);
        }

    }
}
