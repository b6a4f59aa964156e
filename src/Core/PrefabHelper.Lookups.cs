/*
 * Names of prefabs used in trading, including the Mistlands trophies accepted as payment.
 */
using HexDvergrAllies.Core.Companions;
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core;

internal static partial class PrefabHelper
{
    internal const string CharredStoneSpawner =
        "Spawner_CharredStone";

    /// <summary>
    /// The order matters, because GetPaymentTrophy takes the first of these the inventory holds.
    /// </summary>
    internal static readonly string[] MistlandsTrophyPrefabs =
    {
        "TrophySeeker",
        "TrophyGjall",
        "TrophySeekerBrute"
    };
}
