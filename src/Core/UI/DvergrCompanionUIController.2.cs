using HexDvergrAllies.Core.Companions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Owns the single companion window. It is built on first use from the inventory crafting
    /// panel's art and refreshed by Update while open.
    /// </summary>
    internal static partial class DvergrCompanionUIController
    {
    }
}
