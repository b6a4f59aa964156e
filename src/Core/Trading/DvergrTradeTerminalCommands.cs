using System;

namespace HexDvergrAllies.Core.Trading
{
    internal static class DvergrTradeTerminalCommands
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand(
                "hex_dvergr_reset",
                "Reset the Dvergr trading purchase counter.",
                args =>
                {
                    // Clients and plain peers only get a message. The reset itself runs only on
                    // the server or host.
                    if (!ZNet.instance.IsServer())
                    {
                        args.Context.AddString("Only the server or host can reset Dvergr purchases.");
                        return;
                    }

                    DvergrTradeRpcManager.ResetPurchaseCount();
                    args.Context.AddString("Dvergr purchase counter reset. Next purchase: 1.");
                });
        }
    }

    /// <summary>
    /// Allows one purchase in flight at a time. A new one can begin only after the matching id
    /// completes or Reset is called.
    /// </summary>
    internal static class DvergrTradeTransaction
    {
        /// <summary>
        /// Seeded from the clock so ids do not restart at the same value each game session.
        /// </summary>
        private static long _nextRequestId = DateTime.UtcNow.Ticks;

        internal static PurchaseState State { get; private set; } = PurchaseState.Idle;
        internal static long RequestId { get; private set; }

        internal static bool IsPending => State != PurchaseState.Idle;

        internal static bool TryBegin(out long requestId)
        {
            requestId = 0;
            if (IsPending) return false;

            RequestId = ++_nextRequestId;
            State = PurchaseState.WaitingForServer;
            requestId = RequestId;
            return true;
        }

        internal static bool TryComplete(long requestId)
        {
            // A reply with a stale or unknown id is ignored and leaves the pending purchase
            // untouched.
            if (!IsPending || RequestId != requestId)
                return false;

            Reset();
            return true;
        }

        internal static void Reset()
        {
            RequestId = 0;
            State = PurchaseState.Idle;
        }
    }
}
