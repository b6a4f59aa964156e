using HexDvergrAllies.Core.Monoscripts;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Dismisses companions by one of two routes: a nearby unhire RPC on the companion's view, or a
    /// server-routed remote unhire that copes with the companion being loaded on its owner, loaded
    /// on the server, or not loaded at all.
    /// </summary>
    internal static partial class DvergrCompanionUnhireManager
    {
        internal static void RequestRemoteUnhire(Player player)
        {
            if (!player || !DvergrCompanionManager.TryGetHiredCompanionId(player, out ZDOID companionId))
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance), "HexDvergrRemoteUnhire", player.GetZDOID(), companionId);
        }

        /// <summary>
        /// Sent to the companion's ZNetView; Unhire handles it on the peer that owns that view.
        /// </summary>
        internal static void RequestUnhire(Player player, Character character)
        {
            if (!player || !character)
            {
                return;
            }
            ZNetView components = character.GetComponent<ZNetView>();
            if (!components || !components.IsValid())
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning("[Dvergr Companion] Unhire request rejected: Invalid ZNetView for Character=" + character.name);
                }
                return;
            }
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Sending unhire RPC: DvergrZDO={components.GetZDO().m_uid}, PlayerZDO={player.GetZDOID()}");
            }
            components.InvokeRPC("HexDvergrUnhire", player.GetZDOID());
        }

        /// <summary>
        /// Only the owner of the companion's view acts, so a single peer changes its ZDO.
        /// </summary>
        internal static void Unhire(Character character, long sender, ZDOID playerId)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (!zdo.GetBool("HexDvergr_IsHired", false))
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo("[Dvergr Companion] Unhire request ignored: Dvergr=" + character.name + ", Reason=Not hired");
                }
                return;
            }
            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
            // The sender must own the player's ZDO, so a peer cannot unhire on another player's
            // behalf.
            if (playerZdo == null || playerZdo.GetOwner() != sender)
            {
                return;
            }
            // The player must resolve on this peer, because ownership is compared against that
            // player's ID.
            Player player = DvergrCompanionManager.ResolvePlayer(playerId);
            if (!player)
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo($"[Dvergr Companion] Unhire request ignored: Dvergr={character.name}, PlayerZDO={playerId}, Reason=Player missing or out of range");
                }
                return;
            }
            long hiredBy = zdo.GetLong("HexDvergr_HiredBy", 0L);
            if (hiredBy != player.GetPlayerID())
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo($"[Dvergr Companion] Unhire request ignored: Dvergr={character.name}, Player={player.GetPlayerName()}, PlayerID={player.GetPlayerID()}, OwnerPlayerID={hiredBy}, Reason=Not owner");
                }
                return;
            }
            CleanupUnhire(character, zdo, hiredBy);
        }

        /// <summary>
        /// Server entry for remote unhire. It marks the companion as pending, then forwards the
        /// request to the owning peer, or cleans up the loaded instance when the server owns it, or
        /// edits only the ZDO when no loaded instance is reached.
        /// </summary>
        internal static void RPC_RemoteUnhire(long sender, ZDOID playerId, ZDOID companionId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
            ZDO zdo = ZDOMan.instance.GetZDO(companionId);
            if (playerZdo == null || zdo == null || playerZdo.GetOwner() != sender)
            {
                return;
            }
            long ownerPlayerId = playerZdo.GetLong(ZDOVars.s_playerID);
            if (ownerPlayerId == 0 || !zdo.GetBool("HexDvergr_IsHired", false) || zdo.GetLong("HexDvergr_HiredBy", 0L) != ownerPlayerId)
            {
                return;
            }
            // Without a saved home there is nowhere to send the companion, so the request is
            // refused before any state changes.
            if (!zdo.GetBool("HexDvergr_HomeSaved", false))
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning($"[Dvergr Companion] Remote unhire rejected: ZDO={companionId}, Reason=Original home missing");
                }
                return;
            }
            // Drops a repeat request while an earlier one is still in flight.
            if (zdo.GetBool("HexDvergr_PendingUnhire", false))
            {
                return;
            }
            // Set before forwarding, because the owner-side handlers and the follow-up server RPCs
            // all reject work unless this flag is set.
            zdo.Set("HexDvergr_PendingUnhire", true);
            if (zdo.HasOwner())
            {
                if (!zdo.IsOwner())
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), "HexDvergrProcessRemoteUnhire", companionId);
                    return;
                }
                // The server owns the ZDO. A loaded instance goes through full cleanup so its AI
                // is reset.
                GameObject loadedObject = ZNetScene.instance.FindInstance(companionId);
                if (loadedObject)
                {
                    ProcessPendingUnhire(loadedObject.GetComponent<Character>());
                    return;
                }
            }
            // Reached when no peer owns the ZDO, or when the server owns it but has no loaded
            // instance. Only stored data changes.
            CleanupUnloadedUnhire(zdo, ownerPlayerId);
        }

        /// <summary>
        /// Runs on the companion's owning peer and accepts only a call from the server.
        /// </summary>
        internal static void RPC_ProcessRemoteUnhire(long sender, ZDOID companionId)
        {
            if (sender != DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance))
            {
                return;
            }
            GameObject loadedObject = ZNetScene.instance.FindInstance(companionId);
            // This peer owns the ZDO but has no instance, so after rechecking the flags it hands
            // the ZDO-only cleanup back to the server.
            if (!loadedObject)
            {
                ZDO unloadedZdo = ZDOMan.instance.GetZDO(companionId);
                if (unloadedZdo == null || !unloadedZdo.IsOwner() || !unloadedZdo.GetBool("HexDvergr_PendingUnhire", false))
                {
                    return;
                }
                long unloadedOwner = unloadedZdo.GetLong("HexDvergr_HiredBy", 0L);
                if (!unloadedZdo.GetBool("HexDvergr_IsHired", false) || unloadedOwner == 0)
                {
                    return;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance), "HexDvergrRemoteUnhireUnloaded", companionId);
                return;
            }
            Character character = loadedObject.GetComponent<Character>();
            ZNetView view = loadedObject.GetComponent<ZNetView>();
            if (!character || !view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            // Set here as well, so ProcessPendingUnhire goes ahead even if the server's flag has
            // not yet reached this peer.
            view.GetZDO().Set("HexDvergr_PendingUnhire", true);
            ProcessPendingUnhire(character);
            // Reports to the server only if cleanup actually cleared IsHired. Cleanup returns
            // early when MonsterAI or the saved home is missing.
            if (!view.GetZDO().GetBool("HexDvergr_IsHired", false))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance), "HexDvergrRemoteUnhireCompleted", companionId);
            }
        }

        /// <summary>
        /// Accepted only from the ZDO's current owner and only while an unhire is pending.
        /// </summary>
        internal static void RPC_RemoteUnhireUnloaded(long sender, ZDOID companionId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(companionId);
            if (zdo == null || zdo.GetOwner() != sender || !zdo.GetBool("HexDvergr_PendingUnhire", false))
            {
                return;
            }
            long ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy", 0L);
            if (!zdo.GetBool("HexDvergr_IsHired", false) || ownerPlayerId == 0)
            {
                return;
            }
            CleanupUnloadedUnhire(zdo, ownerPlayerId);
        }

        /// <summary>
        /// Server-side completion after the owner's cleanup. Accepted only from the ZDO's current
        /// owner while an unhire is pending.
        /// </summary>
        internal static void RPC_RemoteUnhireCompleted(long sender, ZDOID companionId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(companionId);
            if (zdo == null || zdo.GetOwner() != sender || !zdo.GetBool("HexDvergr_PendingUnhire", false))
            {
                return;
            }
            long ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy", 0L);
            if (!zdo.GetBool("HexDvergr_IsHired", false) || ownerPlayerId == 0)
            {
                return;
            }
            zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Companion);
            zdo.Set("HexDvergr_IsHired", false);
            zdo.Set("HexDvergr_HiredBy", 0L);
            zdo.Set("HexDvergr_PendingModeTeleport", false);
            zdo.Set("HexDvergr_PendingUnhire", false);
            zdo.SetPosition(zdo.GetVec3("HexDvergr_HomePosition", zdo.GetPosition()));
            DvergrCompanionManager.RemoveHireCache(ownerPlayerId, zdo.m_uid, false);
        }

        /// <summary>
        /// Both checks run before any change, so a rejected unhire leaves the companion fully
        /// hired. The AI is cleared before the flags, and the move home comes last.
        /// </summary>
        internal static void CleanupUnhire(Character character, ZDO zdo, long ownerPlayerId)
        {
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (!ai)
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning("[Dvergr Companion] Unhire rejected: Dvergr=" + character.name + ", Reason=MonsterAI missing");
                }
                return;
            }
            if (!zdo.GetBool("HexDvergr_HomeSaved", false))
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning("[Dvergr Companion] Unhire rejected: Dvergr=" + character.name + ", Reason=Home not saved");
                }
                return;
            }
            Vector3 home = zdo.GetVec3("HexDvergr_HomePosition", character.transform.position);
            ai.SetFollowTarget(null);
            ai.ResetPatrolPoint();
            DvergrCompanionBehaviorManager.ResetBehavior(character, ai);
            zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Companion);
            zdo.Set("HexDvergr_PendingModeTeleport", false);
            zdo.Set("HexDvergr_IsHired", false);
            zdo.Set("HexDvergr_HiredBy", 0L);
            RemoveCompanion(character);
            DvergrCompanionManager.RemoveHireCache(ownerPlayerId, zdo.m_uid, true);
            ReturnHome(character, zdo, home);
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Unhire cleanup completed: Dvergr={character.name}, OwnerPlayerID={ownerPlayerId}, Home={home}");
            }
        }

        /// <summary>
        /// ZDO-only path for a companion with no loaded instance. There is no AI to reset, so only
        /// the stored flags, position and hire cache change.
        /// </summary>
        private static void CleanupUnloadedUnhire(ZDO zdo, long ownerPlayerId)
        {
            if (!zdo.GetBool("HexDvergr_HomeSaved", false))
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning($"[Dvergr Companion] Remote unhire rejected: ZDO={zdo.m_uid}, Reason=Original home missing");
                }
                return;
            }
            Vector3 home = zdo.GetVec3("HexDvergr_HomePosition", zdo.GetPosition());
            zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Companion);
            zdo.Set("HexDvergr_IsHired", false);
            zdo.Set("HexDvergr_HiredBy", 0L);
            zdo.Set("HexDvergr_PendingModeTeleport", false);
            zdo.Set("HexDvergr_PendingUnhire", false);
            zdo.SetPosition(home);
            DvergrCompanionManager.RemoveHireCache(ownerPlayerId, zdo.m_uid, false);
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Remote unhire completed: ZDO={zdo.m_uid}, PlayerID={ownerPlayerId}, Home={home}");
            }
        }

        /// <summary>
        /// Owner-side step for a pending unhire. A pending flag on a companion that is no longer
        /// hired is cleared so it does not linger.
        /// </summary>
        internal static void ProcessPendingUnhire(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (!zdo.GetBool("HexDvergr_PendingUnhire", false))
            {
                return;
            }
            long ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy", 0L);
            if (!zdo.GetBool("HexDvergr_IsHired", false) || ownerPlayerId == 0)
            {
                zdo.Set("HexDvergr_PendingUnhire", false);
                return;
            }
            CleanupUnhire(character, zdo, ownerPlayerId);
            // These flags are cleared only when cleanup succeeded. If cleanup rejected the unhire,
            // PendingUnhire stays set.
            if (!zdo.GetBool("HexDvergr_IsHired", false))
            {
                zdo.Set("HexDvergr_PendingModeTeleport", false);
                zdo.Set("HexDvergr_PendingUnhire", false);
            }
        }

        /// <summary>
        /// Moves both the Rigidbody and the transform, and zeroes velocity, so the next physics
        /// step neither carries earlier motion nor puts the companion back.
        /// </summary>
        private static void ReturnHome(Character character, ZDO zdo, Vector3 homePosition)
        {
            Vector3 previousPosition = character.transform.position;
            float distance = Vector3.Distance(previousPosition, homePosition);
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.position = homePosition;
            }
            character.transform.position = homePosition;
            zdo.SetPosition(homePosition);
            HexLog.LogInfo($"[Dvergr Companion] Returned home: Dvergr={character.name}, ZDO={zdo.m_uid}, From={previousPosition}, To={homePosition}, Distance={distance:F2}");
        }

        private static void RemoveCompanion(Character character)
        {
            if (character.TryGetComponent(out DvergrCompanionComponent component))
            {
                // Unity runs Object.Destroy at the end of the current frame, not immediately.
                Object.Destroy(component);
            }
        }
    }
}
