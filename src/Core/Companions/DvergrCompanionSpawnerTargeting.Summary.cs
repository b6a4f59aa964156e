using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Points hired Ashlands companions at the nearest charred-stone spawner by writing MonsterAI's
    /// private target fields.
    /// </summary>
    internal static partial class DvergrCompanionSpawnerTargeting
    {
    }
}
