/*
 * Checks the plugin's lifecycle and services: unloading and reloading the plugin, picking up an
 * edited settings file, localization with a language-folder override, debug-only logging, and the
 * debug buttons that queue starter test controls. Logs captures log output by hooking the static
 * ManualLogSource.LogEvent for the length of one action. Settings that a test changes are restored
 * in finally blocks, or right after the results are read, because every test shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HexDvergrAllies.Assets;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.HexLocalization;
using HexDvergrAllies.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HexDvergrAllies.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginUnloadsCleanlyAndLoadsAgainToTheEndOfAwake()
        {
            Plugin old = GameHost.Plugin;
            string path = old.Config.ConfigFilePath;
            MethodInfo playerUpdate = AccessTools.Method(typeof(Player), "Update");
            Sprite portrait = AssetHelper.DvergrPortrait;
            bool circling = HexDvergrAlliesConfiguration.CompanionEnableCombatCircling.Value;
            // With SaveOnConfigSet off, the flipped value exists only in memory, so finding it in
            // the file later shows that unloading saved the config.
            old.Config.SaveOnConfigSet = false;
            HexDvergrAlliesConfiguration.CompanionEnableCombatCircling.Value = !circling;

            Object.Destroy(old.gameObject);

            Assert.Contains($"EnableCombatCircling = {(!circling ? "true" : "false")}", File.ReadAllLines(path));
            // After the unload, the Harmony patch on Player.Update is gone and the key comes back
            // unlocalized in brackets.
            Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetPatchInfo(playerUpdate)?.Owners ?? Enumerable.Empty<string>());
            Localization.instance.SetLanguage("English");
            Assert.Equal("[hex_dvergr_rename]", Localization.instance.Localize("$hex_dvergr_rename"));

            // The stale [Old] section and the removed terminal command let the reload show that it
            // drops unbound entries and registers the command again.
            File.AppendAllText(path, "\n[Old]\nGone = 1\n");
            Terminal.commands.Remove("hex_dvergr_reset");
            Plugin plugin = null;
            List<string> logs = Logs(() => plugin = StandInWorld.LoadPlugin());
            // The value is restored before the asserts, so a failure cannot leave the flipped
            // setting behind.
            HexDvergrAlliesConfiguration.CompanionEnableCombatCircling.Value = circling;

            Assert.NotSame(old, plugin);
            Assert.NotNull(AssetHelper.DvergrPortrait);
            // A different portrait object shows the assets were loaded again.
            Assert.NotSame(portrait, AssetHelper.DvergrPortrait);
            string[] keys = File.ReadAllLines(path).Where(line => line.Contains(" = ")).Select(line => line.Split(" = ")[0]).ToArray();
            Assert.DoesNotContain("Gone", keys);
            Assert.Equal(26, keys.Length);
            string[] shortcuts = { "UIShortcut", "InteractionShortcut", "SentryShortcut", "RecallShortcut" };
            Assert.Equal(shortcuts, keys.Where(shortcuts.Contains));
            Assert.Equal("Rename", HexLocalizationManager.Localize("$hex_dvergr_rename"));
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(playerUpdate).Owners);
            Assert.True(Terminal.commands.ContainsKey("hex_dvergr_reset"));
            Assert.NotNull(plugin.GetComponent<DvergrStarterEncounterManager>());
            // The load message is the last log line, so loading ran to the end of Awake.
            Assert.Equal("HexDvergrAllies v0.0.3 loaded.", logs.Last());
        }

        [Fact]
        public void EditedSettingsFileIsReloadedAndUnboundEntriesDropped()
        {
            GameHost.NewWorld();
            string path = GameHost.Plugin.Config.ConfigFilePath;
            ConfigEntry<bool> circling = HexDvergrAlliesConfiguration.CompanionEnableCombatCircling;
            bool original = circling.Value;
            string from = $"EnableCombatCircling = {(original ? "true" : "false")}";
            string to = $"EnableCombatCircling = {(!original ? "true" : "false")}";

            File.WriteAllText(path, File.ReadAllText(path).Replace(from, to) + "\n[Old]\nGone = 1\n");
            // Waits up to 300 frames of 10 ms sleep each, about 3 s, until the edited value is
            // picked up and Gone has left the file; the sleep lets real time pass between frames.
            for (int frame = 0; frame < 300 && (circling.Value == original || File.ReadAllText(path).Contains("Gone")); frame++)
            {
                Thread.Sleep(10);
                GameLoop.RunFrame();
            }

            // The results are read before the value is restored, so the asserts see the reloaded
            // state.
            bool reloaded = circling.Value;
            string saved = File.ReadAllText(path);
            circling.Value = original;
            Assert.Equal(!original, reloaded);
            Assert.DoesNotContain("Gone", saved);
            Assert.Contains(to, saved);
        }

        [Fact]
        public void LocalizeFormatsEnglishAndALanguageFolderOverridesIt()
        {
            _ = GameHost.Plugin;
            Assert.Equal("Mode: Sentry", HexLocalizationManager.Localize("$hex_dvergr_mode_label", "Sentry"));
            Assert.StartsWith("Release this Dvergr from your service?\n\nYour", HexLocalizationManager.Localize("$hex_dvergr_break_description"));

            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Translations", "Deutsch");
            Directory.CreateDirectory(folder);
            // The override file translates only the rename key, so Break Pact falls back to
            // English.
            File.WriteAllText(Path.Combine(folder, "hex.csv"), "Language,Deutsch\nhex_dvergr_rename,Umbenennen\n");
            try
            {
                Localization.instance.SetLanguage("Deutsch");
                Assert.Equal("Umbenennen", HexLocalizationManager.Localize("$hex_dvergr_rename"));
                Assert.Equal("Break Pact", HexLocalizationManager.Localize("$hex_dvergr_break_pact"));
            }
            finally
            {
                // The folder is deleted and English restored even when an assert fails.
                Directory.Delete(folder, true);
                Localization.instance.SetLanguage("English");
            }

            Assert.Equal("Rename", HexLocalizationManager.Localize("$hex_dvergr_rename"));
        }

        [Fact]
        public void DebugLogsAreWrittenOnlyWhileEnabled()
        {
            _ = GameHost.Plugin;
            ConfigEntry<bool> debug = HexDvergrAlliesConfiguration.EnableDebugLogs;
            // SetLanguage reloads the plugin's localization, which logs its summary line only
            // while EnableDebugLogs is on.
            List<string> silent = Logs(() => Localization.instance.SetLanguage("English"));
            debug.Value = true;
            List<string> written;
            try
            {
                written = Logs(() => Localization.instance.SetLanguage("English"));
            }
            finally
            {
                debug.Value = false;
            }

            Assert.DoesNotContain(silent, line => line.StartsWith("Dvergr localization loaded"));
            Assert.Contains("Dvergr localization loaded: Embedded English, Language=English", written);
        }

        [Theory]
        [InlineData("StarterTestKill", "Kill starter (test)", "[Starter Test] Kill requested for loaded starters belonging to character 1001")]
        [InlineData("StarterTestReset", "Reset starter (test)", "[Starter Test] Introduction reset at existing camp for character 1001")]
        public void DebugButtonClickQueuesTheStarterTestControl(string key, string label, string expected)
        {
            GameHost.NewWorld();
            // Bind returns the row the plugin already bound, so its tags hold the single
            // ConfigurationManagerAttributes with the custom drawer.
            ConfigEntry<bool> row = GameHost.Plugin.Config.Bind("Debug", key, false);
            ConfigurationManagerAttributes attributes = (ConfigurationManagerAttributes)row.Description.Tags.Single();
            HexDvergrAlliesConfiguration.EnableDebugLogs.Value = true;
            List<string> logs;
            try
            {
                logs = Logs(() =>
                {
                    // The labelled button is clicked while CustomDrawer draws the row, and two
                    // frames then let the queued control run and log.
                    GameLoop.ClickGuiButton(label);
                    attributes.CustomDrawer(row);
                    GameLoop.RunFrames(2);
                });
            }
            finally
            {
                HexDvergrAlliesConfiguration.EnableDebugLogs.Value = false;
            }

            Assert.Contains(expected, logs);
        }

        /// <summary>
        /// Collects every log line written during action and unsubscribes in finally, so handlers
        /// do not pile up on the static event.
        /// </summary>
        private static List<string> Logs(Action action)
        {
            List<string> lines = new List<string>();
            EventHandler<LogEventArgs> handler = (_, args) => lines.Add(args.Data?.ToString());
            ManualLogSource.LogEvent += handler;
            try
            {
                action();
            }
            finally
            {
                ManualLogSource.LogEvent -= handler;
            }

            return lines;
        }
    }
}
