using System;
using BepInEx.Configuration;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

/// <summary>
/// Client-side state for one hire in flight. Because the fields are static, a client can have only
/// one Forge Pact pending at a time.
/// </summary>
internal static class DvergrForgePactManager
{
    private static bool _hirePending;
    private static long _pendingRequestId;
    private static ZDOID _pendingCompanionId;
    private static ZDOID _pendingPlayerId;
    private static Player _pendingPlayer;
    private static Inventory _pendingInventory;
    private static int _pendingCost;

    internal static void RequestForgePact(Player player, Character character)
    {
        // _hirePending blocks a second purchase until OnHireResult arrives.
        if (_hirePending || !DvergrTraderManager.CanAffordForgePact(player, character))
            return;

        // The player must stand within 2 m of the dvergr to pay.
        if (Vector3.Distance(
                player.transform.position,
                character.transform.position
            ) > 2.0f)
            return;

        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid())
            return;

        var paymentItem = DvergrTraderManager.GetForgePactPaymentName();

        var inventory = player.GetInventory();

        const int requiredAmount = 2;

        if (
            string.IsNullOrEmpty(paymentItem) ||
            inventory.CountItems(paymentItem) < requiredAmount
        )
            return;

        _hirePending = true;
        // UTC ticks serve as the request ID, pairing the result with this request; a result
        // carrying any other ID is ignored.
        _pendingRequestId = DateTime.UtcNow.Ticks;
        _pendingCompanionId = netView.GetZDO().m_uid;
        _pendingPlayerId = player.GetZDOID();
        _pendingPlayer = player;
        _pendingInventory = inventory;
        _pendingCost = requiredAmount;

        // Payment is taken before the hire RPC is sent; a failed result refunds it in
        // OnHireResult.
        inventory.RemoveItem(paymentItem, requiredAmount, -1, true);

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Forge Pact requested: Player={player.GetPlayerName()}, Dvergr={character.name}, Request={_pendingRequestId}, Cost={requiredAmount} MeadTasty"
            );

        RequestHire(player, character, _pendingRequestId);

        StoreGui.instance.Hide();
    }

    internal static void OnHireResult(
        Character character,
        long sender,
        ZDOID playerId,
        long requestId,
        bool success)
    {
        // Accepted only for the pending request and player, and only from the current owner of the
        // same companion ZDO.
        if (!_hirePending ||
            requestId != _pendingRequestId ||
            playerId != _pendingPlayerId)
            return;

        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid() ||
            netView.GetZDO().m_uid != _pendingCompanionId ||
            sender != netView.GetZDO().GetOwner())
            return;

        var player = _pendingPlayer;
        var inventory = _pendingInventory;
        var cost = _pendingCost;

        if (success)
        {
            if (player)
                player.Message(
                    MessageHud.MessageType.Center,
                    "Forge Pact established."
                );

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Forge Pact completed: Request={requestId}, Cost={cost} MeadTasty"
                );
        }
        else
        {
            // The refund goes to the inventory captured at request time, and only if the player
            // still exists. The pending state is cleared either way.
            if (player)
            {
                inventory.AddItem("MeadTasty", cost, 1, 0, 0, "");

                player.Message(
                    MessageHud.MessageType.Center,
                    "Unable to complete Forge Pact. Payment refunded."
                );
            }

            if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                Plugin.Log.LogWarning(
                    $"[Dvergr Companion] Forge Pact rejected: Request={requestId}"
                );
        }

        // _pendingCompanionId and _pendingPlayerId keep their values; with _hirePending false they
        // are never consulted.
        _hirePending = false;
        _pendingRequestId = 0L;
        _pendingPlayer = null;
        _pendingInventory = null;
    }

    /// <summary>
    /// Runs on the companion's owner and always answers the requesting peer, including on failure,
    /// so the client can refund.
    /// </summary>
    internal static void Hire(
        Character character,
        long sender,
        ZDOID playerId,
        long requestId)
    {
        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid() || !netView.IsOwner())
            return;

        var success = TryHire(character, playerId);

        netView.InvokeRPC(
            sender,
            "HexDvergrHireResult",
            playerId,
            requestId,
            success
        );
    }

    internal static void RequestHire(Player player, Character character, long requestId)
    {
        if (!player || !character)
            return;

        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid())
        {
            Plugin.Log.LogWarning(
                "[Dvergr Companion] Hire request rejected: Reason=Invalid ZNetView");

            return;
        }

        if (DvergrCompanionManager.TryGetHiredCompanion(player.GetPlayerID(), out var ownedCompanion))
        {
            Plugin.Log.LogWarning(
                $"[Dvergr Companion] Hire request rejected: Player={player.GetPlayerName()}, ExistingCompanion={ownedCompanion}, Reason=Already has companion");

            player.Message(MessageHud.MessageType.Center, "You already have a Dvergr companion.");

            return;
        }

        Plugin.Log.LogInfo(
            $"[Dvergr Companion] Sending hire RPC: DvergrZDO={netView.GetZDO().m_uid}, PlayerZDO={player.GetZDOID()}");

        netView.InvokeRPC("HexDvergrHire", player.GetZDOID(), requestId);
    }

    /// <summary>
    /// Owner-side hire. All checks come before any write, and CaptureState runs before the mode,
    /// hire flags and follow target change.
    /// </summary>
    private static bool TryHire(Character character, ZDOID playerId)
    {
        var player = DvergrCompanionManager.ResolvePlayer(playerId);

        if (!player || !DvergrInteractionHelper.IsWithinRange(player, character))
            return false;

        var zdo = character.GetComponent<ZNetView>().GetZDO();

        if (DvergrCompanionState.IsHired(zdo))
            return false;

        var playerNumericId = player.GetPlayerID();

        if (DvergrCompanionManager.TryGetHiredCompanion(playerNumericId, out _))
            return false;

        var monsterAI = character.GetComponent<MonsterAI>();

        if (!monsterAI)
            return false;

        DvergrCompanionBehaviorManager.CaptureState(
            character,
            monsterAI
        );

        zdo.Set("HexDvergr_Mode", (int)DvergrCompanionMode.Follow);

        // The home is saved only once, so a dvergr hired again keeps its first recorded position.
        if (!DvergrCompanionState.HasHome(zdo))
        {
            zdo.Set("HexDvergr_HomePosition", character.transform.position);
            zdo.Set("HexDvergr_HomeSaved", true);
        }

        zdo.Set("HexDvergr_HiredBy", playerNumericId);
        zdo.Set("HexDvergr_IsHired", true);

        DvergrCompanionManager.InitializeCompanion(character);
        DvergrCompanionManager.CacheHiredCompanion(playerNumericId, zdo.m_uid);

        monsterAI.ResetPatrolPoint();
        monsterAI.SetFollowTarget(player.gameObject);

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            Plugin.Log.LogInfo(
                $"[Dvergr Companion] Hired successfully: Dvergr={character.name}, Player={player.GetPlayerName()}, PlayerID={playerNumericId}");

        return true;
    }
}
