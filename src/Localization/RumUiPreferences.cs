/*
 * The add-in's UI language. The choice made in the login window is kept in
 * %LOCALAPPDATA%/RUM/ui_preferences.json; without one, the Windows UI culture decides (Spanish
 * when it is Spanish, English otherwise). Reload reads the file again.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace BeldeVel.Localization
{
    public static class RumUiPreferences
    {
        /// <summary>"es", "en" or null when no valid choice is stored.</summary>
        private static string _storedLanguage;

        private static string PreferencesPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RUM", "ui_preferences.json");

        /// <summary>"es" or "en".</summary>
        public static string EffectiveLanguage =>
            _storedLanguage
            ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en");

        public static bool IsSpanish => EffectiveLanguage == "es";

        public static void Reload()
        {
            try
            {
                _storedLanguage = File.Exists(PreferencesPath)
                    ? Normalize(JObject.Parse(File.ReadAllText(PreferencesPath)).Value<string>("language"))
                    : null;
            }
            catch
            {
                _storedLanguage = null;
            }
        }

        public static void SetUiLanguage(string code)
        {
            _storedLanguage = Normalize(code);
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath));
            File.WriteAllText(PreferencesPath, new JObject { ["language"] = _storedLanguage }.ToString());
        }

        private static string Normalize(string code)
        {
            var c = (code ?? string.Empty).Trim().ToLowerInvariant();
            return c == "es" || c == "en" ? c : null;
        }
    }
}
