/*
 * Decides when damage between a hired Dvergr companion and certain friendly creatures is blocked,
 * whichever of the two attacks. Friendly creatures are matched by the stable hash of their network
 * prefab. The list of names is hashed once into a set, and seal pups are added when the
 * CompanionProtectSealPups setting is on.
 */
using System.Collections.Generic;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static class DvergrFriendlyFireRules
{
    private static readonly string[] FriendlyCreaturePrefabs =
    {
        "staff_greenroots_tentaroot"
    };

    private static readonly HashSet<int> FriendlyPrefabHashes =
        BuildPrefabHashes();

    private static readonly int SealPupPrefab =
        "Seal_Pup".GetStableHashCode();

    private static HashSet<int> BuildPrefabHashes()
    {
        HashSet<int> hashes = new HashSet<int>();

        foreach (string prefabName in FriendlyCreaturePrefabs)
        {
            hashes.Add(prefabName.GetStableHashCode());
        }

        return hashes;
    }

    internal static bool AreAllies(
        Character a,
        Character b)
    {
        // Null, destroyed or identical pairs are never allies, so self-damage is not blocked here.
        if (!a
            || !b
            || a == b)
        {
            return false;
        }

        return (DvergrCompanionState.IsHired(a) && IsFriendlyCreature(b))
               || (DvergrCompanionState.IsHired(b) && IsFriendlyCreature(a));
    }

    private static bool IsFriendlyCreature(
        Character character)
    {
        ZNetView view =
            character.GetComponent<ZNetView>();

        if (!view
            || !view.IsValid())
        {
            return false;
        }

        int prefabHash =
            view.GetZDO().GetPrefab();

        // The setting is read on every check, so turning seal-pup protection on or off applies
        // without rebuilding the hash set.
        return FriendlyPrefabHashes.Contains(prefabHash)
               || (HexDvergrAlliesConfiguration
                       .CompanionProtectSealPups.Value
                   && prefabHash == SealPupPrefab);
    }

    internal static bool ShouldBlockDamage(
        Character target,
        HitData hit)
    {
        // A hit without an attacker passes null into AreAllies, which returns false, so that
        // damage is not blocked.
        return hit != null
               && AreAllies(
                   target,
                   hit.GetAttacker());
    }
}
