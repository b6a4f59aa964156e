/*
 * Turns physics collision off between the local player's capsule and each hired Dverger's capsule,
 * and back on once it is no longer hired. _collisionStates caches the last applied setting per
 * character, so IgnoreCollision is called only when that setting changes. The cache is cleared
 * whenever the local player's collider object differs, because the stored pairs refer to the old
 * collider.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
internal static class CharacterCompanionCollisionPatch
{
    private static readonly Dictionary<Character, bool> _collisionStates = new();
    /// <summary>
    /// The player collider that the cached states were applied to.
    /// </summary>
    private static CapsuleCollider _playerCollider;

    internal static void RemoveCharacter(Character character)
    {
        _collisionStates.Remove(character);
    }

    private static void Postfix(Character __instance)
    {
        Player localPlayer = Player.m_localPlayer;
        if (!localPlayer || __instance == localPlayer || __instance.GetFaction() != Character.Faction.Dverger)
        {
            return;
        }

        CapsuleCollider playerCollider = localPlayer.GetComponent<CapsuleCollider>();
        if (!playerCollider)
        {
            return;
        }

        if (_playerCollider != playerCollider)
        {
            _collisionStates.Clear();
            _playerCollider = playerCollider;
        }

        bool shouldIgnoreCollision = DvergrCompanionState.IsHired(__instance);
        // Skips when the applied state already matches; a character with no entry is always
        // applied once.
        if (_collisionStates.TryGetValue(__instance, out bool currentState) && currentState == shouldIgnoreCollision)
        {
            return;
        }

        CapsuleCollider creatureCollider = __instance.GetComponent<CapsuleCollider>();
        if (!creatureCollider)
        {
            return;
        }

        Physics.IgnoreCollision(playerCollider, creatureCollider, shouldIgnoreCollision);
        // The state is recorded only after an actual call, so a character without a collider is
        // tried again each tick.
        _collisionStates[__instance] = shouldIgnoreCollision;
    }
}
