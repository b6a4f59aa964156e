using HexDvergrAllies.Core.Companions;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core;

/// <summary>
/// Prefab names used for ObjectDB lookups. They must match the game's prefab names exactly.
/// </summary>
internal static partial class PrefabHelper
{
}
