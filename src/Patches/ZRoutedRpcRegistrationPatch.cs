using System;
using HarmonyLib;
using HexDvergrAllies.Core.Networking;
using HexDvergrAllies.Core.Trading;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches
{
    internal static partial class ZRoutedRpcRegistrationPatch
    {
    }
}
