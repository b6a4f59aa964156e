/*
 * Builds a per-character key prefix (character id 42 gives "hex_starter_v2_42_") and decides
 * whether a starter can be hired. Hiring needs a nonzero id that matches the intended character,
 * with neither the pact nor the introduction done.
 */
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Core.Features.Progression;

internal static class DvergrStarterEligibility
{
    internal static string WorldPrefix(long characterId)
        => "hex_starter_v2_" + characterId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_";

    internal static bool CanHire(long characterId, long intendedCharacter,
        bool introductionComplete, bool pactConsumed)
        => characterId != 0 && intendedCharacter == characterId && !pactConsumed
           && !introductionComplete;
}
