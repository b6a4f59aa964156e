/*
 * Finishes the Forge Pact hire handshake. Hire runs on the peer that owns the companion, calls
 * TryHire, and sends "HexDvergrHireResult" back to the requesting peer. On that peer, OnHireResult
 * matches the result against the pending request fields, reports the outcome to the player, and
 * refunds the MeadTasty cost on failure. It then clears the pending request.
 */
using System;
using BepInEx.Configuration;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static partial class DvergrForgePactManager
{

    internal static void OnHireResult(
        Character character,
        long sender,
        ZDOID playerId,
        long requestId,
        bool success)
    {
        // Results that are stale or belong to another request are ignored, because both the
        // request id and the player must match the pending request.
        if (!_hirePending ||
            requestId != _pendingRequestId ||
            playerId != _pendingPlayerId)
            return;

        var netView = character.GetComponent<ZNetView>();

        // The result must come from the companion's owner, the peer that ran Hire, and must
        // concern the companion that was asked.
        if (!netView || !netView.IsValid() ||
            netView.GetZDO().m_uid != _pendingCompanionId ||
            sender != netView.GetZDO().GetOwner())
            return;

        // These values are copied to locals because the pending fields are cleared at the end.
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
            if (player)
            {
                // The refund goes into the inventory captured at request time, and only while the
                // player still exists.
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

        // Clearing the pending request after either outcome lets a new request begin and makes
        // later duplicate results fail the first check.
        _hirePending = false;
        _pendingRequestId = 0L;
        _pendingPlayer = null;
        _pendingInventory = null;
    }

    internal static void Hire(
        Character character,
        long sender,
        ZDOID playerId,
        long requestId)
    {
        var netView = character.GetComponent<ZNetView>();

        // Only the owner can write the hire to the ZDO, so TryHire runs only there.
        if (!netView || !netView.IsValid() || !netView.IsOwner())
            return;

        var success = TryHire(character, playerId);

        // The request id and player are echoed back unchanged so that the requester's OnHireResult
        // can match them.
        netView.InvokeRPC(
            sender,
            "HexDvergrHireResult",
            playerId,
            requestId,
            success
        );
    }
}
