/*
 * Decides whether map refreshes are suppressed while starter keys are written or synced, and keeps
 * that decision and a sync nesting depth in two static fields. Each begin call returns a scope
 * that saves both fields, overwrites them, and restores the saved values on its first Dispose.
 * Scopes must therefore be disposed in the reverse order they were opened. A key update inside an
 * open sync keeps the sync's decision, while outside one it suppresses only for keys with the
 * starter encounter prefixes.
 */
using System;
using System.Collections.Generic;

namespace HexDvergrAllies.Core.Features.Progression;

internal static class DvergrStarterMapRefreshGuard
{
    private static bool _suppressMapRefresh;
    private static int _syncDepth;

    internal static bool ShouldRefreshMap => !_suppressMapRefresh;

    internal static IDisposable BeginKeyUpdate(string key) => new Scope(_syncDepth > 0 ?
        _suppressMapRefresh : IsEncounterKey(key), _syncDepth);

    internal static IDisposable BeginSync(IEnumerable<string> currentKeys,
        IEnumerable<string> incomingKeys)
    {
        HashSet<string> current = GetSettings(currentKeys, out bool currentHasMetadata);
        HashSet<string> incoming = GetSettings(incomingKeys, out bool incomingHasMetadata);
        // Refresh is suppressed only when at least one side carries encounter keys and the
        // remaining keys match ignoring case: {Biome, hex_starter_v1_pos} against {biome} gives
        // true, while two sets with no encounter keys give false.
        bool settlementMutationOnly = (currentHasMetadata || incomingHasMetadata) &&
            current.SetEquals(incoming);
        return new Scope(settlementMutationOnly, _syncDepth + 1);
    }

    private static bool IsEncounterKey(string key) => key != null &&
        (key.StartsWith("hex_starter_v1_", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("hex_starter_v2_", StringComparison.OrdinalIgnoreCase));

    private static HashSet<string> GetSettings(IEnumerable<string> keys, out bool hasMetadata)
    {
        HashSet<string> settings = new(StringComparer.OrdinalIgnoreCase);
        hasMetadata = false;
        foreach (string key in keys)
        {
            if (IsEncounterKey(key))
            {
                hasMetadata = true;
                continue;
            }

            settings.Add(key);
        }

        return settings;
    }

    private sealed class Scope : IDisposable
    {
        private readonly bool _previousSuppression;
        private readonly int _previousDepth;
        private bool _disposed;

        internal Scope(bool suppress, int depth)
        {
            _previousSuppression = _suppressMapRefresh;
            _previousDepth = _syncDepth;
            _suppressMapRefresh = suppress;
            _syncDepth = depth;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _suppressMapRefresh = _previousSuppression;
            _syncDepth = _previousDepth;
        }
    }
}
