using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{

    /// <summary>
    /// Reads companion state from ZDO fields. Other classes copy these key strings, so renaming a
    /// key breaks them.
    /// </summary>
    internal static partial class DvergrCompanionState
    {
    }
}
