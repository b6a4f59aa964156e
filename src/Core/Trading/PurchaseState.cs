namespace HexDvergrAllies.Core.Trading;

/// <summary>
/// Idle is the default value, which means no request is in flight.
/// </summary>
internal enum PurchaseState
{
    Idle,
    WaitingForServer
}
