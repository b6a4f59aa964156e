/*
 * Tidies a BepInEx ConfigFile through two non-public dictionaries read by reflection. It discards
 * orphaned entries, which are values with no bound setting, and rebuilds the bound entries in a
 * fixed order. It returns true when anything was discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace HexDvergrAllies.Core
{
    internal static class HexConfigurationMigration
    {
        private static readonly PropertyInfo UnboundEntriesProperty =
            typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic)!;

        private static readonly PropertyInfo BoundEntriesProperty =
            typeof(ConfigFile).GetProperty("Entries", BindingFlags.Instance | BindingFlags.NonPublic)!;

        internal static bool Complete(ConfigFile config)
        {
            Dictionary<ConfigDefinition, string> unbound = (Dictionary<ConfigDefinition, string>)UnboundEntriesProperty.GetValue(config)!;

            bool hadUnbound = unbound.Count > 0;
            unbound.Clear();

            Dictionary<ConfigDefinition, ConfigEntryBase> bound = (Dictionary<ConfigDefinition, ConfigEntryBase>)BoundEntriesProperty.GetValue(config)!;

            // Entries sort by section name (ordinal), then by ConfigurationManagerAttributes.Order
            // with the highest first and no attribute counting as 0, then by key (ordinal); for
            // example, within one section an entry with Order 5 precedes an untagged one.
            KeyValuePair<ConfigDefinition, ConfigEntryBase>[] ordered = bound
                .OrderBy(pair => pair.Key.Section, StringComparer.Ordinal)
                .ThenByDescending(pair => pair.Value.Description.Tags
                    .OfType<ConfigurationManagerAttributes>()
                    .Select(attributes => attributes.Order ?? 0)
                    .FirstOrDefault())
                .ThenBy(pair => pair.Key.Key, StringComparer.Ordinal)
                .ToArray();

            // The dictionary is cleared and refilled so that its enumeration follows the sorted
            // insertion order.
            bound.Clear();

            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in ordered)
            {
                bound.Add(pair.Key, pair.Value);
            }

            return hadUnbound;
        }
    }
}
