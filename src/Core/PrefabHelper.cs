/*
 * Holds game prefab names as shared string constants, plus the set of homestead pieces allowed, so
 * that other code refers to one spelling of each.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core
{
    internal static partial class PrefabHelper
    {
        internal const string Coins = "Coins";

        internal const string JuteBlue = "JuteBlue";

        internal const string TrophyDvergr = "TrophyDvergr";

        internal const string Softtissue = "Softtissue";

        internal const string MeadTasty = "MeadTasty";

        internal const string StaffShieldAoe = "staff_shield_aoe";

        internal const string FlametalNew = "FlametalNew";

        internal const string MoltenCore = "MoltenCore";

        internal const string DvergrNeedle = "DvergrNeedle";

        internal const string Sap = "Sap";

        /// <summary>
        /// Uses the default string comparer, so lookups are exact and case-sensitive.
        /// </summary>
        internal static readonly HashSet<string> AllowedHomesteadPieces = new HashSet<string>()
        {
            "piece_workbench",
            "piece_stonecutter",
            "portal_wood",
            "portal_stone"
        };

        /// <summary>
        /// A name prefix, not a full prefab name.
        /// </summary>
        internal const string AshlandsDvergrPrefix = "DvergerAshlands";

        internal const string CrossbowArbalest = "CrossbowArbalest";
    }
}
