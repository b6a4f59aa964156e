using HexDvergrAllies.Core;

namespace HexDvergrAllies.Core.Companions;

internal static class DvergrCompanionAttributes
{
    /// <summary>
    /// Mistlands companions take fire and lava damage; Ashlands companions are immune to both.
    /// </summary>
    internal const bool MistlandsFireImmunity = false;
    internal const bool MistlandsLavaImmunity = false;
    internal const bool AshlandsFireImmunity = true;
    internal const bool AshlandsLavaImmunity = true;
}
