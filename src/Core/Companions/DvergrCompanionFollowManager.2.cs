using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Acts only on the companion's owner. Points a hired companion at its owning player and drops
    /// that target in sentry mode. Also clears the target once the owner has been missing for the
    /// grace period.
    /// </summary>
    internal static class DvergrCompanionFollowManager
    {
        private const float FollowLogInterval = 5f;
        private const float FollowOwnerGracePeriod = 10f;
        /// <summary>
        /// Both tables are keyed by companion ZDOID and hold per-session data. ResetSessionState
        /// empties them; RemoveFollowState drops one companion.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> _lastFollowLogTimes =
            new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> _followOwnerMissingSince =
            new Dictionary<ZDOID, float>();

        internal static int FollowLogCount => _lastFollowLogTimes.Count;

        internal static int MissingOwnerCount => _followOwnerMissingSince.Count;

        internal static void UpdateFollow(MonsterAI monsterAI)
        {
            Character character = monsterAI.GetComponent<Character>();
            if (!character)
            {
                return;
            }

            ZNetView nview = monsterAI.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();

            // Process the remote dismissal even when its owner/player are unavailable.
            if (zdo.GetBool("HexDvergr_PendingUnhire", false))
            {
                // Checked before the hired flag, so a pending dismissal is processed even if that
                // flag is already cleared.
                DvergrCompanionUnhireManager.ProcessPendingUnhire(character);
                return;
            }

            if (!zdo.GetBool("HexDvergr_IsHired", false))
            {
                // Not hired: forget any missing-owner timer so a later hire starts its grace
                // period afresh.
                _followOwnerMissingSince.Remove(zdo.m_uid);
                return;
            }

            // The pending teleport stays set until the owner is found among loaded players, so it
            // is retried every update. The move is written to both the transform and the ZDO, two
            // units to the owner's right.
            if (DvergrCompanionModeManager.GetMode(character) == DvergrCompanionMode.Unsummon
                && zdo.GetBool("HexDvergr_PendingModeTeleport", false))
            {
                long ownerIdForTeleport = zdo.GetLong("HexDvergr_HiredBy", 0);
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player && player.GetPlayerID() == ownerIdForTeleport)
                    {
                        Vector3 targetPosition = player.transform.position + player.transform.right * 2f;
                        character.transform.position = targetPosition;
                        zdo.SetPosition(targetPosition);
                        zdo.Set("HexDvergr_PendingModeTeleport", false);
                        break;
                    }
                }
            }

            // Sentry holds position by clearing the follow target. The missing-owner timer is
            // reset so the grace period restarts when following resumes.
            if (DvergrCompanionModeManager.GetMode(character) == DvergrCompanionMode.Sentry)
            {
                if (monsterAI.GetFollowTarget())
                {
                    monsterAI.SetFollowTarget(null);
                }

                _followOwnerMissingSince.Remove(zdo.m_uid);
                return;
            }

            long ownerId = zdo.GetLong("HexDvergr_HiredBy", 0);
            GameObject currentFollowTarget = monsterAI.GetFollowTarget();

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player && player.GetPlayerID() == ownerId)
                {
                    if (_followOwnerMissingSince.TryGetValue(zdo.m_uid, out float missingSince))
                    {
                        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                        {
                            Plugin.Log.LogInfo(
                                $"[Dvergr Companion] Follow owner resolved: " +
                                $"Dvergr={character.name}, " +
                                $"OwnerPlayerID={ownerId}, " +
                                $"Waited={Time.time - missingSince:F2}s");
                        }

                        _followOwnerMissingSince.Remove(zdo.m_uid);
                    }

                    // Reassigns only when the target differs, clearing the patrol point first.
                    if (currentFollowTarget != player.gameObject)
                    {
                        monsterAI.ResetPatrolPoint();
                        monsterAI.SetFollowTarget(player.gameObject);
                        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
                        {
                            Plugin.Log.LogInfo(
                                $"[Dvergr Companion] Follow target assigned: " +
                                $"Dvergr={character.name}, Player={player.GetPlayerName()}");
                        }
                    }

                    if (ShouldLogFollow(zdo.m_uid))
                    {
                        float distance = Vector3.Distance(
                            monsterAI.transform.position,
                            player.transform.position);
                        Plugin.Log.LogInfo(
                            $"[Dvergr Companion] Follow status: " +
                            $"Dvergr={character.name}, " +
                            $"Player={player.GetPlayerName()}, " +
                            $"Distance={distance:F2}");
                    }

                    return;
                }
            }

            // The timer starts on the first update that misses the owner. It keeps running until
            // the owner is found, sentry mode is set or the companion is unhired.
            if (!_followOwnerMissingSince.TryGetValue(zdo.m_uid, out float ownerMissingSince))
            {
                ownerMissingSince = Time.time;
                _followOwnerMissingSince[zdo.m_uid] = ownerMissingSince;
            }

            float missingFor = Time.time - ownerMissingSince;
            // The old follow target is kept during the grace period. Example: missing since 100 s,
            // it is dropped at 110 s.
            if (missingFor < FollowOwnerGracePeriod)
            {
                return;
            }

            // Whether the owner is the local player only changes which message is logged.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer && localPlayer.GetPlayerID() == ownerId)
            {
                if (ShouldLogFollow(zdo.m_uid))
                {
                    Plugin.Log.LogWarning(
                        $"[Dvergr Companion] Local follow owner not found: " +
                        $"Dvergr={character.name}, " +
                        $"ZDO={zdo.m_uid}, " +
                        $"OwnerPlayerID={ownerId}, " +
                        $"LocalPlayerID={localPlayer.GetPlayerID()}, " +
                        $"MissingFor={missingFor:F2}s");
                }
            }
            else if (ShouldLogFollow(zdo.m_uid))
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Companion] Remote follow owner unavailable: " +
                    $"Dvergr={character.name}, " +
                    $"ZDO={zdo.m_uid}, " +
                    $"OwnerPlayerID={ownerId}, " +
                    $"LocalPlayerID={(localPlayer ? localPlayer.GetPlayerID() : 0)}, " +
                    $"MissingFor={missingFor:F2}s");
            }

            // After the grace period the companion stops following anything.
            if (currentFollowTarget)
            {
                monsterAI.SetFollowTarget(null);
            }
        }

        internal static void ResetSessionState()
        {
            _lastFollowLogTimes.Clear();
            _followOwnerMissingSince.Clear();
        }

        internal static void RemoveFollowState(ZDOID companionId)
        {
            _lastFollowLogTimes.Remove(companionId);
            _followOwnerMissingSince.Remove(companionId);
        }

        /// <summary>
        /// Rate-limits follow logs to one per companion every 5 s. Nothing is recorded while debug
        /// logging is off.
        /// </summary>
        private static bool ShouldLogFollow(ZDOID zdoId)
        {
            if (!HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
            {
                return false;
            }

            if (_lastFollowLogTimes.TryGetValue(zdoId, out float lastLogTime)
                && Time.time - lastLogTime < FollowLogInterval)
            {
                return false;
            }

            _lastFollowLogTimes[zdoId] = Time.time;
            return true;
        }
    }
}
