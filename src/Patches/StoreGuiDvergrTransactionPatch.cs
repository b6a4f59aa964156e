using HarmonyLib;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    internal static partial class StoreGuiDvergrTransactionPatch
    {
    }
}
