using System.Reflection;
using HarmonyLib;
using HexDvergrAllies.Assets;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Client-only map pin for valid companion ZDOs. No RPCs and no shared ZDO writes.
    /// </summary>
    internal sealed partial class DvergrCompanionPinManager : MonoBehaviour
    {
        /// <summary>
        /// Pin work runs at most four times per second, since a map marker does not need per-frame
        /// updates.
        /// </summary>
        private const float UpdateInterval = 0.25f;
    }
}
