/*
 * Wraps global key changes in scopes from DvergrStarterMapRefreshGuard. Single key adds and
 * removals, and full key syncs, each open a scope in a prefix and close it in a finalizer.
 * Game.UpdateNoMap runs only while the guard's ShouldRefreshMap is true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HexDvergrAllies.Core.Features.Progression;

namespace HexDvergrAllies.Patches.Networking
{
    [HarmonyPatch]
    internal static class ZoneSystemStarterKeyMapPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Both targets share the (string, bool) signature, so __0 in the prefix is the key
            // name for either one.
            yield return AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyAdd), new[] { typeof(string), typeof(bool) });
            yield return AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyRemove), new[] { typeof(string), typeof(bool) });
        }

        private static void Prefix(string __0, out IDisposable __state)
        {
            __state = DvergrStarterMapRefreshGuard.BeginKeyUpdate(__0);
        }

        /// <summary>
        /// A finalizer runs whether the original returns or throws, so an open scope is disposed
        /// either way. Returning the exception unchanged lets it still propagate.
        /// </summary>
        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            if (__state != null) {
                __state.Dispose();
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_GlobalKeys))]
    internal static class ZoneSystemStarterKeySyncMapPatch
    {
        private static void Prefix(
            ZoneSystem __instance,
            List<string> __1,
            out IDisposable __state)
        {
            // __1 is the incoming key list, passed alongside the keys held before the sync is
            // applied.
            __state = DvergrStarterMapRefreshGuard.BeginSync(__instance.GetGlobalKeys(), __1);
        }

        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            if (__state != null) {
                __state.Dispose();
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.UpdateNoMap))]
    internal static class GameStarterKeyMapRefreshPatch
    {
        private static bool Prefix()
        {
            // False skips vanilla UpdateNoMap for that call.
            return DvergrStarterMapRefreshGuard.ShouldRefreshMap;
        }
    }
}
