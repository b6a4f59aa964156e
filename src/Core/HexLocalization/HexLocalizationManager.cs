/*
 * Loads this mod's translation tables into the game's Localization and formats lookups from it.
 * LoadTranslations, which OnLanguageChanged reruns, first feeds the embedded English table. It
 * then feeds every CSV in the Translations/<selected language> folder beside the assembly, each
 * through LoadCSV. LoadCSV wraps the text in a TextAsset and passes it to Localization's own
 * LoadCSV by reflection. Localize reads entries back through Localization.instance.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.HexLocalization
{
    internal static partial class HexLocalizationManager
    {
        /// <summary>
        /// Must equal the embedded resource's manifest name; otherwise the stream is null and only
        /// an error is logged.
        /// </summary>
        private const string EnglishResourceName =
            "HexDvergrAllies.Core.HexLocalization.English.csv";

        // Retrieve the translated text from Valheim's localization system
        internal static string Localize(string key, params object[] arguments)
        {
            // Turns the two-character text backslash-n from CSV entries into real line breaks.
            string template = Localization.instance
                .Localize(key)
                .Replace("\\n", "\n");

            // Without arguments the template is returned untouched, so braces in it are not
            // parsed; with arguments, a placeholder index beyond the supplied arguments makes
            // string.Format throw FormatException.
            return arguments.Length > 0
                ? string.Format(template, arguments)
                : template;
        }

        // Unsubscribe cleanly when the plugin closes
        internal static void Shutdown()
        {
            Localization.OnLanguageChange -= OnLanguageChanged;
        }

        // Reload translations whenever the player switches languages
        private static void OnLanguageChanged()
        {
            LoadTranslations();
        }

        // Load English translations first, then apply any optional language overrides
        private static void LoadTranslations()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // The folder is resolved next to the plugin DLL's location, not the game's working
            // directory.
            string translationsDirectory = Path.Combine(
                Path.GetDirectoryName(assembly.Location),
                "Translations");

            string language = Localization.instance.GetSelectedLanguage();

            using (Stream stream = assembly.GetManifestResourceStream(
                EnglishResourceName))
            {
                if (stream == null)
                {
                    HexLog.LogError(
                        "Localization resource not found: " +
                        EnglishResourceName);
                }
                else
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // Unlike the per-language files, this call is not wrapped in a try, so a
                        // failure here propagates out of LoadTranslations.
                        LoadCSV(reader.ReadToEnd(),
                            "English",
                            "Embedded English");
                    }
                }
            }

            string languageDirectory = Path.Combine(translationsDirectory, language);

            // With no folder for the selected language, only the embedded English table is loaded.
            if (!Directory.Exists(languageDirectory))
                return;

            foreach (string file in Directory.GetFiles(languageDirectory, "*.csv"))
            {
                // Each file has its own try, so one bad file is logged and the remaining files
                // still load.
                try
                {
                    LoadCSV(File.ReadAllText(file), language, Path.GetFileName(file));
                }
                catch (System.Exception exception)
                {
                    HexLog.LogError($"Failed to load localization file {file}: {exception}");
                }
            }
        }

        private static void LoadCSV(string csv, string language, string source)
        {
            // Built through reflection with a string constructor, so the text does not have to
            // come from an asset file.
            object asset = AccessTools.Constructor(AccessTools.TypeByName("UnityEngine.TextAsset"), new[] { typeof(string) }).Invoke(new object[] { csv });

            try
            {
                // Calls the game's non-public Localization.LoadCSV; its result only decides
                // whether the success line is logged.
                bool loaded = (bool)AccessTools.Method(typeof(Localization), "LoadCSV").Invoke(Localization.instance, new object[] { asset, language });

                if (loaded)
                    HexLog.LogInfo($"Dvergr localization loaded: {source}, Language={language}");
            }
            finally
            {
                // Runs even if the reflected call throws, so the temporary TextAsset is destroyed
                // either way.
                Object.Destroy((Object)asset);
            }
        }
    }
}
