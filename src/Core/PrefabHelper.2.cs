using HexDvergrAllies.Core.Companions;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core;

/// <summary>
/// Prefab names used for ObjectDB lookups. They must match the game's prefab names exactly.
/// </summary>
internal static class PrefabHelper
{
    internal const string Coins = "Coins";
    internal const string Softtissue = "Softtissue";
    internal const string MeadTasty = "MeadTasty";
    internal const string StaffShieldAoe = "staff_shield_aoe";
    internal const string FlametalNew = "FlametalNew";
    internal const string MoltenCore = "MoltenCore";
    internal const string DvergrNeedle = "DvergrNeedle";
    internal const string Sap = "Sap";
    internal const string AshlandsDvergrPrefix = "DvergerAshlands";

    internal const string CharredStoneSpawner =
        "Spawner_CharredStone";

    internal const string CrossbowArbalest = "CrossbowArbalest";

    internal static readonly HashSet<string> AllowedHomesteadPieces = new HashSet<string>
    {
        "piece_workbench",
        "piece_stonecutter",
        "portal_wood",
        "portal_stone"
    };

    /// <summary>
    /// Order matters. GetPaymentTrophy returns the first of these found in the inventory.
    /// </summary>
    internal static readonly string[] MistlandsTrophyPrefabs =
    {
        "TrophySeeker",
        "TrophyGjall",
        "TrophySeekerBrute"
    };
}
