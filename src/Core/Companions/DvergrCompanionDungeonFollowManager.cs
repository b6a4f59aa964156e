/*
 * Detects when a hired companion following its owner inside an interior has been cut off from
 * them. After a configurable wait with no progress, it teleports the companion to a free spot
 * beside the owner. Update runs on each AI tick: it checks eligibility through IsDungeonFollow and
 * limits the real work to once every half second. A per-character FollowState in the shared States
 * dictionary records when the current separation began and the best distance reached.
 * TryGetDestination picks the landing point by probing the ground and body clearance around the
 * owner. RemoveCharacter and the resets inside Update drop the state so that a later separation
 * starts fresh.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static class DvergrCompanionDungeonFollowManager
{
    /// <summary>
    /// BlockedSince is when the current no-progress window started, BestDistance is the closest
    /// distance to the owner during that window, and WasSeparated is whether the last check found
    /// the companion cut off.
    /// </summary>
    private sealed class FollowState
    {
        internal float NextCheck;
        internal float BlockedSince;
        internal float BestDistance;
        internal GameObject Owner;
        internal bool WasSeparated;
    }

    private static readonly Dictionary<Character, FollowState> States = new();
    /// <summary>
    /// Delegates bound through reflection to non-public BaseAI methods, created once when the class
    /// is first used.
    /// </summary>
    private static readonly System.Func<BaseAI, Vector3, bool> HavePath =
        AccessTools.MethodDelegate<System.Func<BaseAI, Vector3, bool>>(
            AccessTools.Method(typeof(BaseAI), "HavePath"));
    private static readonly System.Func<BaseAI, Character, bool> CanSee =
        AccessTools.MethodDelegate<System.Func<BaseAI, Character, bool>>(
            AccessTools.Method(typeof(BaseAI), "CanSeeTarget", [typeof(Character)]));

    /// <summary>
    /// True only when all of these hold: recovery is enabled, the follow target is a player, both
    /// are in an interior, that player hired this companion, and sentry mode is off.
    /// </summary>
    internal static bool IsDungeonFollow(MonsterAI ai)
    {
        if (!HexDvergrAlliesConfiguration.CompanionEnableDungeonFollowRecovery.Value) return false;

        Character character = ai.GetComponent<Character>();
        GameObject owner = ai.GetFollowTarget();
        Player player = owner ? owner.GetComponent<Player>() : null;
        return character && player && character.InInterior() && player.InInterior() &&
            DvergrCompanionManager.IsHiredByPlayer(character, player) &&
            !DvergrCompanionSentryMode.IsActive(character);
    }

    /// <summary>
    /// Returns false when IsDungeonFollow fails and clears any stored state. Every path after that
    /// check returns true.
    /// </summary>
    internal static bool Update(MonsterAI ai)
    {
        Character character = ai.GetComponent<Character>();
        if (!IsDungeonFollow(ai))
        {
            if (character) States.Remove(character);
            return false;
        }

        ZNetView view = character.GetComponent<ZNetView>();
        // Only the owner of the companion's network object moves it.
        if (!view || !view.IsValid() || !view.IsOwner()) return true;

        GameObject ownerObject = ai.GetFollowTarget();
        Player owner = ownerObject.GetComponent<Player>();
        // Recovery pauses while the owner is dead or teleporting, or while the companion is
        // attacking or riding as a ship passenger. The state is discarded, so the wait starts over
        // afterwards.
        if (owner.IsDead() || owner.IsTeleporting() || character.InAttack() ||
            DvergrCompanionShipManager.IsPassenger(character))
        {
            States.Remove(character);
            return true;
        }

        // A new state is created the first time, or when the follow target object has changed. It
        // starts the window now from the current distance.
        if (!States.TryGetValue(character, out FollowState state) || state.Owner != ownerObject)
        {
            state = new FollowState
            {
                Owner = ownerObject,
                BlockedSince = Time.time,
                BestDistance = Vector3.Distance(character.transform.position, ownerObject.transform.position)
            };
            States[character] = state;
        }

        // Checks run at most once every 0.5 seconds per companion.
        if (Time.time < state.NextCheck) return true;
        state.NextCheck = Time.time + 0.5f;

        float distance = Vector3.Distance(character.transform.position, ownerObject.transform.position);
        float heightDifference = Mathf.Abs(character.transform.position.y - ownerObject.transform.position.y);
        int blockMask = AccessTools.StaticFieldRefAccess<int>(typeof(BaseAI), "m_viewBlockMask");
        bool blocked = Physics.Linecast(character.GetCenterPoint(), owner.GetCenterPoint(),
            blockMask, QueryTriggerInteraction.Ignore);
        bool havePath = HavePath(ai, ownerObject.transform.position);
        // The companion counts as separated when it is more than 1.5 m away and the view is
        // blocked, no path exists, or the height difference is at least 2.5 m.
        bool shouldFollow = distance > 1.5f && (blocked || !havePath || heightDifference >= 2.5f);
        Character target = ai.GetTargetCreature();
        // A visible enemy within 12 m and roughly on the owner's level is a reason to stay, so a
        // teleport does not pull the companion out of a fight.
        bool hasCurrentCombatTarget = target &&
            Mathf.Abs(target.transform.position.y - owner.transform.position.y) < 2.5f &&
            Vector3.Distance(character.transform.position, target.transform.position) < 12f &&
            CanSee(ai, target);
        if (!shouldFollow || hasCurrentCombatTarget)
        {
            state.BlockedSince = Time.time;
            state.BestDistance = distance;
            state.WasSeparated = false;
            return true;
        }

        // The wait restarts on the first separated check and whenever the companion closes in by
        // at least 0.5 m. With a best of 10 m, 9.6 m keeps the timer running, while 9.4 m resets
        // it to now.
        if (!state.WasSeparated || state.BestDistance - distance >= 0.5f)
        {
            state.BlockedSince = Time.time;
            state.BestDistance = distance;
            state.WasSeparated = true;
            return true;
        }

        // The teleport happens only after the configured delay passes without that kind of
        // progress.
        if (Time.time - state.BlockedSince <
            HexDvergrAlliesConfiguration.CompanionDungeonFollowRecoveryDelay.Value)
        {
            return true;
        }

        // If no spot around the owner is clear, nothing moves and the next check tries again.
        if (!TryGetDestination(character, owner, blockMask, out Vector3 destination)) return true;

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
        {
            HexLog.LogInfo($"[Dvergr Dungeon Follow Recovery] Dvergr={character.GetZDOID()}, Distance={distance:F2}, HeightDifference={heightDifference:F2}, Blocked={blocked}, HavePath={havePath}, From={character.transform.position}, To={destination}");
        }

        Rigidbody rigidbody = character.GetComponent<Rigidbody>();
        if (rigidbody)
        {
            // Velocities are zeroed and both the rigidbody and the transform are moved, so physics
            // does not carry the old motion. The ZDO position is written so other peers get the
            // new location.
            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
            rigidbody.position = destination;
        }

        character.transform.position = destination;
        view.GetZDO().SetPosition(destination);
        // Resetting the patrol point and removing the state let the companion resume following
        // from its new place with a fresh window.
        ai.ResetPatrolPoint();
        States.Remove(character);
        return true;
    }

    /// <summary>
    /// Tries up to five points around the player in this order: the player's own position, then
    /// 0.75 m to the right, left, behind and in front. Returns the first point that passes.
    /// </summary>
    private static bool TryGetDestination(Character character, Player player, int mask, out Vector3 destination)
    {
        destination = Vector3.zero;
        CapsuleCollider collider = character.GetComponent<CapsuleCollider>();
        if (!collider) return false;

        Vector3 scale = character.transform.lossyScale;
        // The capsule is sized by world scale. Radius 0.4 with scale (1.2, 1, 1.2) gives 0.48, and
        // height 1.8 stays 1.8, so endOffset reaches 0.9 − 0.48 = 0.42 above and below the centre.
        float radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float height = Mathf.Max(collider.height * Mathf.Abs(scale.y), radius * 2f);
        Vector3 center = character.transform.TransformVector(collider.center);
        Vector3 endOffset = Vector3.up * (height * 0.5f - radius);

        foreach (Vector3 offset in new[] {
            Vector3.zero,
            player.transform.right * 0.75f,
            -player.transform.right * 0.75f,
            -player.transform.forward * 0.75f,
            player.transform.forward * 0.75f })
        {
            Vector3 candidate = player.transform.position + offset;
            // The ray starts 0.5 m above the candidate and reaches 1.1 m down, so it finds ground
            // from 0.5 m above to 0.6 m below. A hit normal with y under 0.5 (slopes steeper than
            // 60°) rejects the point, as does ground more than 0.6 m from the player's height.
            if (!Physics.Raycast(candidate + Vector3.up * 0.5f, Vector3.down,
                    out RaycastHit hit, 1.1f, mask, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.5f ||
                Mathf.Abs(hit.point.y - player.transform.position.y) > 0.6f) continue;

            // Raised 0.1 m so the capsule test does not collide with the floor it stands on.
            candidate.y = hit.point.y + 0.1f;
            Vector3 bodyCenter = candidate + center;
            // The point fails if the body would overlap geometry or if it is not visible from the
            // player's centre, which stops the companion landing behind a wall.
            if (Physics.CheckCapsule(bodyCenter - endOffset, bodyCenter + endOffset,
                    radius, mask, QueryTriggerInteraction.Ignore) ||
                Physics.Linecast(player.GetCenterPoint(), bodyCenter, mask,
                    QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            destination = candidate;
            return true;
        }

        return false;
    }

    internal static void RemoveCharacter(Character character)
    {
        States.Remove(character);
    }
}
