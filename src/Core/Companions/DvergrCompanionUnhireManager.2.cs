using BepInEx.Configuration;
using HexDvergrAllies.Core.Monoscripts;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

/// <summary>
/// Nearby dismissal goes through the companion's ZNetView to its owner. Remote dismissal goes
/// through the server, which either edits the ZDO itself or hands the work to the owning peer.
/// </summary>
internal static class DvergrCompanionUnhireManager
{
    internal static void RequestRemoteUnhire(Player player)
    {
        if (!player ||
            !DvergrCompanionManager.TryGetHiredCompanionId(player, out var companionId))
            return;

        ZRoutedRpc.instance.InvokeRoutedRPC(
            DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
            "HexDvergrRemoteUnhire",
            player.GetZDOID(),
            companionId
        );
    }

    internal static void RequestUnhire(Player player, Character character)
    {
        if (!player || !character)
            return;

        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid())
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogWarning($"[Dvergr Companion] Unhire request rejected: Invalid ZNetView for Character=" +
                                      character.name);

            return;
        }

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Sending unhire RPC: DvergrZDO={netView.GetZDO().m_uid}, PlayerZDO={player.GetZDOID()}");

        // No ownership check is made before sending; Unhire on the owning peer does all of it.
        netView.InvokeRPC("HexDvergrUnhire", player.GetZDOID());
    }

    /// <summary>
    /// Runs on the companion's owner. The sender must own the player ZDO, the player must resolve,
    /// and HiredBy must match that player's ID before any state changes.
    /// </summary>
    internal static void Unhire(
        Character character,
        long sender,
        ZDOID playerId)
    {
        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid() || !netView.IsOwner())
            return;

        var zdo = netView.GetZDO();

        if (!zdo.GetBool("HexDvergr_IsHired"))
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogInfo("[Dvergr Companion] Unhire request ignored: Dvergr=" + character.name +
                                   ", Reason=Not hired");

            return;
        }

        var playerZdo = ZDOMan.instance.GetZDO(playerId);

        if (playerZdo == null || playerZdo.GetOwner() != sender)
            return;

        var player = DvergrCompanionManager.ResolvePlayer(playerId);

        if (!player)
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogInfo(
                    "[Dvergr Companion] Unhire request ignored: Dvergr=" + character.name + ", PlayerZDO=" +
                    playerId + ", Reason=Player missing or out of range");

            return;
        }

        var ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy");

        if (ownerPlayerId != player.GetPlayerID())
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogInfo("[Dvergr Companion] Unhire request ignored: Dvergr=" + character.name + ", Player=" +
                                   player.GetPlayerName() + ", PlayerID=" + player.GetPlayerID() + ", OwnerPlayerID=" +
                                   ownerPlayerId + ", Reason=Not owner");

            return;
        }

        CleanupUnhire(character, zdo, ownerPlayerId);
    }

    /// <summary>
    /// Server entry point for remote dismissal. PendingUnhire marks a request in flight, and a
    /// saved home is required because the companion is sent there.
    /// </summary>
    internal static void RPC_RemoteUnhire(
        long sender,
        ZDOID playerId,
        ZDOID companionId
    )
    {
        if (!ZNet.instance.IsServer())
            return;

        var playerZdo = ZDOMan.instance.GetZDO(playerId);
        var companionZdo = ZDOMan.instance.GetZDO(companionId);

        if (playerZdo == null || companionZdo == null || playerZdo.GetOwner() != sender)
            return;

        var playerNumericId = playerZdo.GetLong(ZDOVars.s_playerID);

        if (playerNumericId == 0L)
            return;

        if (!companionZdo.GetBool("HexDvergr_IsHired") || companionZdo.GetLong("HexDvergr_HiredBy") != playerNumericId)
            return;

        if (!companionZdo.GetBool("HexDvergr_HomeSaved"))
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogWarning(
                    $"[Dvergr Companion] Remote unhire rejected: ZDO={companionId}, Reason=Original home missing");

            return;
        }

        // A second request while one is pending is dropped here.
        if (companionZdo.GetBool("HexDvergr_PendingUnhire"))
            return;

        // Set before dispatch so ProcessPendingUnhire on the handling peer finds the flag.
        companionZdo.Set("HexDvergr_PendingUnhire", true);

        if (companionZdo.HasOwner())
        {
            // Another peer owns the companion, so only that peer may change the loaded instance;
            // the server forwards the work and stops.
            if (!companionZdo.IsOwner())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    companionZdo.GetOwner(),
                    "HexDvergrProcessRemoteUnhire",
                    companionId
                );

                return;
            }

            var loadedCompanion = ZNetScene.instance.FindInstance(companionId);

            if (loadedCompanion)
            {
                var character = loadedCompanion.GetComponent<Character>();

                ProcessPendingUnhire(character);

                return;
            }
        }

        // Reached when no peer owns the ZDO, or the server owns it without a loaded instance; only
        // the ZDO is edited.
        CleanupUnloadedUnhire(companionZdo, playerNumericId);
    }

    internal static void RPC_ProcessRemoteUnhire(long sender, ZDOID companionId)
    {
        // Only the server may trigger this.
        if (sender != DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance))
            return;

        var loadedCompanion = ZNetScene.instance.FindInstance(companionId);

        // The companion is not loaded here. If this peer still owns the ZDO and the request is
        // still valid, the server is asked to do the ZDO-only cleanup instead.
        if (!loadedCompanion)
        {
            var zdo = ZDOMan.instance.GetZDO(companionId);

            if (zdo == null || !zdo.IsOwner() || !zdo.GetBool("HexDvergr_PendingUnhire"))
                return;

            var ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy");

            if (!zdo.GetBool("HexDvergr_IsHired") || ownerPlayerId == 0L)
                return;

            ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrRemoteUnhireUnloaded", companionId);

            return;
        }

        var character = loadedCompanion.GetComponent<Character>();
        var netView = loadedCompanion.GetComponent<ZNetView>();

        if (!character || !netView || !netView.IsValid() || !netView.IsOwner())
            return;

        // Set again on this copy so ProcessPendingUnhire does not return early if the server's
        // write has not arrived yet.
        netView.GetZDO().Set("HexDvergr_PendingUnhire", true);

        ProcessPendingUnhire(character);

        // Completion is reported only when cleanup actually cleared IsHired; a rejected cleanup
        // sends nothing.
        if (!netView.GetZDO().GetBool("HexDvergr_IsHired"))
            ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrRemoteUnhireCompleted", companionId);
    }

    internal static void RPC_RemoteUnhireUnloaded(long sender, ZDOID companionId)
    {
        if (!ZNet.instance.IsServer())
            return;

        var zdo = ZDOMan.instance.GetZDO(companionId);

        // Accepted only from the current owner of the companion ZDO, which is the peer the server
        // forwarded to.
        if (zdo == null || zdo.GetOwner() != sender || !zdo.GetBool("HexDvergr_PendingUnhire"))
            return;

        var ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy");

        if (!zdo.GetBool("HexDvergr_IsHired") || ownerPlayerId == 0L)
            return;

        CleanupUnloadedUnhire(zdo, ownerPlayerId);
    }

    /// <summary>
    /// The server mirrors the owner's finished cleanup into its ZDO copy and moves the ZDO to the
    /// saved home.
    /// </summary>
    internal static void RPC_RemoteUnhireCompleted(long sender, ZDOID companionId)
    {
        if (!ZNet.instance.IsServer())
            return;

        var zdo = ZDOMan.instance.GetZDO(companionId);

        if (zdo == null || zdo.GetOwner() != sender)
            return;

        if (!zdo.GetBool("HexDvergr_PendingUnhire"))
            return;

        var ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy");

        if (!zdo.GetBool("HexDvergr_IsHired") || ownerPlayerId == 0L)
            return;

        zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Follow);
        zdo.Set("HexDvergr_IsHired", false);
        zdo.Set("HexDvergr_HiredBy", 0L);
        zdo.Set("HexDvergr_PendingModeTeleport", false);
        zdo.Set("HexDvergr_PendingUnhire", false);
        // Falls back to the current position when no home was stored, leaving the companion where
        // it is.
        zdo.SetPosition(zdo.GetVec3("HexDvergr_HomePosition", zdo.GetPosition()));

        DvergrCompanionManager.RemoveHireCache(
            ownerPlayerId,
            zdo.m_uid,
            false
        );
    }

    /// <summary>
    /// Order matters: both rejections come before any state is touched, so a failed cleanup leaves
    /// the companion fully hired. The home is read before flags are cleared, and the AI is detached
    /// before the companion component is destroyed.
    /// </summary>
    internal static void CleanupUnhire(
        Character character,
        ZDO zdo,
        long ownerPlayerId
    )
    {
        var monsterAI = character.GetComponent<MonsterAI>();

        if (!monsterAI)
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogWarning("[Dvergr Companion] Unhire rejected: Dvergr=" + character.name +
                                      ", Reason=MonsterAI missing");

            return;
        }

        if (!zdo.GetBool("HexDvergr_HomeSaved"))
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogWarning("[Dvergr Companion] Unhire rejected: Dvergr=" + character.name +
                                      ", Reason=Home not saved");

            return;
        }

        var homePosition = zdo.GetVec3("HexDvergr_HomePosition", character.transform.position);

        monsterAI.SetFollowTarget(null);
        monsterAI.ResetPatrolPoint();

        DvergrCompanionBehaviorManager.ResetBehavior(character, monsterAI);

        zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Follow);
        zdo.Set("HexDvergr_PendingModeTeleport", false);
        zdo.Set("HexDvergr_IsHired", false);
        zdo.Set("HexDvergr_HiredBy", 0L);

        // Object.Destroy takes effect at the end of the frame, not immediately.
        RemoveCompanion(character);

        DvergrCompanionManager.RemoveHireCache(ownerPlayerId, zdo.m_uid, true);

        // The teleport happens last, after hire state and cache are cleared.
        ReturnHome(character, zdo, homePosition);

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            Plugin.Log.LogInfo($"[Dvergr Companion] Unhire cleanup completed: Dvergr={character.name}, OwnerPlayerID=" +
                               ownerPlayerId + ", Home=" + homePosition);
    }

    /// <summary>
    /// ZDO-only dismissal for a companion with no loaded instance. The fields are reset and the ZDO
    /// position is moved, since there is no transform to move.
    /// </summary>
    private static void CleanupUnloadedUnhire(ZDO zdo, long ownerPlayerId)
    {
        if (!zdo.GetBool("HexDvergr_HomeSaved"))
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogWarning(
                    $"[Dvergr Companion] Remote unhire rejected: ZDO={zdo.m_uid}, Reason=Original home missing");

            return;
        }

        var homePosition = zdo.GetVec3("HexDvergr_HomePosition", zdo.GetPosition());

        zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Follow);
        zdo.Set("HexDvergr_IsHired", false);
        zdo.Set("HexDvergr_HiredBy", 0L);
        zdo.Set("HexDvergr_PendingModeTeleport", false);
        zdo.Set("HexDvergr_PendingUnhire", false);
        zdo.SetPosition(homePosition);

        DvergrCompanionManager.RemoveHireCache(ownerPlayerId, zdo.m_uid, false);

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Remote unhire completed: ZDO={zdo.m_uid}, PlayerID={ownerPlayerId}, Home={homePosition}");
    }

    /// <summary>
    /// Owner-side handler for a pending dismissal. A flag left on a companion that is no longer
    /// hired is simply cleared.
    /// </summary>
    internal static void ProcessPendingUnhire(Character character)
    {
        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid() || !netView.IsOwner())
            return;

        var zdo = netView.GetZDO();

        if (!zdo.GetBool("HexDvergr_PendingUnhire"))
            return;

        var ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy");

        if (!zdo.GetBool("HexDvergr_IsHired") || ownerPlayerId == 0L)
        {
            zdo.Set("HexDvergr_PendingUnhire", false);

            return;
        }

        CleanupUnhire(character, zdo, ownerPlayerId);

        // Flags are cleared only if cleanup succeeded; otherwise the request stays pending.
        if (!zdo.GetBool("HexDvergr_IsHired"))
        {
            zdo.Set("HexDvergr_PendingModeTeleport", false);
            zdo.Set("HexDvergr_PendingUnhire", false);
        }
    }

    /// <summary>
    /// Velocities are zeroed and the Rigidbody is moved with the transform, so physics neither
    /// carries the companion on nor snaps it back. The ZDO position is set so other peers see the
    /// move.
    /// </summary>
    private static void ReturnHome(Character character, ZDO zdo, Vector3 homePosition)
    {
        var oldPosition = character.transform.position;
        var distance = Vector3.Distance(oldPosition, homePosition);

        var body = character.GetComponent<Rigidbody>();

        // A companion without a Rigidbody is still moved through its transform and ZDO.
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.position = homePosition;
        }

        character.transform.position = homePosition;
        zdo.SetPosition(homePosition);

        Plugin.Log.LogInfo($"[Dvergr Companion] Returned home: Dvergr={character.name}, ZDO={zdo.m_uid}, From=" +
                           oldPosition + ", To=" + homePosition + $", Distance={distance:F2}");
    }

    private static void RemoveCompanion(Character character)
    {
        if (character.TryGetComponent(out DvergrCompanionComponent companionComponent))
            Object.Destroy(companionComponent);
    }
}
