/*
 * Lets a player damage a giant bone rock inside an enabled Dverger-faction private area without
 * triggering that area. The prefix finds the first enabled area that contains the rock. If that
 * area belongs to Dverger, it clears m_triggerPrivateArea for the duration of RPC_Damage and sets
 * __state. The finalizer restores the flag whenever __state is set, even when RPC_Damage throws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
internal static class MineRock5RPCDamagePatch
{
    private static readonly Func<PrivateArea, bool> IsAreaEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
    private static readonly Func<PrivateArea, Vector3, float, bool> IsInsideArea = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), nameof(PrivateArea.IsInside), new System.Type[2]
    {
        typeof(Vector3),
        typeof(float)
    }));
    /// <summary>
    /// Ref access to the private static list of all private areas.
    /// </summary>
    private static ref List<PrivateArea> AllAreas => ref AccessTools.StaticFieldRefAccess<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");

    private static void Prefix(MineRock5 __instance, HitData hit, out bool __state)
    {
        __state = false;
        // Only rocks that would trigger an area and carry the giant bone name are handled.
        if (!__instance.m_triggerPrivateArea || __instance.m_name != "$piece_giant_bone")
        {
            return;
        }

        if (hit.GetAttacker() is not Player)
        {
            return;
        }

        foreach (PrivateArea area in AllAreas)
        {
            if (!IsAreaEnabled(area) || !IsInsideArea(area, __instance.transform.position, 0f))
            {
                continue;
            }

            // Only the first matching area is considered: a non-Dverger area stops the search and
            // leaves the flag untouched.
            if (area.m_ownerFaction != Character.Faction.Dverger)
            {
                break;
            }

            __instance.m_triggerPrivateArea = false;
            __state = true;
            break;
        }
    }

    private static Exception Finalizer(MineRock5 __instance, bool __state, Exception __exception)
    {
        if (__state)
        {
            __instance.m_triggerPrivateArea = true;
        }
        // Returning __exception unchanged keeps Harmony's default behaviour of rethrowing it; the
        // value is null when the method succeeded.
        return __exception;
    }
}
