/*
 * The three Dvergr purchase options, numbered from 1, not 0.
 */
namespace HexDvergrAllies.Core.Trading;

internal enum DvergrPurchaseType
{
    Extractor = 1,
    Flametal = 2,
    FallenBrother = 3
}
