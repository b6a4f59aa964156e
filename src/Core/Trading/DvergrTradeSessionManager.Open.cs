/*
 * Client side of opening a trade session: RequestOpen records the trader's ZDOID and asks the
 * server once, refusing while a request is waiting or a session is approved. IsTrading tells
 * whether a session is recorded for a trader.
 */
using UnityEngine;
using System.Collections.Generic;
using HarmonyLib;

namespace HexDvergrAllies.Core.Trading
{
    internal static partial class DvergrTradeSessionManager
    {
        private const float HeartbeatInterval = 5f;

        internal static void RequestOpen(Trader trader)
        {
            if (_waitingForApproval || _sessionApproved)
            {
                return;
            }

            _currentTrader =
                trader.GetComponent<ZNetView>()
                    .GetZDO()
                    .m_uid;

            _waitingForApproval = true;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                OpenRequestRpc,
                _currentTrader
            );
        }

        internal static bool IsTrading(ZDOID traderZdoId)
        {
            return _sessions.ContainsKey(
                traderZdoId
            );
        }
    }
}
