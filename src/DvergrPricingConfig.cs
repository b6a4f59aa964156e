/*
 * Holds fixed Dvergr trade amounts as compile-time constants and builds three localized cost
 * labels by passing one cost constant as the argument to a localization key.
 */
using HexDvergrAllies.Core.HexLocalization;

namespace HexDvergrAllies
{
    internal static class DvergrPricingConfig
    {
        internal const int FreeExtractorPurchases = 2;
        
        internal const int MistlandsJuteQuantity = 2;
        internal const int MistlandsJuteCoinCost = 500;

        internal const int FallenBrotherTrophyCost = 4;
        internal const int ExtractorSapCost = 10;
        internal const int ForgePactCost = 2;

        internal const int AshlandsFlametalQuantity = 10;
        internal const int AshlandsMoltenCoreCost = 1;

        /// <summary>
        /// These getters call the localizer on every read rather than caching a string, so each
        /// label is built fresh; the Ashlands label formats the molten core cost, not the flametal
        /// quantity.
        /// </summary>
        internal static string FallenBrotherCostDisplay =>
            HexLocalizationManager.Localize(
                "$hex_dvergr_fallen_brother_cost",
                FallenBrotherTrophyCost);

        internal static string ForgePactCostDisplay =>
            HexLocalizationManager.Localize(
                "$hex_dvergr_pact_cost",
                ForgePactCost);

        internal static string AshlandsFlametalCostDisplay =>
            HexLocalizationManager.Localize(
                "$hex_dvergr_flametal_cost",
                AshlandsMoltenCoreCost);
    }
}
