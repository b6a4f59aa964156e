/*
 * Companion (0) is the default mode; Sentry (1) is the other.
 */
namespace HexDvergrAllies.Core.Companions;

internal enum DvergrCompanionMode
{
    Companion = 0,
    Sentry = 1
}
