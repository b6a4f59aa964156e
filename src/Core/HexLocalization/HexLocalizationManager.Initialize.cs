/*
 * Initialization finds a Translations folder next to the loaded plugin assembly and creates it if
 * needed. It then subscribes to language changes and loads the translations.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;

namespace HexDvergrAllies.Core.HexLocalization {
    internal static partial class HexLocalizationManager {
        internal static void Initialize() {
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string translationsDir = Path.Combine(baseDir, "Translations");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(translationsDir);

            Localization.OnLanguageChange += OnLanguageChanged;
            LoadTranslations();
        }
    }
}
