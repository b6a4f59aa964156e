using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;

namespace HexDvergrAllies.Core.HexLocalization {
    /// <summary>
    /// Loads the embedded English table first, then every CSV in Translations/&lt;selected
    /// language&gt;, and repeats this whenever the game language changes.
    /// </summary>
    internal static class HexLocalizationManager {
        private const string EnglishResourceName = "HexDvergrAllies.Core.HexLocalization.English.csv";
        internal static void Initialize() {
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string translationsDir = Path.Combine(baseDir, "Translations");
            Directory.CreateDirectory(translationsDir);

            // Shutdown removes this handler; without that, the reload would keep running on
            // language changes after shutdown.
            Localization.OnLanguageChange += OnLanguageChanged;
            LoadTranslations();
        }

        internal static void Shutdown() {
            Localization.OnLanguageChange -= OnLanguageChanged;
        }

        static void OnLanguageChanged() {
            LoadTranslations();
        }

        private static void LoadTranslations() {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string baseDir = Path.GetDirectoryName(assembly.Location);
            string translationsDir = Path.Combine(baseDir, "Translations");
            string lang = Localization.instance.GetSelectedLanguage();

            // The embedded table is passed the selected language rather than English, and it loads
            // before the folder files.
            using (Stream stream = assembly.GetManifestResourceStream(EnglishResourceName)) {
                if (stream == null) {
                    Plugin.Log.LogError($"Localization resource not found: {EnglishResourceName}");
                } else {
                    using (StreamReader reader = new StreamReader(stream)) {
                        LoadCSV(reader.ReadToEnd(), lang, "Embedded English");
                    }
                }
            }

            string folder = Path.Combine(translationsDir, lang);

            // If there is no folder for the language, only the embedded table is loaded.
            if (!Directory.Exists(folder)) return;

            string[] files = Directory.GetFiles(folder, "*.csv");
            foreach (string file in files) {
                // Each file has its own try, so one unreadable or malformed file does not stop the
                // others from loading.
                try {
                    string fileName = Path.GetFileName(file);
                    LoadCSV(File.ReadAllText(file), lang, fileName);
                } catch (Exception ex) {
                    Plugin.Log.LogError($"Failed to load localization file {file}: {ex}");
                }
            }
        }

        private static void LoadCSV(string csv, string language, string source) {
            // Localization.LoadCSV takes a TextAsset, so the CSV text is wrapped in a temporary
            // one.
            Type textAssetType = AccessTools.TypeByName("UnityEngine.TextAsset");
            System.Reflection.ConstructorInfo ctor = AccessTools.Constructor(textAssetType, new[] { typeof(string) });
            object textAsset = ctor.Invoke(new object[] { csv });
            try {
                System.Reflection.MethodInfo loadCSV = AccessTools.Method(typeof(Localization), "LoadCSV");
                if ((bool)loadCSV.Invoke(Localization.instance, new object[] { textAsset, language })) {
                    Plugin.Log.LogInfo($"Dvergr localization loaded: {source}, Language={language}");
                }
            } finally {
                // Destroyed in finally so the temporary asset is released even when LoadCSV
                // throws.
                UnityEngine.Object.Destroy((UnityEngine.Object)textAsset);
            }
        }
    }
}
