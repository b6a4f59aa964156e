namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Central place to adjust Dvergr elemental immunity behavior.
    /// Change these declaration values and recompile.
    /// </summary>
    internal static class DvergrCompanionAttributes
    {
        // Mistlands
        internal const bool MistlandsFireImmunity = false;
        /// <summary>
        /// Because these are consts, their values are fixed into each use at compile time.
        /// </summary>
        internal const bool MistlandsLavaImmunity = false;

        // Ashlands
        internal const bool AshlandsFireImmunity = true;
        internal const bool AshlandsLavaImmunity = true;
    }
}
