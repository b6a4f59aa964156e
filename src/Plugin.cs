/*
 * Entry point that wires the mod into BepInEx at load and undoes it at unload. Awake sets the
 * shared logger and instance, then binds and migrates configuration while automatic saving is
 * paused so that a single Save writes the result. It then starts localization, watches the config
 * file for edits, applies every Harmony patch in the assembly, registers trade terminal commands
 * and attaches the starter encounter manager. OnDestroy tears these down in roughly the reverse
 * order.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HexDvergrAllies.Assets;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.HexLocalization;
using HexDvergrAllies.Core.Trading;
using System;
using System.IO;
using System.Reflection;

namespace HexDvergrAllies
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "com.hex.dvergr.allies";
        private const string PluginName = "HexDvergrAllies";
        private const string PluginVersion = "0.0.3";

        private Harmony _harmonyInstance;
        private FileSystemWatcher _configFileWatcher;

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            AssetHelper.Initialize();
            // Paused so that binding and migration do not each write the file; the single Save
            // below writes the combined result before saving on set is turned back on.
            Config.SaveOnConfigSet = false;
			HexDvergrAlliesConfiguration.Init(Config);
            HexConfigurationMigration.Complete(Config);
            HexLocalizationManager.Initialize();
            Config.Save();
			Config.SaveOnConfigSet = true;
            // Started only after that Save, so the startup write is not picked up as an external
            // edit.
            SetupConfigWatcher();

            _harmonyInstance = new Harmony(PluginGuid);
            _harmonyInstance.PatchAll(Assembly.GetExecutingAssembly());
            DvergrTradeTerminalCommands.Register();
            gameObject.AddComponent<DvergrStarterEncounterManager>();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void SetupConfigWatcher()
        {
            _configFileWatcher = new FileSystemWatcher(
                Path.GetDirectoryName(Config.ConfigFilePath),
                Path.GetFileName(Config.ConfigFilePath)
            );

            _configFileWatcher.Changed += OnConfigFileChanged;
            _configFileWatcher.Created += OnConfigFileChanged;
            _configFileWatcher.Renamed += OnConfigFileChanged;
            _configFileWatcher.IncludeSubdirectories = true;
            // Routes watcher events through BepInEx's synchronizing object, so the handler runs on
            // the main thread and not on a watcher thread.
            _configFileWatcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
            _configFileWatcher.EnableRaisingEvents = true;
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            // A rename or delete can raise an event while no file is at the path; nothing is
            // reloaded in that case.
            if (!File.Exists(Config.ConfigFilePath))
            {
                return;
            }

            try
            {
                Log.LogDebug("Attempting to reload configuration...");
                Config.Reload();
                // Migration runs again after every reload, and the file is saved only when
                // migration returns true.
                if (HexConfigurationMigration.Complete(Config))
                {
                    Config.Save();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the handler returns, so the exception does not escape
                // the watcher event.
                Log.LogError($"There was an issue loading {Path.GetFileName(Config.ConfigFilePath)}: {ex}");

                return;
            }
        }

        private void OnDestroy()
        {
            Log.LogInfo($"{PluginName} v{PluginVersion} unloaded.");

            if (_configFileWatcher != null)
            {
                _configFileWatcher.EnableRaisingEvents = false;
                _configFileWatcher.Changed -= OnConfigFileChanged;
                _configFileWatcher.Created -= OnConfigFileChanged;
                _configFileWatcher.Renamed -= OnConfigFileChanged;
                _configFileWatcher.Dispose();
                _configFileWatcher = null;
            }

            Config.Save();
            // UnpatchAll with this id removes only the patches applied under this plugin's Harmony
            // id.
            _harmonyInstance?.UnpatchAll(PluginGuid);
            _harmonyInstance = null;
            HexLocalizationManager.Shutdown();
            Instance = null;
            Log = null;
        }
    }
}
