/*
 * Limits a starter Dvergr trader to the forge pact and learns from the server whether the local
 * player may take it. Client state holds the vendor's ZDO id, a status (0 unknown, 1 available, 2
 * the player already has a companion or a pending pact) and a time before which no new query is
 * sent. OnShow strips the stock and calls Update, which sends an ownership query to the server.
 * The server's OnQuery checks the request and replies; OnStatus stores that status for IsAvailable
 * and Description to read.
 */
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using HexDvergrAllies.Core.Trading;
using UnityEngine;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.Features.Progression;

internal static class DvergrStarterVendorService
{
    internal const string QueryRpc = "HexDvergrStarterOwnershipQuery";
    internal const string StatusRpc = "HexDvergrStarterOwnershipStatus";
    private static ZDOID _vendor = ZDOID.None;
    private static int _status;
    private static float _nextQuery;

    internal static void OnShow(Trader trader)
    {
        if (!IsStarter(trader))
        {
            _vendor = ZDOID.None;
            return;
        }

        trader.m_items.RemoveAll(item => !DvergrTraderManager.IsForgePact(item));
        // Clearing the vendor here makes Update treat it as new, which resets status to unknown
        // and clears the timer so a query goes out at once.
        _vendor = ZDOID.None;
        Update(trader);
    }

    internal static bool IsStarter(Trader trader) => trader && DvergrStarterCharacterState.IsStarter(trader.GetComponent<Character>());

    internal static string PactTooltip(Character character) => DvergrStarterCharacterState.IsStarter(character)
        ? HexLocalizationManager.Localize("$hex_dvergr_starter_journey")
        : HexLocalizationManager.Localize("$hex_dvergr_pact_tooltip", DvergrStarterEncounterManager.PactPrice(character));

    internal static void UpdatePactTooltip(Trader trader, GameObject row)
    {
        if (!IsStarter(trader))
        {
            return;
        }

        UITooltip tooltip = row.GetComponent<UITooltip>();
        if (tooltip)
        {
            tooltip.m_topic = HexLocalizationManager.Localize("$hex_dvergr_forge_pact_name");
            tooltip.m_text = PactTooltip(trader.GetComponent<Character>());
        }
    }

    internal static bool CanBuy(Trader trader, Trader.TradeItem item) => !IsStarter(trader) || DvergrTraderManager.IsForgePact(item);

    internal static bool CanSell(Trader trader) => !IsStarter(trader);

    internal static void UpdateSellButton(StoreGui store, Trader trader)
    {
        if (!CanSell(trader))
        {
            store.m_sellButton.interactable = false;
        }
    }

    internal static void Update(Trader trader)
    {
        if (!IsStarter(trader) || !Player.m_localPlayer || ZRoutedRpc.instance == null)
        {
            return;
        }

        ZNetView view = trader.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
        {
            return;
        }

        ZDOID vendor = view.GetZDO().m_uid;
        // Switching to another starter vendor discards the old answer, since a status belongs to
        // one vendor.
        if (_vendor != vendor)
        {
            _vendor = vendor;
            _status = 0;
            _nextQuery = 0f;
        }

        if (Time.time < _nextQuery)
        {
            return;
        }

        // Queries are throttled to one every 5 seconds of game time.
        _nextQuery = Time.time + 5f;
        ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance), QueryRpc,
            Player.m_localPlayer.GetZDOID(), vendor);
    }

    internal static bool IsAvailable(Player player, Character character)
    {
        ZNetView view = character ? character.GetComponent<ZNetView>() : null;
        // Available only when the server has answered 1 for this same vendor and the local checks
        // for a free pact and an unhired character also pass.
        return player && view && view.IsValid() && view.GetZDO().m_uid == _vendor && _status == 1 &&
            DvergrStarterCharacterState.HasFreePact(player, character) &&
            !DvergrCompanionState.IsHired(character);
    }

    internal static string Description(Trader trader)
    {
        Character character = trader.GetComponent<Character>();
        Player player = Player.m_localPlayer;
        if (!DvergrStarterCharacterState.CanHire(player, character))
        {
            long owner = character.GetComponent<ZNetView>().GetZDO()
                .GetLong("hex_starter_character", 0L);
            return HexLocalizationManager.Localize(
                player && owner == player.GetPlayerID() ? "$hex_dvergr_starter_complete" : "$hex_dvergr_starter_reserved");
        }

        // While the answer is still unknown, a hired companion known locally already produces the
        // one-companion message.
        if (_status == 2 || (_status == 0 && player &&
            DvergrCompanionManager.HasHiredCompanion(player)))
        {
            return HexLocalizationManager.Localize("$hex_dvergr_one_companion_only");
        }

        return HexLocalizationManager.Localize(_status == 1 ? "$hex_dvergr_starter_offer" : "$hex_dvergr_starter_checking");
    }

    internal static void OnQuery(long sender, ZDOID playerId, ZDOID vendorId)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer())
        {
            return;
        }

        long peer = DvergrPactAuthority.AuthenticatePlayer(sender, playerId);
        ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
        ZDO vendor = ZDOMan.instance.GetZDO(vendorId);
        // The request is dropped with no reply unless the sender authenticates, the target is
        // flagged as a starter vendor and the player is within 4 units of it.
        if (peer == 0L || vendor == null || !vendor.GetBool("hex_starter_dvergr", false) ||
            Vector3.Distance(playerZdo.GetPosition(), vendor.GetPosition()) > 4f)
        {
            return;
        }

        int status = 0;
        try
        {
            // If the lookup throws, status stays 0, so the client keeps showing the checking text.
            status = DvergrPactAuthority.HasCompanionOrPendingPact(peer) ? 2 : 1;
        }
        catch (System.Exception exception)
        {
            HexLog.LogError($"[Starter Encounter] Ownership query failed: {exception}");
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(sender, StatusRpc, vendorId, status);
    }

    internal static void OnStatus(long sender, ZDOID vendorId, int status)
    {
        // Only answers from the server about the vendor currently shown are kept, so a late reply
        // for a previous vendor is dropped.
        if (sender != DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance) || vendorId != _vendor)
        {
            return;
        }

        _status = status;
    }
}
