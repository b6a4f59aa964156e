using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Confirms before unhiring a companion the player interacts with. Only one confirmation can be
    /// pending.
    /// </summary>
    internal static partial class DvergrPactDialogController
    {
    }
}
