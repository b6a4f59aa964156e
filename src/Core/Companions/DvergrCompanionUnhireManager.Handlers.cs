/*
 * Ends the hire of a Dvergr companion along three paths that share state through keys on the
 * companion's ZDO (IsHired, HiredBy, HomeSaved, PendingUnhire, Mode). Unhire runs on the peer that
 * owns the companion object, checks that the requester is the hiring player, and then hands off to
 * CleanupUnhire. RPC_RemoteUnhire runs on the server and sets PendingUnhire first. It then
 * forwards the request to the owning peer, handles a loaded instance it owns itself, or cleans up
 * an unloaded ZDO. RPC_RemoteUnhireCompleted lets the owner's report clear the hire fields on the
 * server and move the ZDO to its saved home.
 */
using BepInEx.Configuration;
using HexDvergrAllies.Core.Monoscripts;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static partial class DvergrCompanionUnhireManager
{
    internal static void Unhire(
        Character character,
        long sender,
        ZDOID playerId)
    {
        var netView = character.GetComponent<ZNetView>();

        // Only the owner of the companion's network object writes its ZDO, so every other peer
        // drops the request.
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

        // The sender must be the peer that owns the player's ZDO, so one peer cannot unhire by
        // passing another player's ZDOID.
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

        // HiredBy stores the numeric player id, not a ZDOID, so it is compared with GetPlayerID of
        // the resolved player.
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

        // The numeric id is read from the player ZDO because HiredBy holds that number; 0 means no
        // id is stored, and the request stops there.
        var playerNumericId = playerZdo.GetLong(ZDOVars.s_playerID);

        if (playerNumericId == 0L)
            return;

        if (!companionZdo.GetBool("HexDvergr_IsHired") || companionZdo.GetLong("HexDvergr_HiredBy") != playerNumericId)
            return;

        // Without a saved home there is no place to send the companion back to, so the request is
        // refused and no state changes.
        if (!companionZdo.GetBool("HexDvergr_HomeSaved"))
        {
            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogWarning(
                    $"[Dvergr Companion] Remote unhire rejected: ZDO={companionId}, Reason=Original home missing");

            return;
        }

        // PendingUnhire is set before any routing, so a second request that arrives before the
        // first completes is dropped here.
        if (companionZdo.GetBool("HexDvergr_PendingUnhire"))
            return;

        companionZdo.Set("HexDvergr_PendingUnhire", true);

        // An owner on another peer gets the work forwarded to it. If the server owns the object
        // and it is loaded, it is processed at once. If there is no owner, or the instance is not
        // loaded, the unloaded cleanup path runs.
        if (companionZdo.HasOwner())
        {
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

        CleanupUnloadedUnhire(companionZdo, playerNumericId);
    }

    internal static void RPC_RemoteUnhireCompleted(long sender, ZDOID companionId)
    {
        if (!ZNet.instance.IsServer())
            return;

        var zdo = ZDOMan.instance.GetZDO(companionId);

        // Only the peer that currently owns the companion may report completion, which matches
        // where the request was forwarded.
        if (zdo == null || zdo.GetOwner() != sender)
            return;

        if (!zdo.GetBool("HexDvergr_PendingUnhire"))
            return;

        var ownerPlayerId = zdo.GetLong("HexDvergr_HiredBy");

        // The hire is checked again here, because the fields may have changed between the forward
        // and this report.
        if (!zdo.GetBool("HexDvergr_IsHired") || ownerPlayerId == 0L)
            return;

        zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Companion);
        zdo.Set("HexDvergr_IsHired", false);
        zdo.Set("HexDvergr_HiredBy", 0L);
        zdo.Set("HexDvergr_PendingModeTeleport", false);
        zdo.Set("HexDvergr_PendingUnhire", false);
        // If no home is stored, the ZDO stays at its current position.
        zdo.SetPosition(zdo.GetVec3("HexDvergr_HomePosition", zdo.GetPosition()));

        DvergrCompanionManager.RemoveHireCache(
            ownerPlayerId,
            zdo.m_uid,
            false
        );
    }

    internal static void CleanupUnhire(
        Character character,
        ZDO zdo,
        long ownerPlayerId
    )
    {
        var monsterAI = character.GetComponent<MonsterAI>();

        // All checks come before any state changes, so a rejection leaves the companion hired and
        // its fields untouched.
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

        // The current transform position is used as the fallback, although HomeSaved has just been
        // confirmed.
        var homePosition = zdo.GetVec3("HexDvergr_HomePosition", character.transform.position);

        // Clearing the follow target and patrol point stops the AI from tracking the former owner
        // before the behavior reset.
        monsterAI.SetFollowTarget(null);
        monsterAI.ResetPatrolPoint();

        DvergrCompanionBehaviorManager.ResetBehavior(character, monsterAI);

        zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Companion);
        zdo.Set("HexDvergr_PendingModeTeleport", false);
        zdo.Set("HexDvergr_IsHired", false);
        zdo.Set("HexDvergr_HiredBy", 0L);

        RemoveCompanionComponent(character);

        DvergrCompanionManager.RemoveHireCache(ownerPlayerId, zdo.m_uid, true);

        // ReturnHome is called last, with the home captured before the flags and component were
        // cleared.
        ReturnHome(character, zdo, homePosition);

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            Plugin.Log.LogInfo($"[Dvergr Companion] Unhire cleanup completed: Dvergr={character.name}, OwnerPlayerID=" +
                               ownerPlayerId + ", Home=" + homePosition);
    }
}
