/*
 * Biome tiers in progression order, numbered 0 (Meadows) to 7 (DeepNorth).
 */
namespace HexDvergrAllies.Core.Features.Progression;

internal enum DvergrStarterTier
{
    Meadows = 0,
    BlackForest = 1,
    Swamp = 2,
    Mountains = 3,
    Plains = 4,
    Mistlands = 5,
    Ashlands = 6,
    DeepNorth = 7
}
