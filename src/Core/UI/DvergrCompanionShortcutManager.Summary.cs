using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Checked each frame for the local player only. The mode message is shown only once the
    /// companion's stored mode actually changes.
    /// </summary>
    internal static partial class DvergrCompanionShortcutManager
    {
    }
}
