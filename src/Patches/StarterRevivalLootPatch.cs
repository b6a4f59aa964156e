/*
 * Gives starter revival tombstones their own rules, with every decision made by
 * DvergrStarterRevivalManager. Suppressed deaths drop nothing, and despawn, hover text and
 * interaction are handled by the manager. Opening or emptying such a tombstone's container is
 * refused.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Features.Progression;
using UnityEngine;

namespace HexDvergrAllies.Patches
{
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class StarterRevivalLootPatch
    {
        private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (!DvergrStarterRevivalManager.SuppressDeathLoot(__instance)) {
                return true;
            }

            // Returns an empty drop list in place of vanilla's and skips generating one.
            __result = new List<KeyValuePair<GameObject, int>>();
            return false;
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.UpdateDespawn))]
    internal static class StarterTombstoneUpdatePatch
    {
        private static bool Prefix(TombStone __instance)
        {
            // The manager's return value decides whether vanilla despawn logic also runs for this
            // tombstone.
            return DvergrStarterRevivalManager.UpdateTombstone(__instance);
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
    internal static class StarterTombstoneHoverPatch
    {
        private static bool Prefix(TombStone __instance, ref string __result)
        {
            if (!DvergrStarterRevivalManager.IsTombstone(__instance)) {
                return true;
            }

            __result = DvergrStarterRevivalManager.HoverText(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
    internal static class StarterTombstoneInteractPatch
    {
        /// <summary>
        /// __0 is the interacting humanoid and __1 the hold flag, and both are passed on unchanged.
        /// </summary>
        private static bool Prefix(TombStone __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (!DvergrStarterRevivalManager.IsTombstone(__instance)) {
                return true;
            }

            DvergrStarterRevivalManager.Interact(__instance, __0, __1);
            // Vanilla interaction is skipped and false is returned, whatever the manager did.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.TakeAll))]
    internal static class StarterTombstoneTakeAllPatch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            // Shares the Container.Interact prefix, so taking all from a starter tombstone and
            // opening one are refused by the same check.
            return StarterTombstoneContainerPatch.Prefix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class StarterTombstoneContainerPatch
    {
        internal static bool Prefix(Container __instance, ref bool __result)
        {
            if (!DvergrStarterRevivalManager.IsTombstone(__instance)) {
                return true;
            }

            // With the original skipped and a false result, the tombstone container neither opens
            // nor gives up its items.
            __result = false;
            return false;
        }
    }
}
