using BepInEx.Configuration;
using HexDvergrAllies.Core.UI;

namespace HexDvergrAllies.Core.Companions;

/// <summary>
/// Custom names live in the companion's ZDO under "HexDvergr_Name", so every peer reads the same
/// value.
/// </summary>
internal static partial class DvergrCompanionNameManager
{
}
