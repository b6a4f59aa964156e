/*
 * Holds the portal relocation code's maximum source distance, 30 units.
 */
using HarmonyLib;
using HexDvergrAllies.Core.Networking;
using UnityEngine;
using System;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionPortalRelocationManager
    {
        private const float MaximumSourceDistance = 30f;
    }
}
