/*
 * Releases a hired companion across the network: the server routes the request, and the peer that
 * owns the companion does the work. RequestRemoteUnhire sends the player's companion id to the
 * server, and RPC_ProcessRemoteUnhire runs on the owning peer. There a loaded companion is unhired
 * through ProcessPendingUnhire, while an unloaded one is handed back to the server for
 * RPC_RemoteUnhireUnloaded and CleanupUnloadedUnhire. The ZDO flag HexDvergr_PendingUnhire links
 * these steps: it must be set before either cleanup acts, and it is cleared once the hired flag is
 * off. RequestUnhire is a separate path that invokes an RPC directly on the companion's own
 * ZNetView.
 */
using HexDvergrAllies.Core.Monoscripts;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionUnhireManager
    {
        internal static void RequestRemoteUnhire(Player player)
        {
            // Nothing is sent unless the player currently has a hired companion id.
            if (!player || !DvergrCompanionManager.TryGetHiredCompanionId(player, out ZDOID companionId))
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance), "HexDvergrRemoteUnhire", player.GetZDOID(), companionId);
        }

        internal static void RequestUnhire(Player player, Character character)
        {
            if (!player || !character)
            {
                return;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning("[Dvergr Companion] Unhire request rejected: Invalid ZNetView for Character=" + character.name);
                }
                return;
            }
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                HexLog.LogInfo($"[Dvergr Companion] Sending unhire RPC: DvergrZDO={view.GetZDO().m_uid}, PlayerZDO={player.GetZDOID()}");
            }
            view.InvokeRPC("HexDvergrUnhire", player.GetZDOID());
        }

        internal static void RPC_ProcessRemoteUnhire(long sender, ZDOID companionId)
        {
            // Only the server may order this unhire; a call from any other peer is ignored.
            if (sender != DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance))
            {
                return;
            }
            // FindInstance finds nothing when the companion is not instantiated in this peer's
            // scene, and that selects the unloaded path.
            GameObject loadedObject = ZNetScene.instance.FindInstance(companionId);
            if (!loadedObject)
            {
                ZDO unloadedZdo = ZDOMan.instance.GetZDO(companionId);
                // The unloaded path acts only when this peer owns the ZDO and an unhire is already
                // marked pending; this branch never sets the flag itself.
                if (unloadedZdo == null || !unloadedZdo.IsOwner() || !unloadedZdo.GetBool("HexDvergr_PendingUnhire", false))
                {
                    return;
                }
                long unloadedOwner = unloadedZdo.GetLong("HexDvergr_HiredBy", 0L);
                if (!unloadedZdo.GetBool("HexDvergr_IsHired", false) || unloadedOwner == 0)
                {
                    return;
                }
                // For an unloaded companion the server does the cleanup, and
                // RPC_RemoteUnhireUnloaded checks that this peer is the ZDO's owner.
                ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance), "HexDvergrRemoteUnhireUnloaded", companionId);
                return;
            }
            Character character = loadedObject.GetComponent<Character>();
            ZNetView view = loadedObject.GetComponent<ZNetView>();
            if (!character || !view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            // The flag must be set first, because ProcessPendingUnhire returns at once without it.
            view.GetZDO().Set("HexDvergr_PendingUnhire", true);
            ProcessPendingUnhire(character);
            // Completion is reported to the server only when the hired flag has actually ended up
            // false.
            if (!view.GetZDO().GetBool("HexDvergr_IsHired", false))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance), "HexDvergrRemoteUnhireCompleted", companionId);
            }
        }

        internal static void RPC_RemoteUnhireUnloaded(long sender, ZDOID companionId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(companionId);
            // The sender must be the ZDO's current owner, which matches the ownership check made
            // on the sending peer.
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

        private static void CleanupUnloadedUnhire(ZDO zdo, long ownerPlayerId)
        {
            // Without a saved home the request is refused, and every flag, including the pending
            // one, stays as it was.
            if (!zdo.GetBool("HexDvergr_HomeSaved", false))
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogWarning($"[Dvergr Companion] Remote unhire rejected: ZDO={zdo.m_uid}, Reason=Original home missing");
                }
                return;
            }
            // The current position is the fallback, so a missing home vector leaves the ZDO where
            // it is.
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
            // A pending flag on a companion that is not hired, or has no owner id, is stale and is
            // simply cleared.
            if (!zdo.GetBool("HexDvergr_IsHired", false) || ownerPlayerId == 0)
            {
                zdo.Set("HexDvergr_PendingUnhire", false);
                return;
            }
            CleanupUnhire(character, zdo, ownerPlayerId);
            // The pending flags are cleared only if CleanupUnhire turned the hired flag off;
            // otherwise they stay set, so a later call can try again.
            if (!zdo.GetBool("HexDvergr_IsHired", false))
            {
                zdo.Set("HexDvergr_PendingModeTeleport", false);
                zdo.Set("HexDvergr_PendingUnhire", false);
            }
        }

        private static void ReturnHome(Character character, ZDO zdo, Vector3 homePosition)
        {
            Vector3 previousPosition = character.transform.position;
            float distance = Vector3.Distance(previousPosition, homePosition);
            Rigidbody body = character.GetComponent<Rigidbody>();
            // Zeroing both velocities and setting the rigidbody position along with the transform
            // keeps physics from carrying the character off on the next step. The ZDO position is
            // written too, so the networked position matches.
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

        private static void RemoveCompanionComponent(Character character)
        {
            if (character.TryGetComponent(out DvergrCompanionComponent component))
            {
                // Unity's Object.Destroy removes the component at the end of the current frame,
                // not at once.
                Object.Destroy(component);
            }
        }
    }
}
