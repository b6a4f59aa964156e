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
        /// <summary>
        /// Custom Dvergr portrait sprite.
        /// </summary>
        internal static Sprite DvergrPortrait { get; private set; }

        /// <summary>
        /// Loads all bundled sprite assets.
        /// </summary>
        internal static void Initialize()
        {
            // The name is default namespace, folder and file name, and must match the embedded
            // resource exactly.
            DvergrPortrait = LoadSprite("HexDvergrAllies.Assets.DvergrPortrait.png");
        }
    }
}
