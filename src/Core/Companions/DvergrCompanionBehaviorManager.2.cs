using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Applies the configured movement, attack and health multipliers to hired companions. Puts the
    /// original values back once a companion is no longer hired. Originals are cached per Character
    /// in memory, and the base maximum health is also kept in the ZDO.
    /// </summary>
    internal static partial class DvergrCompanionBehaviorManager
    {
    }
}
