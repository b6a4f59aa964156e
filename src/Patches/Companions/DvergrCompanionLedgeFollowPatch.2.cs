using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Patches.Companions;

/// <summary>
/// Walks a hired companion off a ledge toward a follow target at least 3 units below and 2 to 12
/// units away horizontally.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class DvergrCompanionLedgeFollowPatch
{
    // Minimum height of the companion above its follow target.
    private const float MinimumHeightDifference = 3f;
    /// <summary>
    /// The push only applies inside this horizontal band; outside it, vanilla movement stands.
    /// </summary>
    private const float MinimumHorizontalDistance = 2f;
    private const float MaximumHorizontalDistance = 12f;

    [HarmonyPostfix]
    private static void Postfix(MonsterAI __instance)
    {
        Character companion = __instance.GetComponent<Character>();

        if (!companion
            || !DvergrCompanionState.IsHired(companion))
        {
            return;
        }

        ZNetView view = companion.GetComponent<ZNetView>();
        if (!view
            || !view.IsValid()
            || !view.IsOwner())
        {
            return;
        }

        GameObject followTarget = __instance.GetFollowTarget();
        if (!followTarget)
        {
            return;
        }

        // A companion with a creature or static target keeps its combat movement.
        if (__instance.GetTargetCreature() != null
            || __instance.GetStaticTarget() != null)
        {
            return;
        }

        Vector3 companionPosition = companion.transform.position;
        Vector3 targetPosition = followTarget.transform.position;
        // For example, a companion at y=20 with its target at y=16 has a difference of 4, so the
        // check continues.
        if (companionPosition.y - targetPosition.y
            < MinimumHeightDifference)
        {
            return;
        }

        // The postfix runs after vanilla UpdateAI, so this overrides the move direction set this
        // frame. Zeroing y keeps the push level and measures ground distance only.
        Vector3 toTarget = targetPosition - companionPosition;
        toTarget.y = 0f;
        float horizontalDistance = toTarget.magnitude;
        if (horizontalDistance < MinimumHorizontalDistance
            || horizontalDistance > MaximumHorizontalDistance)
        {
            return;
        }

        // Move and run horizontally toward the follow target below.
        companion.SetMoveDir(toTarget.normalized);
        companion.SetRun(true);
    }
}
