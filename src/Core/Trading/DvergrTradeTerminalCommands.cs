/*
 * Registers a console command that resets the Dvergr purchase counter held by
 * DvergrTradeRpcManager. On clients it refuses and prints a notice, so only the server or host can
 * change the counter.
 */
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
                    if (!ZNet.instance.IsServer())
                    {
                        args.Context.AddString(
                            "Only the server or host can reset Dvergr purchases."
                        );

                        return;
                    }

                    // The reset only happens on the server side because of the guard above, and
                    // only the console that ran the command gets the confirmation message.
                    DvergrTradeRpcManager.ResetPurchaseCount();

                    args.Context.AddString(
                        "Dvergr purchase counter reset. Next purchase: 1."
                    );
                }
            );
        }
    }
}
