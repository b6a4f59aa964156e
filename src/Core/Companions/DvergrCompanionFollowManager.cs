/*
 * Keeps a hired companion's follow target pointed at the player who hired it, on the instance that
 * owns the companion. UpdateFollow reads the hire, mode and pending flags from the companion's
 * ZDO. It hands pending unhires off, does a one-time teleport after a switch to Companion mode,
 * and drops following in Sentry mode. Otherwise it searches the loaded players for the owner. When
 * the owner can't be found, it waits a grace period before clearing the follow target. It keeps
 * per-ZDOID timestamps for missing owners and for throttled debug logs; CharacterIds maps
 * characters to their ZDOIDs so RemoveCharacter can clear that state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static partial class DvergrCompanionFollowManager
{
    /// <summary>
    /// Number of entries in the two ZDOID-keyed timestamp maps.
    /// </summary>
    internal static int FollowLogCount => _lastFollowLogTimes.Count;
    internal static int MissingOwnerCount => _followOwnerMissingSince.Count;

    /// <summary>
    /// Filled on every owned update so that RemoveCharacter can find the ZDOID without using the
    /// network view.
    /// </summary>
    private static readonly Dictionary<Character, ZDOID> CharacterIds = new();

    private const float FollowLogInterval = 5f;
    private const float FollowOwnerGracePeriod = 10f;
    internal static void UpdateFollow(MonsterAI monsterAI)
    {
        Character character = monsterAI.GetComponent<Character>();

        if (!character)
            return;

        ZNetView characterView = monsterAI.GetComponent<ZNetView>();
        if (!characterView || !characterView.IsValid() || !characterView.IsOwner())
            return;

        ZDO characterZDO = characterView.GetZDO();
        // Recorded before any early return, so every owned companion that reaches this point can
        // be cleaned up later.
        CharacterIds[character] = characterZDO.m_uid;

        // A pending unhire takes over the whole update, and the follow logic is skipped for this
        // tick.
        if (characterZDO.GetBool(
            "HexDvergr_PendingUnhire",
            false))
        {
            DvergrCompanionUnhireManager.ProcessPendingUnhire(
                character);

            return;
        }
        
        // An unhired companion has no owner to wait for, so any missing-owner timer is dropped.
        if (!characterZDO.GetBool(
            "HexDvergr_IsHired",
            false))
        {
            _followOwnerMissingSince.Remove(characterZDO.m_uid);
            return;
        }

        // After a switch to Companion mode the companion is placed 2 m to the owner's right. The
        // flag is cleared only when the owner is found, so the teleport is retried on later
        // updates until then.
        if (DvergrCompanionModeManager.GetMode(character)
            == DvergrCompanionMode.Companion
            && characterZDO.GetBool(
                "HexDvergr_PendingModeTeleport",
                false))
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player &&
                    player.GetPlayerID() == characterZDO.GetLong("HexDvergr_HiredBy", 0L))
                {
                    Vector3 destination =
                        player.transform.position +
                        player.transform.right * 2f;
                    character.transform.position = destination;
                    characterZDO.SetPosition(destination);
                    characterZDO.Set(
                        "HexDvergr_PendingModeTeleport",
                        false);
                    break;
                }
            }
        }

        // In Sentry mode the follow target is cleared on each update and no missing-owner wait is
        // kept.
        if (DvergrCompanionModeManager.GetMode(character) ==
            DvergrCompanionMode.Sentry)
        {
            if (monsterAI.GetFollowTarget())
                monsterAI.SetFollowTarget(null);

            _followOwnerMissingSince.Remove(characterZDO.m_uid);
            return;
        }

        long ownerPlayerId =
            characterZDO.GetLong("HexDvergr_HiredBy", 0L);

        GameObject followTarget = monsterAI.GetFollowTarget();

        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player ||
                player.GetPlayerID() != ownerPlayerId)
            {
                continue;
            }

            // Finding the owner ends any missing-owner wait; with debug logs on, it logs how long
            // the wait lasted.
            if (_followOwnerMissingSince.TryGetValue(
                    characterZDO.m_uid,
                    out float missingSince))
            {
                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo(
                        $"[Dvergr Companion] Follow owner resolved: " +
                        $"Dvergr={character.name}, OwnerPlayerID={ownerPlayerId}, " +
                        $"Waited={Time.time - missingSince:F2}s");
                }

                _followOwnerMissingSince.Remove(characterZDO.m_uid);
            }

            // The follow target is reassigned only when it differs, and the patrol point is reset
            // first.
            if (followTarget != player.gameObject)
            {
                monsterAI.ResetPatrolPoint();
                monsterAI.SetFollowTarget(player.gameObject);

                if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                {
                    HexLog.LogInfo(
                        $"[Dvergr Companion] Follow target assigned: " +
                        $"Dvergr={character.name}, Player={player.GetPlayerName()}");
                }
            }

            if (ShouldLogFollow(characterZDO.m_uid))
            {
                float distanceToOwner =
                    Vector3.Distance(
                        monsterAI.transform.position,
                        player.transform.position);

                HexLog.LogInfo(
                    $"[Dvergr Companion] Follow status: " +
                    $"Dvergr={character.name}, Player={player.GetPlayerName()}, " +
                    $"Distance={distanceToOwner:F2}");
            }

            // The owner was found. The missing-owner handling below runs only when no loaded
            // player matched.
            return;
        }

        // The first miss starts the timer, and later misses measure from it.
        if (!_followOwnerMissingSince.TryGetValue(
                characterZDO.m_uid,
                out float missingStartedAt))
        {
            missingStartedAt = Time.time;
            _followOwnerMissingSince[characterZDO.m_uid] = missingStartedAt;
        }

        float elapsed = Time.time - missingStartedAt;

        // For 10 s after the owner disappears, the current follow target is left alone. A miss
        // first seen at 100 s leaves it untouched until 110 s.
        if (elapsed < FollowOwnerGracePeriod)
            return;

        Player localPlayer = Player.m_localPlayer;

        // The log depends on whether this machine's player is the owner: a warning if so, info for
        // a remote owner. Both follow the 5 s throttle.
        if (localPlayer && localPlayer.GetPlayerID() == ownerPlayerId)
        {
            if (ShouldLogFollow(characterZDO.m_uid))
            {
                HexLog.LogWarning(
                    $"[Dvergr Companion] Local follow owner not found: " +
                    $"Dvergr={character.name}, ZDO={characterZDO.m_uid}, " +
                    $"OwnerPlayerID={ownerPlayerId}, LocalPlayerID={localPlayer.GetPlayerID()}, " +
                    $"MissingFor={elapsed:F2}s");
            }
        }
        else if (ShouldLogFollow(characterZDO.m_uid))
        {
            HexLog.LogInfo(
                $"[Dvergr Companion] Remote follow owner unavailable: " +
                $"Dvergr={character.name}, ZDO={characterZDO.m_uid}, " +
                $"OwnerPlayerID={ownerPlayerId}, " +
                $"LocalPlayerID={(localPlayer ? localPlayer.GetPlayerID() : 0)}, " +
                $"MissingFor={elapsed:F2}s");
        }

        // Once the grace period has passed, the follow target is cleared and stays cleared until
        // the owner is found again.
        if (followTarget)
            monsterAI.SetFollowTarget(null);
    }

    /// <summary>
    /// Empties all per-character and per-ZDOID state at once.
    /// </summary>
    internal static void ResetSessionState()
    {
        CharacterIds.Clear();
        _lastFollowLogTimes.Clear();
        _followOwnerMissingSince.Clear();
    }
    /// <summary>
    /// Characters that UpdateFollow never recorded have no entry and are ignored.
    /// </summary>
    internal static void RemoveCharacter(Character character)
    {
        if (!CharacterIds.TryGetValue(character, out ZDOID companionId))
            return;

        RemoveFollowState(companionId);
        CharacterIds.Remove(character);
    }

    internal static void RemoveFollowState(ZDOID companionId)
    {
        _lastFollowLogTimes.Remove(
            companionId);

        _followOwnerMissingSince.Remove(
            companionId);
    }

    /// <summary>
    /// Returns false whenever debug logs are off. Otherwise it returns true at most once every 5 s
    /// per companion and records the time when it does, so the first call for an ID always logs.
    /// </summary>
    private static bool ShouldLogFollow(
        ZDOID zdoId)
    {
        if (!HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
        {
            return false;
        }

        if (_lastFollowLogTimes.TryGetValue(
            zdoId,
            out float lastLogTime))
        {
            if (Time.time - lastLogTime < FollowLogInterval)
            {
                return false;
            }
        }

        _lastFollowLogTimes[zdoId] =
            Time.time;

        return true;
    }
    
}
