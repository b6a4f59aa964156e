using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;

namespace HexDvergrAllies.Core.HexLocalization {
    /// <summary>
    /// Loads the embedded English table first, then every CSV in Translations/&lt;selected
    /// language&gt;, and repeats this whenever the game language changes.
    /// </summary>
    internal static partial class HexLocalizationManager {
    }
}
