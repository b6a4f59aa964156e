/*
 * Declares the mod's user settings as static BepInEx config entries and binds each one to a
 * section and key in the given config file. Init must run before other code reads these fields,
 * since they stay null until it does; the plugin calls it during startup while automatic saving is
 * paused. Each entry carries a ConfigurationManagerAttributes tag that a settings UI reads for
 * sort order, advanced flags and custom drawing. Numeric entries carry ranges that BepInEx clamps
 * values into. Two debug entries are not stored in fields and exist only to draw buttons that
 * forward to the starter encounter manager.
 */
using BepInEx.Configuration;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.HexLocalization;
using System;
using System.Linq;
using UnityEngine;

namespace HexDvergrAllies
{
	internal static class HexDvergrAlliesConfiguration
	{
        /// <summary>
        /// Other code reads these through .Value, so a value changed in the settings UI or by a
        /// reloaded file is seen on the next read.
        /// </summary>
        internal static ConfigEntry<bool> EnablePlayerDamageImmunity;
        internal static ConfigEntry<bool> EnableDebugLogs;
        internal static ConfigEntry<bool> AllowTemporaryHomestead;
        internal static ConfigEntry<bool> CompanionEnableDungeonTargetFiltering;
        internal static ConfigEntry<bool> CompanionEnableDungeonFollowRecovery;
        internal static ConfigEntry<bool> CompanionEnableCombatCircling;
        internal static ConfigEntry<bool> CompanionEnableBloodMagicExperience;
        internal static ConfigEntry<bool> CompanionEnableAutoHealing;
        internal static ConfigEntry<bool> CompanionProtectSealPups;
        internal static ConfigEntry<KeyboardShortcut> CompanionInteractionShortcut;
        internal static ConfigEntry<KeyboardShortcut> CompanionSentryShortcut;
        internal static ConfigEntry<KeyboardShortcut> CompanionRecallShortcut;
        internal static ConfigEntry<float> CompanionMovementSpeedMultiplier;
        internal static ConfigEntry<float> CompanionFollowDistance;
        internal static ConfigEntry<float> CompanionTargetScanInterval;
        internal static ConfigEntry<float> CompanionDungeonFollowRecoveryDelay;
        internal static ConfigEntry<float> CompanionBloodMagicExperienceFactor;
        internal static ConfigEntry<float> CompanionHealthMultiplier;
        internal static ConfigEntry<float> CompanionDamageTakenMultiplier;
        internal static ConfigEntry<float> CompanionDamageDealtMultiplier;
        internal static ConfigEntry<float> CompanionAttackSpeedMultiplier;
        internal static ConfigEntry<float> CompanionAutoHealThreshold;
        internal static ConfigEntry<float> CompanionAutoHealCooldown;
        internal static ConfigEntry<KeyboardShortcut> CompanionUIShortcut;

        internal static void Init(ConfigFile config)
        {
            // The section and key strings are what the config file is keyed by, so renaming either
            // leaves a user's saved value under the old name and the default is used instead. The
            // order of Bind calls does not set display order; the Order tag does.
            CompanionProtectSealPups = config.Bind(
                "Dvergr Companion",
                "ProtectSealPups",
                true,
                new ConfigDescription(
                    "Prevents hired Dvergr from targeting or damaging baby seals. Adult seals and unhired Dvergr are unaffected.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 3100
                    }));

            // Read by both player damage patches: when false, player melee and area attacks can
            // hit Dverger-faction characters again, not only hired ones.
            EnablePlayerDamageImmunity = config.Bind(
                "General",
                "EnablePlayerDamageImmunity",
                true,
                new ConfigDescription(
                    "Prevents players from damaging Dvergr.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 2910
                    }));

            // Order values here run from 3100 down to 680 with gaps between them, which leaves
            // room to slot in an entry without renumbering the others.
            AllowTemporaryHomestead = config.Bind(
                "Dvergr Wards",
                "AllowTemporaryHomestead",
                true,
                new ConfigDescription(
                    "Allows players to place a workbench, stonecutter, wood portal, and stone portal inside Dvergr ward-protected areas. All other structures remain restricted.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 2900
                    }));

            // Works together with DungeonFollowRecoveryDelay, which sets how long this recovery
            // waits.
            CompanionEnableDungeonFollowRecovery = config.Bind(
                "Dvergr Companion",
                "EnableDungeonFollowRecovery",
                true,
                new ConfigDescription(
                    "Automatically recover a following companion separated by dungeon walls or floors. Does not affect outdoor following or Sentry mode.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 3000
                    }));

            // Defaults to true, so dungeon target filtering is active unless a user turns it off.
            CompanionEnableDungeonTargetFiltering = config.Bind(
                "Dvergr Companion",
                "EnableDungeonTargetFiltering",
                true,
                new ConfigDescription(
                    "In dungeons, keep an actionable enemy target and ignore enemies that cannot be reached or attacked with a clear view. Prevents chasing noises through walls and floors.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 2980
                    }));

            // The only companion behaviour toggle in this method that defaults to false, so
            // circling is off until a user enables it.
            CompanionEnableCombatCircling = config.Bind(
                "Dvergr Companion",
                "EnableCombatCircling",
                false,
                new ConfigDescription(
                    "Allow hired Dvergr to periodically stop attacking and circle their enemy. Does not change movement during weapon cooldowns.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 2970
                    }));

            // Works together with BloodMagicExperienceFactor, which scales the experience this
            // toggle enables.
            CompanionEnableBloodMagicExperience = config.Bind(
                "Dvergr Companion",
                "EnableBloodMagicExperience",
                true,
                new ConfigDescription(
                    "Hired Dvergr grant their owner Blood Magic experience when they deal health damage to a creature.",
                    null,
                    new ConfigurationManagerAttributes { Order = 2950 }));

            // Works together with AutoHealThreshold and AutoHealCooldown below.
            CompanionEnableAutoHealing = config.Bind(
                "Dvergr Companion",
                "EnableAutoHealing",
                true,
                new ConfigDescription(
                    "Automatically heals hired Dvergr companions when their health reaches the configured threshold.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 2820
                    }));

            // BepInEx clamps the value into 1 to 30 seconds, so a file value of 0 loads as 1 and
            // 45 loads as 30.
            CompanionDungeonFollowRecoveryDelay = config.Bind(
                "Dvergr Companion",
                "DungeonFollowRecoveryDelay",
                4f,
                new ConfigDescription(
                    "Seconds without progress before recovering a separated dungeon companion to a clear spot on your floor.",
                    new AcceptableValueRange<float>(1f, 30f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 840
                    }));

            // At the 0.1 minimum each companion scans ten times per second; at the default of 1 it
            // scans once per second; the 10 cap means at least one scan every ten seconds.
            CompanionTargetScanInterval = config.Bind(
                "Dvergr Companion",
                "TargetScanInterval",
                1f,
                new ConfigDescription(
                    "Seconds between enemy scans for hired Dvergr in Companion and Sentry modes. Lower values scan more often. Does not change attack cooldowns or special delays after giving up a chase.",
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 880
                    }));

            // Clamped into 0 to 10, so a file value of 12 loads as 10.
            CompanionBloodMagicExperienceFactor = config.Bind(
                "Dvergr Companion",
                "BloodMagicExperienceFactor",
                1f,
                new ConfigDescription(
                    "Blood Magic skill experience factor per damaging hit. Uses normal skill progression, not whole skill levels.",
                    new AcceptableValueRange<float>(0f, 10f),
                    new ConfigurationManagerAttributes { Order = 1090 }));

            // A KeyboardShortcut built from a single key has no modifiers, so plain O triggers the
            // recall.
            CompanionRecallShortcut = config.Bind(
                "Dvergr Companion",
                "RecallShortcut",
                new KeyboardShortcut(KeyCode.O),
                new ConfigDescription(
                    "Keyboard shortcut for Get over here. Recalls your hired Dvergr to your location and switches them to Companion mode.",
                    null,
                    new ConfigurationManagerAttributes { Order = 980 }));

            // The first key is the main key and the rest are modifiers, so this default is Left
            // Ctrl plus P.
            CompanionSentryShortcut = config.Bind(
                "Dvergr Companion",
                "SentryShortcut",
                new KeyboardShortcut(KeyCode.P, KeyCode.LeftControl),
                new ConfigDescription(
                    "Keyboard shortcut to toggle your hired Dvergr between Sentry and Companion mode. Sentry mode guards your current position.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 990
                    }));

            // Same layout as the sentry shortcut: the default is Left Shift plus E.
            CompanionInteractionShortcut = config.Bind(
                "Dvergr Companion",
                "InteractionShortcut",
                new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift),
                new ConfigDescription(
                    "Keyboard shortcut to forge or break a pact with a Dvergr companion.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 1000
                    }));

            // With a floor of 1 the multiplier can only keep or raise companion speed; the default
            // of 2.5 is in the middle of the range.
            CompanionMovementSpeedMultiplier = config.Bind(
                "Dvergr Companion",
                "MovementSpeedMultiplier",
                2.5f,
                new ConfigDescription(
                    "Movement speed multiplier for hired Dvergr companions.",
                    new AcceptableValueRange<float>(1f, 5f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 900
                    }));

            // Clamped into 1 to 30 meters.
            CompanionFollowDistance = config.Bind(
                "Dvergr Companion",
                "FollowDistance",
                2f,
                new ConfigDescription(
                    "Distance in meters at which your companion stops following you. Does not limit combat range.",
                    new AcceptableValueRange<float>(1f, 30f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 890
                    }));

            // The floor of 1 keeps companion health at or above normal; the default doubles it.
            CompanionHealthMultiplier = config.Bind(
                "Dvergr Companion",
                "HealthMultiplier",
                2.0f,
                new ConfigDescription(
                    "Maximum health multiplier for hired Dvergr companions.",
                    new AcceptableValueRange<float>(1f, 10f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 800
                    }));

            // The 0 to 1 range means this setting can only lower incoming damage, never raise it.
            CompanionDamageTakenMultiplier = config.Bind(
                "Dvergr Companion",
                "DamageTakenMultiplier",
                0.5f,
                new ConfigDescription(
                    "Incoming damage multiplier. 0.5 means 50% less damage.",
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 790
                    }));

            // Unlike the taken multiplier, this range reaches up to 10, and any value below 1
            // weakens companion hits.
            CompanionDamageDealtMultiplier = config.Bind(
                "Dvergr Companion",
                "DamageDealtMultiplier",
                1.5f,
                new ConfigDescription(
                    "Outgoing damage multiplier for hired Dvergr companions. 1.5 means 50% more damage.",
                    new AcceptableValueRange<float>(0f, 10f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 780
                    }));

            // The floor of 1 means cooldown recovery is never slowed; the default of 3.0 is higher
            // than the example given in its description.
            CompanionAttackSpeedMultiplier = config.Bind(
                "Dvergr Companion",
                "AttackSpeedMultiplier",
                3.0f,
                new ConfigDescription(
                    "Attack cooldown speed multiplier. 2.0 means 100% faster cooldown recovery.",
                    new AcceptableValueRange<float>(1f, 5f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 770
                    }));

            // Stored as a fraction of maximum health rather than a percent; the 0.01 floor keeps
            // the threshold above zero.
            CompanionAutoHealThreshold = config.Bind(
                "Dvergr Companion",
                "AutoHealThreshold",
                0.5f,
                new ConfigDescription(
                    "Health percentage that triggers automatic healing. 0.5 means 50% health.",
                    new AcceptableValueRange<float>(0.01f, 1f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 690
                    }));

            // A value of 0 is allowed and removes the wait between heals; the 3600 cap limits it
            // to one hour.
            CompanionAutoHealCooldown = config.Bind(
                "Dvergr Companion",
                "AutoHealCooldown",
                60f,
                new ConfigDescription(
                    "Minimum number of seconds between automatic heals for each companion.",
                    new AcceptableValueRange<float>(0f, 3600f),
                    new ConfigurationManagerAttributes
                    {
                        Order = 680
                    }));

            // F9 alone, with no modifiers.
            CompanionUIShortcut = config.Bind(
                "Dvergr Companion",
                "UIShortcut",
                new KeyboardShortcut(KeyCode.F9),
                new ConfigDescription(
                    "Keyboard shortcut to open or close the Dvergr Companion Management UI.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 1010
                    }));

            // Marked advanced so a settings UI that honours the flag can keep it out of view until
            // advanced settings are shown.
            EnableDebugLogs = config.Bind(
                "Debug",
                "EnableDebugLogs",
                false,
                new ConfigDescription(
                    "Enables all mod diagnostics, warnings, and errors. Plugin lifecycle and configuration messages remain independent.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 2770,
                        IsAdvanced = true
                    }));

            // The returned entry is discarded and its bool is never read; the entry exists so its
            // custom drawer can show a button, and HideDefaultButton removes the reset-to-default
            // control that would have nothing useful to reset.
            config.Bind(
                "Debug",
                "StarterTestKill",
                false,
                new ConfigDescription(
                    "Temporary host-only test control: kill your loaded starter, bypassing pre-hire immunity.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 1000,
                        HideDefaultButton = true,
                        CustomDrawer = delegate(ConfigEntryBase _)
                        {
                            // Runs inside the settings UI's immediate-mode draw pass, so
                            // GUILayout.Button returns true on the frame the button is clicked;
                            // passing false asks the manager for the kill action.
                            if (GUILayout.Button(HexLocalizationManager.Localize("$hex_dvergr_test_kill")))
                            {
                                DvergrStarterEncounterManager.RequestTestControl(false);
                            }
                        }
                    }));
            config.Bind(
                "Debug",
                "StarterTestReset",
                false,
                new ConfigDescription(
                    "Temporary host-only test control: remove your starter and restore the free pact at the existing camp in this world. Keeps camp structures.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 1000,
                        HideDefaultButton = true,
                        CustomDrawer = delegate(ConfigEntryBase _)
                        {
                            if (GUILayout.Button(HexLocalizationManager.Localize("$hex_dvergr_test_reset")))
                            {
                                // Passing true selects the reset action through the same request
                                // method.
                                DvergrStarterEncounterManager.RequestTestControl(true);
                            }
                        }
                    }));
        }
	}

	/// <summary>
	/// Tag object with nullable fields, so only the fields set in an initializer carry a value and
	/// the rest stay null for the settings UI to treat as unset.
	/// </summary>
	internal sealed class ConfigurationManagerAttributes
	{
		public bool? ShowRangeAsPercent;

		/// <summary>
		/// Replaces the UI's default editor for an entry; Init uses it for the two debug buttons.
		/// </summary>
		public Action<ConfigEntryBase> CustomDrawer;

		public CustomHotkeyDrawerFunc CustomHotkeyDrawer;

		public bool? Browsable;

		public string Category;

		public object DefaultValue;

		public bool? HideDefaultButton;

		public string Description;

		public string DispName;

		/// <summary>
		/// Sort key for entries within a section.
		/// </summary>
		public int? Order;

		public bool? ReadOnly;

		public bool? IsAdvanced;

		public Func<object, string> ObjToStr;

		public Func<string, object> StrToObj;

		public delegate void CustomHotkeyDrawerFunc(ConfigEntryBase setting, ref bool isCurrentlyAcceptingInput);
	}
}
