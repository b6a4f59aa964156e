namespace HexDvergrAllies
{
    internal static class DvergrPricingConfig
    {
        internal const int FreeExtractorPurchases = 2;

        internal const int ExtractorSapCost = 10;

        internal const int ForgePactCost = 2;
        /// <summary>
        /// This display text is written separately from the count, so change both together.
        /// </summary>
        internal const string ForgePactCostDisplay = "2 Tasty Mead";

        internal const int AshlandsFlametalQuantity = 10;
        internal const int AshlandsMoltenCoreCost = 1;
        internal const string AshlandsFlametalCostDisplay = "1 Molten Core";
    }
}
