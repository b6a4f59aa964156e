using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Guard mode: the companion keeps a stored anchor, fights only within CombatRadius of it and
    /// returns once farther than ReturnTolerance.
    /// </summary>
    internal static partial class DvergrCompanionSentryMode
    {
    }
}
