using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Assets
{
    /// <summary>
    /// Loads bundled sprites at runtime from embedded PNG resources.
    /// </summary>
    internal static partial class AssetHelper
    {
    }
}
