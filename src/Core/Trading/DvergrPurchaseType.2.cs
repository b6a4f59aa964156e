namespace HexDvergrAllies.Core.Trading
{
    /// <summary>
    /// Values start at 1, so a default zero matches no purchase type.
    /// </summary>
    internal enum DvergrPurchaseType
    {
        Extractor = 1,
        Flametal = 2
    }
}
