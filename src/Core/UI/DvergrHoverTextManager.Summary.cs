using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// ResolveHoverText returns false when it set the hover text itself, and true to let default
    /// hover text run.
    /// </summary>
    internal static partial class DvergrHoverTextManager
    {
    }
}
