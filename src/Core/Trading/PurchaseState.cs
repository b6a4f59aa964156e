namespace HexDvergrAllies.Core.Trading
{
    /// <summary>
    /// Current lifecycle state of Dvergr's client-side purchase request workflow.
    /// </summary>
    internal enum PurchaseState
    {
        /// <summary>
        /// Idle comes first, so a zero-initialised field starts as Idle.
        /// </summary>
        Idle,
        WaitingForServer
    }
}
